/*
 * Drives the VPRS view models and configuration file code through the shared default messenger.
 * Each test instance registers to collect every ConfigurationSettings sent and every warning
 * shown. Dispose unregisters the instance and deletes the temporary files it made, so what is
 * collected stays with one test. Tests that need the unsaved-changes check to pass call
 * GoOnWhenAsked first; without it nothing is sent. The last test feeds ASCII text into the live
 * data parser and checks range parsing, checksums, the display interval and culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using IndoorPositioningSystem.Files;
using VPRS.ViewModels;
using Xunit;

namespace Tests
{
    public class VprsTests : IDisposable
    {
        private readonly List<ConfigurationSettings> sent = new List<ConfigurationSettings>();
        private readonly List<string> warnings = new List<string>();
        private readonly List<string> tempFiles = new List<string>();

        public VprsTests()
        {
            // Every registration is keyed on this instance, including the one from GoOnWhenAsked,
            // so one Unregister call in Dispose removes them all.
            Messenger.Default.Register<ConfigurationSettings>(this, sent.Add);
            Messenger.Default.Register<ShowWarningParam>(this, w => warnings.Add(w.Message));
        }

        public void Dispose()
        {
            Messenger.Default.Unregister(this);
            tempFiles.ForEach(File.Delete);
        }

        /// <summary>
        /// Stands in for the user answering the unsaved-changes check with "go on".
        /// </summary>
        private void GoOnWhenAsked() => Messenger.Default.Register<CheckConfigurationNotModifiedMessageParam>(this, check => check.OnContinue(check.FileName));

        private string TempFile()
        {
            var path = Path.GetTempFileName();
            tempFiles.Add(path);
            return path;
        }

        [Fact]
        public void NewConfigurationIsSentOnceTheCheckLetsItGoOn()
        {
            // Before anything answers the check, CreateNew sends nothing. Once GoOnWhenAsked is
            // registered, exactly one new Vprs configuration is sent, with one rover and one
            // beacon and no unsaved change, and FileAction becomes Load.
            var files = new FilesViewModel(new RecentFileSettings());
            files.CreateNew.Execute(null);
            Assert.Empty(sent);

            GoOnWhenAsked();
            files.CreateNew.Execute(null);
            var configuration = Assert.Single(sent);
            Assert.Single(configuration.SystemConfiguration.Rovers);
            Assert.Single(configuration.SystemConfiguration.Beacons);
            Assert.Equal(VariantType.Vprs, configuration.SystemConfiguration.Variant);
            Assert.False(configuration.HasChanged);
            Assert.Equal(FileActionType.Load, files.FileAction);
        }

        [Fact]
        public void OpenLoadsTheFileAndKeepsItInTheRecentList()
        {
            // The file is saved with rover identifier 77 so the sent configuration can be told
            // apart from a new one.
            var path = TempFile();
            var saved = new ConfigurationSettings();
            saved.SystemConfiguration.Rovers[0].Identifier = 77;
            ConfigurationSettings.SaveConfigurationFile(path, saved);
            GoOnWhenAsked();

            var files = new FilesViewModel(new RecentFileSettings());
            // Load accepts either a path or a RecentFile. The opened path goes to the top of the
            // recent list, and a new RecentFileSettings also lists it, so the list outlives this
            // view model.
            files.Load.Execute(path);
            Assert.Equal(77u, Assert.Single(sent).SystemConfiguration.Rovers.Single().Identifier);
            Assert.Equal(path, files.RecentFiles[0].FileName);
            Assert.Equal(FileActionType.Load, files.FileAction);
            Assert.Contains(new RecentFileSettings().RecentFiles.Files, f => f.FileName == path);

            files.Load.Execute(new RecentFile(path));
            Assert.Equal(2, sent.Count);

            // A missing path given as a string is ignored silently. The same path as a RecentFile
            // shows one FileNotFound warning, with the path in brackets on the next line. Neither
            // sends a configuration.
            var missing = path + ".missing";
            files.Load.Execute(missing);
            Assert.Empty(warnings);
            files.Load.Execute(new RecentFile(missing));
            Assert.Equal(VPRS.Properties.Resources.FileNotFound + Environment.NewLine + "(" + missing + ")", Assert.Single(warnings));
            Assert.Equal(2, sent.Count);
        }

        [Fact]
        public void SavedConfigurationLoadsBackUnchanged()
        {
            // ExecuteAddBeacon(null) adds a second beacon next to the default one. The rover is
            // pointed at it so the reload can show that the link survives.
            var configuration = new ConfigurationSettings();
            var system = configuration.SystemConfiguration;
            system.ExecuteAddBeacon(null);
            system.Rovers[0].Identifier = 5;
            system.Beacons[0].Identifier = 6;
            system.Beacons[1].Identifier = 7;
            system.Rovers[0].BeaconToRangeTo = system.Beacons[1];
            configuration.Radio.ChannelNumber = 7;
            configuration.Radio.SensitivityTuning = 4;
            configuration.Can.Identifier = 0x123;
            configuration.Serial.Format = SerialDataFormat.RangeWithChecksum;
            Assert.True(configuration.HasChanged);

            var path = TempFile();
            ConfigurationSettings.SaveConfigurationFile(path, configuration);
            Assert.False(configuration.HasChanged);
            Assert.Equal(path, configuration.FileName);

            var loaded = ConfigurationSettings.LoadConfigurationFile(path);
            Assert.False(loaded.HasChanged);
            Assert.Equal(5u, loaded.SystemConfiguration.Rovers.Single().Identifier);
            Assert.Equal(new uint[] { 6, 7 }, loaded.SystemConfiguration.Beacons.Select(b => b.Identifier));
            // Assert.Same shows the loaded rover refers to the loaded beacon object itself, not a
            // separate object with the same identifier.
            Assert.Same(loaded.SystemConfiguration.Beacons[1], loaded.SystemConfiguration.Rovers[0].BeaconToRangeTo);
            Assert.Equal(configuration.Radio.AsByteArray, loaded.Radio.AsByteArray);
            Assert.Equal(4, loaded.Radio.SensitivityTuning);
            Assert.Equal(configuration.Can.AsByteArray, loaded.Can.AsByteArray);
            Assert.Equal(configuration.Serial.AsByteArray, loaded.Serial.AsByteArray);
            Assert.Equal(configuration.RegisterSet.Select(r => r.AsByteArray), loaded.RegisterSet.Select(r => r.AsByteArray));

            // A loaded configuration starts unchanged, but a CAN edit marks it changed. A missing
            // file loads as null.
            loaded.Can.Termination = CanTermination.Disable;
            Assert.True(loaded.HasChanged);
            Assert.Null(ConfigurationSettings.LoadConfigurationFile(path + ".missing"));
        }

        [Fact]
        public void NavigationFollowsTheMessenger()
        {
            // Sending the view that is already shown raises no second PropertyChanged, so the
            // count stays 1.
            var navigation = new NavigationViewModel();
            var changes = 0;
            navigation.PropertyChanged += (sender, e) => changes++;
            Messenger.Default.Send(NavigationViewType.LiveData);
            Assert.Equal(NavigationViewType.LiveData, navigation.CurrentView);
            Messenger.Default.Send(NavigationViewType.LiveData);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void LiveDataParserReadsRangesAndChecksChecksums()
        {
            var live = new LiveViewModel();
            // LiveDataParser takes bytes from the queue on each call, so Receive keeps calling it
            // until the queue is empty.
            void Receive(string text)
            {
                var queue = new Queue<byte>(Encoding.ASCII.GetBytes(text));
                while (queue.Count > 0)
                {
                    live.LiveDataParser(queue);
                }
            }
            // Appends a comma, the checksum of the range text as four uppercase hex digits, and
            // CRLF.
            string WithChecksum(string range) => $"{range},{(ushort)Racelogic.Core.Checksum.Calculate(Encoding.ASCII.GetBytes(range), (uint)range.Length, 0x1021):X4}\r\n";

            // The first message only starts the clock; later ones are shown at most every 100 ms.
            Receive("x\r\n12.345,1,2,0\r\n");
            // Neither the junk line "x" nor the first valid message sets Range.
            Assert.Null(live.Range);
            Thread.Sleep(110);
            Receive("20.000,3,4,1\r\n");
            // A four-field message carries range, rover, beacon and status. With 20 as the only
            // value in RangeData, RangeMaximum is 22.
            Assert.Equal((20.0, (byte?)3, (byte?)4, (byte?)1), (live.Range.Value, live.RoverId, live.BeaconId, live.Status));
            Assert.Equal(new[] { 20.0 }, live.RangeData);
            Assert.Equal(22.0, live.RangeMaximum, 9);

            Thread.Sleep(110);
            // A wrong checksum leaves Range at 20. The checksummed message sent straight after,
            // with no wait, is shown, and because it carries only a range, RoverId becomes null.
            Receive("9.125,0000\r\n");
            Assert.Equal(20.0, live.Range);
            Receive(WithChecksum("8.250"));
            Assert.Equal((8.25, (byte?)null), (live.Range.Value, live.RoverId));
            Assert.Equal(new[] { 20.0, 8.25 }, live.RangeData);

            // Serial noise in the checksum drops the message; the device's dot decimal is read
            // whatever the machine's culture.
            Receive("7.500,zz\r\n");
            // German culture uses a comma as the decimal mark. The original culture is restored in
            // finally so later code on this thread is not affected.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Thread.Sleep(110);
                Receive("12.500,1,2,0\r\n");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(12.5, live.Range);
        }
    }
}
