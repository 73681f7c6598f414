using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using IndoorPositioningSystem.Bluetooth;
using Xunit;

namespace Tests
{
    public class BluetoothTests : IDisposable
    {
        private const string UnitsFileVariable = "BLUETOOTH_STAND_IN_UNITS";
        private readonly string unitsFile = Path.GetTempFileName();

        public BluetoothTests() => Environment.SetEnvironmentVariable(UnitsFileVariable, unitsFile);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(UnitsFileVariable, null);
            File.Delete(unitsFile);
        }

        /// <summary>
        /// A site with rovers 11 and 12 and beacons 21 and 22, whose units are in range.
        /// </summary>
        private Site SiteInRange(string prefix, string beaconPin = "1234")
        {
            File.WriteAllLines(unitsFile, new[]
            {
                $"VIPS 11, {prefix}:01, 1234, /dev/ttyRover11",
                $"VIPS 12, {prefix}:02, 1234, /dev/ttyRover12",
                $"VBOX 21, {prefix}:03, {beaconPin}, /dev/ttyBeacon21",
                $"VIPS 22, {prefix}:04, 1234, /dev/ttyBeacon22",
                $"Headset 5, {prefix}:05, 0000, /dev/ttyOther",
                $"VIPS unnamed, {prefix}:06, 1234, /dev/ttyOther"
            });
            var site = new Site(VariantType.Vips);
            site.SystemConfiguration.Rovers[0].Identifier = 11;
            site.SystemConfiguration.ExecuteAddRover(null);
            site.SystemConfiguration.Rovers[1].Identifier = 12;
            SiteTests.AddBeacon(site.SystemConfiguration, 0, 0, 21);
            SiteTests.AddBeacon(site.SystemConfiguration, 5, 0, 22);
            return site;
        }

        /// <summary>
        /// Scans, records each unit's device and selects it for upload.
        /// </summary>
        private static async Task<List<IVipsUnit>> ScanAndSelect(VipsBluetooth bluetooth, Site site)
        {
            var (scanned, error, devices) = await bluetooth.ScanAsync();
            Assert.True(scanned, error);
            Assert.Equal(devices, bluetooth.RacelogicVipsDevices);
            var units = devices.Select(d => site.SystemConfiguration.GetIVipsUnitFromBluetoothDeviceName(d.DeviceName)).ToList();
            foreach (var (unit, device) in units.Zip(devices, (u, d) => (u, d)))
            {
                unit.SetBluetoothInformation(device);
                Assert.Equal(BeaconStatus.NotSetInRange, unit.Status);
                unit.IsSelectedForBluetoothUpload = true;
            }
            return units;
        }

        private static Func<IVipsUnit, string, bool, Action<string>, Task<(IVipsUnit, bool, string)>> RecordingUpload(List<(IVipsUnit, string)> calls) =>
            (unit, port, isDynamic, status) =>
            {
                lock (calls)
                {
                    calls.Add((unit, port));
                }
                return Task.FromResult((unit, true, ""));
            };

        [Fact]
        public async Task SelectedUnitsArePairedAndUploadedThroughTheirPorts()
        {
            var site = SiteInRange("10:00:00:00:00");
            var bluetooth = new VipsBluetooth();
            var units = await ScanAndSelect(bluetooth, site);
            Assert.Equal(new uint[] { 11, 12, 21, 22 }, units.Select(u => u.Identifier));
            Assert.Equal(new IVipsUnit[] { site.SystemConfiguration.Rovers[1], site.SystemConfiguration.Beacons[0] }, units.Skip(1).Take(2));

            var calls = new List<(IVipsUnit, string)>();
            var (updated, failed) = await bluetooth.UpdateUnits(site, false, RecordingUpload(calls), null);

            Assert.Empty(failed);
            Assert.Equal(units, updated);
            Assert.Equal(new[] { "/dev/ttyRover11", "/dev/ttyRover12", "/dev/ttyBeacon21", "/dev/ttyBeacon22" }, calls.OrderBy(c => c.Item1.Identifier).Select(c => c.Item2));
            Assert.All(units, u => Assert.True(u.BluetoothInformation.Authenticated));

            // A second scan unpairs the units paired before, so they pair again with the PIN.
            await bluetooth.ScanAsync();
            Assert.All(units, u => Assert.False(u.BluetoothInformation.Authenticated));
        }

        [Fact]
        public async Task WrongPinAndDynamicUploadToBeaconsFail()
        {
            var site = SiteInRange("20:00:00:00:00", beaconPin: "9999");
            var bluetooth = new VipsBluetooth();
            var units = await ScanAndSelect(bluetooth, site);

            var calls = new List<(IVipsUnit, string)>();
            var (updated, failed) = await bluetooth.UpdateUnits(site, false, RecordingUpload(calls), null);
            Assert.Equal((units[2], BluetoothResources.ErrorPairing), failed.Single());
            Assert.Equal(BeaconStatus.Error, units[2].Status);
            Assert.Equal(3, updated.Count);

            foreach (var unit in units)
            {
                unit.IsSelectedForBluetoothUpload = true;
            }
            calls.Clear();
            (updated, failed) = await bluetooth.UpdateUnits(site, true, RecordingUpload(calls), null);
            Assert.Equal(new uint[] { 11, 12 }, updated.Select(u => u.Identifier));
            Assert.Equal(new[] { (units[2], Resources.DynamicUploadOnlySupportedByRovers), (units[3], Resources.DynamicUploadOnlySupportedByRovers) }, failed);
            Assert.Equal(2, calls.Count);
        }

        [Fact]
        public async Task WithNoRadioTheScanWarns()
        {
            Environment.SetEnvironmentVariable(UnitsFileVariable, null);
            var warnings = new List<string>();
            Messenger.Default.Register<ShowWarningParam>(this, w => warnings.Add(w.Message));
            try
            {
                var bluetooth = new VipsBluetooth();
                var (scanned, error, devices) = await bluetooth.ScanAsync();
                Assert.False(scanned);
                Assert.Empty(devices);
                Assert.EndsWith(BluetoothResources.CheckBluetoothIsEnabled, error);
                Assert.Equal(new[] { error }, warnings);
                Assert.False(bluetooth.IsScanning);
            }
            finally
            {
                Messenger.Default.Unregister<ShowWarningParam>(this);
            }
        }
    }
}
