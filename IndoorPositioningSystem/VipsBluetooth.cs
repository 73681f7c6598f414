/*
 * Discovers, pairs and uploads configuration to positioning units over Bluetooth, on top of
 * BluetoothConnection. UpdateUnits calls GetUnitsToUpdateViaBluetoothAsync, which first uses
 * GetPairedDevices to pair every selected unit and then looks up a COM port for each paired unit.
 * Units that pass both steps are handed to the caller's upload function, and the uploads run
 * concurrently before results are split into updated and failed lists. A unit's Status becomes
 * Configuring when pairing starts and Error at any failure. ScanForBluetoothDevicesAsync rescans
 * until no already-authenticated device is found, then publishes the list in RacelogicVipsDevices.
 */
using GalaSoft.MvvmLight.Messaging;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using IndoorPositioningSystem.Bluetooth;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IndoorPositioningSystem
{    public class VipsBluetooth : BluetoothConnection
    {
        /// <summary>
        /// Fixed PIN passed to base pairing and to every COM port lookup in this class.
        /// </summary>
        private const string VipsPin = "1234";
        /// <summary>
        /// Set only after a scan completes, and announced through RaisePropertyChanged; it is null
        /// until then.
        /// </summary>
        public ReadOnlyCollection<BluetoothDeviceInfo> RacelogicVipsDevices { get; private set; }

        /// <summary>
        /// Uploads a provided site to the system of Vips units.
        /// </summary>
        /// <param name="site">The site to upload to the system.</param>
        /// <param name="uploadToUnit">A function to upload to an individual unit</param>
        /// <param name="onStatusUpdate">To update the status of the upload</param>
        /// <returns>A list of units that were uploaded successfully. And a list of failed units and the associated error message</returns>
        public async Task<ValueTuple<List<IVipsUnit>, List<ValueTuple<IVipsUnit, string>>>> UpdateUnits(Site site, bool isDynamicUpload, Func<IVipsUnit, string, bool, Action<string>, Task<ValueTuple<IVipsUnit, bool, string>>> uploadToUnit, Action<string> onStatusUpdate)
        {
            List<ValueTuple<IVipsUnit, string>> failedUnits = new List<ValueTuple<IVipsUnit, string>>();
            List<IVipsUnit> unitsUpdated = new List<IVipsUnit>();            
            List<Task<ValueTuple<IVipsUnit, bool, string>>> tasks = new List<Task<ValueTuple<IVipsUnit, bool, string>>>();            
            // Units that failed pairing or the COM port lookup go straight into the failed list
            // and are never uploaded.
            ValueTuple<List<ValueTuple<IVipsUnit, string>>, List<ValueTuple<IVipsUnit, string>>> units = await GetUnitsToUpdateViaBluetoothAsync(site, isDynamicUpload, onStatusUpdate);
            foreach (ValueTuple<IVipsUnit, string> unit in units.Item2)
            {
                failedUnits.Add(unit);
            }

            //Make all required tasks
            foreach (ValueTuple<IVipsUnit, string> update in units.Item1)
            {
                // The upload tasks are started here without awaiting, so all units upload
                // concurrently, each receiving its COM port string as the second argument.
                tasks.Add(uploadToUnit(update.Item1, update.Item2, isDynamicUpload, onStatusUpdate));
            }

            //Wait for all tasks to complete
            foreach(ValueTuple<IVipsUnit, bool, string> result in await Task.WhenAll(tasks))
            {
                // Task.WhenAll returns results in the order the tasks were added, and if any
                // upload throws, the await rethrows and no result is sorted.
                if (result.Item2)
                {
                    unitsUpdated.Add(result.Item1);
                }
                else
                {
                    // Item3 holds the upload's message and is kept only for units that failed.
                    failedUnits.Add(new ValueTuple<IVipsUnit, string>(result.Item1, result.Item3));
                }
            }

            return new ValueTuple<List<IVipsUnit>, List<ValueTuple<IVipsUnit, string>>>(unitsUpdated, failedUnits);
        }

        /// <summary>
        /// Gets the paired devices that need to be updated, including information about the com port they are connected to
        /// </summary>
        /// <param name="site">The site to compare against the paired units</param>
        /// <returns>A list of units to update and the com ports they are connected to, and a list of failed units and error messages</returns>
        public async Task<ValueTuple<List<ValueTuple<IVipsUnit, string>>, List<ValueTuple<IVipsUnit, string>>>> GetUnitsToUpdateViaBluetoothAsync(Site site, bool isDynamicUpload, Action<string> onStatusUpdate)
        {
            // Pairing finishes for every unit before any COM port lookup begins.
            ValueTuple<ValueTuple<IVipsUnit, bool>[], List<ValueTuple<IVipsUnit, string>>> pairedDevices = await GetPairedDevices(site, isDynamicUpload, onStatusUpdate);

            List<ValueTuple<IVipsUnit, string>> unitsToUpdate = new List<ValueTuple<IVipsUnit, string>>();
            List<ValueTuple<IVipsUnit, string>> failedUnits = new List<ValueTuple<IVipsUnit, string>>();

            foreach (ValueTuple<IVipsUnit, string> fail in pairedDevices.Item2)
            {
                failedUnits.Add(fail);
            }

            foreach (ValueTuple<IVipsUnit, bool> device in pairedDevices.Item1)
            {
                // Each lookup is awaited before the next one starts, so only one pool task touches
                // the two lists at a time.
                await Task.Run(() =>
                {
                    if (device.Item2)
                    {
                        // When the lookup fails, the returned com string is stored as the unit's
                        // failure message.
                        var (foundCom, com) = GetBluetoothDeviceAsComPort(device.Item1.BluetoothInformation, VipsPin, onStatusUpdate);
                        if (foundCom)
                        {
                            unitsToUpdate.Add(new ValueTuple<IVipsUnit, string>(device.Item1, com));
                        }
                        else
                        {
                            device.Item1.Status = BeaconStatus.Error;
                            failedUnits.Add(new ValueTuple<IVipsUnit, string>(device.Item1, com));
                        }
                    }
                    else
                    {
                        device.Item1.Status = BeaconStatus.Error;
                        // Every unpaired unit gets the same ErrorPairing text.
                        failedUnits.Add(new ValueTuple<IVipsUnit, string>(device.Item1, BluetoothResources.ErrorPairing));
                    }
                });
            }

            return new ValueTuple<List<ValueTuple<IVipsUnit, string>>, List<ValueTuple<IVipsUnit, string>>>(unitsToUpdate, failedUnits);
        }

        /// <summary>
        /// Returns whether the device paired successfully
        /// </summary>
        public async Task<bool> PairDeviceAsync(BluetoothDeviceInfo deviceInfo, Action<string> onStatusUpdate)
        {
            // Runs the blocking pairing on a pool thread so the caller can await it.
            return await Task.Run(() => PairDevice(deviceInfo, onStatusUpdate));
        }

        /// <summary>
        /// Returns whether the device paired successfully
        /// </summary>
        public bool PairDevice(BluetoothDeviceInfo deviceInfo, Action<string> onStatusUpdate)
        {
            // Calls the base overload with the fixed VipsPin.
            return base.PairDevice(deviceInfo, VipsPin, onStatusUpdate);
        }

        /// <summary>
        /// Rovers come before beacons in the queue, and a selected unit without
        /// BluetoothInformation is left out.
        /// </summary>
        public Queue<IVipsUnit> GetUnitsSelectedForBluetoothUpload(Site site)
        {
            return new Queue<IVipsUnit>(
                site.SystemConfiguration.Rovers.Where(r => r.IsSelectedForBluetoothUpload && r.BluetoothInformation != null).Select(r => (IVipsUnit)r).Concat(
                    site.SystemConfiguration.Beacons.Where(b => b.IsSelectedForBluetoothUpload && b.BluetoothInformation != null).Select(b => (IVipsUnit)b)));
        }

        protected async override Task<ValueTuple<bool, string, ReadOnlyCollection<BluetoothDeviceInfo>>> ScanForBluetoothDevicesAsync()
        {
            bool result = false;
            string error = "";
            List<BluetoothDeviceInfo> devices = null;
            // When CanScan(null) is false, no scan runs and the method returns false, an empty
            // error and an empty collection.
            if (CanScan(null))
            {
                IsScanning = true;
                RemoveConnectedDevice(null, null);
                try
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            bool isScanning = true;
                            // Repeats discovery while the last pass removed an authenticated
                            // device; for example, a pass that unpairs one stale device sets
                            // isScanning true, and a following pass that finds none ends the loop.
                            while (isScanning)
                            {
                                (devices, isScanning) = ScanForVipsDevices();
                            }
                            // devices holds only the final pass, which contains no authenticated
                            // device.
                            RacelogicVipsDevices = new ReadOnlyCollection<BluetoothDeviceInfo>(devices);
                            RaisePropertyChanged("RacelogicVipsDevices");
                            result = true;
                        }
                        catch (PlatformNotSupportedException e)
                        {
                            // Only PlatformNotSupportedException is handled here, with its text
                            // both returned and sent as a warning message; any other exception
                            // leaves the method after the finally block.
                            error = e.Message + Environment.NewLine + BluetoothResources.CheckBluetoothIsEnabled;
                            Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(e.Message + Environment.NewLine + BluetoothResources.CheckBluetoothIsEnabled));
                        }
                    });
                }
                finally
                {
                    // Runs after the scan task ends whether it succeeded or threw, so the flag never
                    // stays set after an error.
                    IsScanning = false;
                }
            }
            // devices stays null when scanning is skipped or fails, so an empty collection is
            // returned instead.
            return new ValueTuple<bool, string, ReadOnlyCollection<BluetoothDeviceInfo>>(result, error, new ReadOnlyCollection<BluetoothDeviceInfo>(devices ?? new List<BluetoothDeviceInfo>()));
        }

        private async Task<ValueTuple<ValueTuple<IVipsUnit, bool>[], List<ValueTuple<IVipsUnit, string>>>> GetPairedDevices(Site site, bool isDynamicUpload, Action<string> onStatusUpdate)
        {
            List<ValueTuple<IVipsUnit, string>> failed = new List<ValueTuple<IVipsUnit, string>>();
            List<Task<ValueTuple<IVipsUnit, bool>>> pairingTasks = new List<Task<ValueTuple<IVipsUnit, bool>>>();

            foreach (IVipsUnit unit in GetUnitsSelectedForBluetoothUpload(site))
            {
                // Dynamic uploads accept only rovers, so a beacon is marked Error and never
                // paired.
                if (isDynamicUpload && unit.UnitType == ConnectedUnitType.Beacon)
                {
                    unit.Status = BeaconStatus.Error;
                    failed.Add(new ValueTuple<IVipsUnit, string>(unit,Resources.DynamicUploadOnlySupportedByRovers));
                    continue;
                }
                else
                {
                    // Pairing starts on a pool thread at once, so the pairings overlap and are
                    // gathered later by WhenAll.
                    unit.Status = BeaconStatus.Configuring;
                    pairingTasks.Add(PairDeviceAsync(unit, onStatusUpdate));
                    //Wait a little before pairing the next device, otherwise it fails
                    Thread.Sleep(50);
                }
            }

            // The results array keeps the queue order, rovers first, followed by the list of
            // beacons turned away.
            return new ValueTuple<ValueTuple<IVipsUnit, bool>[], List<ValueTuple<IVipsUnit, string>>>(await Task.WhenAll(pairingTasks), failed);
        }

        private async Task<ValueTuple<IVipsUnit, bool>> PairDeviceAsync(IVipsUnit unit, Action<string> onStatusUpdate)
        {
            // Pairs the unit's stored BluetoothInformation, which is non-null because
            // GetUnitsSelectedForBluetoothUpload drops units without it.
            return new ValueTuple<IVipsUnit, bool>(unit, await PairDeviceAsync(unit.BluetoothInformation, onStatusUpdate));
        }

        private ValueTuple<List<BluetoothDeviceInfo>, bool> ScanForVipsDevices()
        {
            bool pinOutdated = false;
            List<BluetoothDeviceInfo> racelogicDevices = null;
            using (BluetoothClient client = new BluetoothClient())
            {
                // Keeps only devices that IsRacelogicDevice accepts and whose ID from
                // GetIdFromDeviceName parses as an Int32; the parsed number is discarded.
                racelogicDevices = client.DiscoverDevicesInRange().Where(i => IndoorPositioningSystem.Helper.Bluetooth.IsRacelogicDevice(i.DeviceName) && Int32.TryParse(IndoorPositioningSystem.Helper.Bluetooth.GetIdFromDeviceName(i.DeviceName), out _)).ToList();
                // Each device that is already authenticated is unpaired and sets the flag, which
                // makes the caller scan again.
                foreach (var racelogicDevice in racelogicDevices.Where(d => d.Authenticated))
                {
                    RemoveConnectedDevice(null, racelogicDevice);
                    pinOutdated = true;
                }
            }
            return new ValueTuple<List<BluetoothDeviceInfo>, bool>(racelogicDevices, pinOutdated);
        }

    }
}
