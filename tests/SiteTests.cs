/*
 * Exercises the site model through its public members: variant defaults, the rules for adding and
 * removing rovers and beacons, how the rover count limits modes and output rates, validation and
 * upload warnings, building the ping table and search pattern, resolving Auto mode, saving and
 * reloading a site file, and grouping recent files. Each test changes a Site or SystemSettings
 * step by step and then reads derived values. Each assertion therefore depends on the changes made
 * before it in the same method. AddBeacon is the one shared helper and places beacons by
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IndoorPositioningSystem;
using Xunit;

// The site, its settings and the view models talk through the one default messenger.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SiteTests
    {
        /// <summary>
        /// Constructing a Beacon with the list does not put it in the list, as the later check on
        /// an unlisted beacon shows, so the helper adds it explicitly. Position and identifier are
        /// set before the add, and the identifier defaults to 0.
        /// </summary>
        internal static Beacon AddBeacon(SystemSettings system, double x, double y, uint identifier = 0)
        {
            var beacon = new Beacon(system.Beacons) { XMetres = x, YMetres = y, Identifier = identifier };
            system.Beacons.Add(beacon);
            return beacon;
        }

        [Fact]
        public void NewSitesFollowTheirVariant()
        {
            // A new Vips site offers two CAN formats and two serial formats and starts on Nmea. It
            // has one rover, no beacons and no unsaved change.
            var vips = new Site(VariantType.Vips);
            Assert.Equal(new[] { CanDataFormat.VipsRange, CanDataFormat.NoTransmission }, vips.Can.AvailableDataFormats.ToArray());
            Assert.Equal(new[] { SerialDataFormat.Nmea, SerialDataFormat.Racelogic }, vips.Serial.AvailableDataFormats.ToArray());
            Assert.Equal(SerialDataFormat.Nmea, vips.Serial.Format);
            Assert.Single(vips.SystemConfiguration.Rovers);
            Assert.Empty(vips.SystemConfiguration.Beacons);
            Assert.False(vips.HasChanged);

            var vprs = new Site(VariantType.Vprs);
            Assert.Equal(new[] { CanDataFormat.VipsRange, CanDataFormat.Range, CanDataFormat.RangeIdentifiersAndStatus }, vprs.Can.AvailableDataFormats.ToArray());
            Assert.Equal(CanDataFormat.RangeIdentifiersAndStatus, vprs.Can.Format);
            // Only the top bit of each offered Vprs serial format value is checked: none of them
            // may have it set.
            Assert.DoesNotContain(vprs.Serial.AvailableDataFormats, f => ((byte)f & 0x80) != 0);
            Assert.Equal(SerialDataFormat.RangeIdentifiersAndStatus, vprs.Serial.Format);
            // With default settings, the Vprs serial settings serialise to the two bytes 3 then 2.
            Assert.Equal(new byte[] { 3, 2 }, vprs.Serial.AsByteArray);

            // Unlike a Vips system, a Vprs system starts with one beacon as well as its rover.
            var vprsSystem = new SystemSettings(VariantType.Vprs);
            Assert.Single(vprsSystem.Rovers);
            Assert.Single(vprsSystem.Beacons);
        }

        [Fact]
        public void RoversAndBeaconsAreAddedAndRemovedByTheRules()
        {
            var system = new SystemSettings(VariantType.Vips);
            // A lone rover cannot be removed. CanAddRover refuses any non-null argument, here a
            // rover that is not even in the list.
            Assert.False(system.CanRemoveRover(system.Rovers[0]));
            Assert.False(system.CanAddRover(new Rover(system.Rovers)));
            // Adding with a null argument repeats until the rules stop it, which happens at five
            // rovers. From then on, removal with null is allowed.
            while (system.CanAddRover(null))
            {
                system.ExecuteAddRover(null);
            }
            Assert.Equal(5, system.Rovers.Count);
            Assert.False(system.CanAddRover(system.Rovers.Last()));
            Assert.False(system.CanAddRover(null));
            Assert.True(system.CanRemoveRover(null));

            // After switching to HighAccuracy and removing the first rover, the remaining four are
            // renumbered 1 to 4 by friendly identifier. Adding is still refused at that count.
            system.Mode = ModeType.HighAccuracy;
            system.ExecuteRemoveRover(system.Rovers[0]);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, system.Rovers.Select(r => r.FriendlyIdentifier));
            Assert.False(system.CanAddRover(null));

            // A single beacon cannot be removed. With two beacons, CanAddBeacon accepts the last
            // one but not the first, and a beacon missing from the list cannot be removed.
            // Removing the first beacon renumbers the second to friendly identifier 1.
            var first = AddBeacon(system, 0, 0);
            Assert.False(system.CanRemoveBeacon(first));
            var second = AddBeacon(system, 1, 0);
            Assert.True(system.CanAddBeacon(second));
            Assert.False(system.CanAddBeacon(first));
            Assert.False(system.CanRemoveBeacon(new Beacon(system.Beacons)));
            Assert.True(system.CanRemoveBeacon(first));
            system.ExecuteRemoveBeacon(first);
            Assert.Equal(1, second.FriendlyIdentifier);
        }

        [Fact]
        public void ModesAndOutputRatesFollowTheRoverCount()
        {
            // The rover count narrows the choices. One rover allows all three modes and all three
            // rates. Three rovers drop 100 Hz and leave the current rate at 50 Hz. Four rovers
            // drop Auto. Five leave only 25 Hz, and the current rate follows.
            var system = new SystemSettings(VariantType.Vips);
            Assert.Equal(new[] { ModeType.Auto, ModeType.HighAccuracy, ModeType.HighDynamics }, system.AvailableModes.ToArray());
            Assert.Equal(new[] { OutputRate.OneHundredHz, OutputRate.FiftyHz, OutputRate.TwentyFiveHz }, system.AvailableOutputRates.ToArray());

            // Two additions make three rovers.
            system.ExecuteAddRover(null);
            system.ExecuteAddRover(null);
            Assert.Equal(new[] { OutputRate.FiftyHz, OutputRate.TwentyFiveHz }, system.AvailableOutputRates.ToArray());
            Assert.Equal(OutputRate.FiftyHz, system.OutputRateHz);

            system.ExecuteAddRover(null);
            Assert.Equal(new[] { ModeType.HighAccuracy, ModeType.HighDynamics }, system.AvailableModes.ToArray());
            system.ExecuteAddRover(null);
            Assert.Equal(new[] { OutputRate.TwentyFiveHz }, system.AvailableOutputRates.ToArray());
            Assert.Equal(OutputRate.TwentyFiveHz, system.OutputRateHz);
        }

        [Fact]
        public void IsValidReportsSharedIdentifiersAndRoversWithNoBeacon()
        {
            // Rover 7 and two beacons that all share identifier 7 give a single error line naming
            // 7, ending in a newline, rather than one line per duplicate. Once the beacons are
            // renumbered 8 and 9, the error text is empty.
            var vips = new SystemSettings(VariantType.Vips);
            vips.Rovers[0].Identifier = 7;
            AddBeacon(vips, 0, 0, 7);
            AddBeacon(vips, 1, 0, 7);
            Assert.False(vips.IsValid(out var error));
            Assert.Equal(string.Format(Resources.IdentifierUsedByMultipleUnits, 7) + Environment.NewLine, error);
            vips.Beacons[0].Identifier = 8;
            vips.Beacons[1].Identifier = 9;
            Assert.True(vips.IsValid(out error));
            Assert.Equal("", error);

            // A Vprs rover is invalid until BeaconToRangeTo is set, even when the rover and beacon
            // identifiers differ.
            var vprs = new SystemSettings(VariantType.Vprs);
            vprs.Rovers[0].Identifier = 3;
            vprs.Beacons[0].Identifier = 4;
            Assert.False(vprs.IsValid(out error));
            Assert.Contains(string.Format(Resources.RoverDoesNotHaveBeaconToRangeTo, 3), error);
            vprs.Rovers[0].BeaconToRangeTo = vprs.Beacons[0];
            Assert.True(vprs.IsValid(out _));
        }

        [Fact]
        public void UploadWarningsListEachProblem()
        {
            // The default site gives three warnings in this order. First comes the integrated-mode
            // location warning, which StandAlone avoids. Next is the ping table length warning,
            // caused here by a one-row, two-element table. Last, two rovers share the same
            // identifier.
            var site = new Site(VariantType.Vips);
            AddBeacon(site.SystemConfiguration, 0, 0, 1);
            AddBeacon(site.SystemConfiguration, 5, 0, 2);
            site.SystemConfiguration.ExecuteAddRover(null);
            site.PingTable = new List<List<byte>> { new List<byte> { 1, 2 } };

            var (isValid, warnings) = site.ConfigurationIsValidForUpload();
            Assert.False(isValid);
            Assert.Equal(
                new[] { Resources.IntegratedModeLocationWarning, Resources.PingTableLengthWarning, Resources.MultipleRoversUsingTheSameSerialNumber },
                warnings.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

            // Switching to StandAlone, giving the second rover identifier 2 and rebuilding the
            // table leave no warning at all, and the warning text is empty.
            site.Configuration = ConfigurationType.StandAlone;
            site.SystemConfiguration.Rovers[1].Identifier = 2;
            Site.CalculatePingTable(site);
            Assert.Equal((true, ""), site.ConfigurationIsValidForUpload());

            // A fresh site with no beacons, never given a table, still fails on table length, with
            // that single warning followed by a newline.
            var empty = new Site(VariantType.Vips) { Configuration = ConfigurationType.StandAlone };
            Assert.Equal((false, Resources.PingTableLengthWarning + Environment.NewLine), empty.ConfigurationIsValidForUpload());
        }

        [Fact]
        public void PingTableRowsAndSearchPatternFollowTheDistances()
        {
            // The beacons sit on a line at x = 0, 10, 20 and 30 m. The fourth is excluded from
            // ranging, and HighDynamics is set before the table is built.
            var site = new Site(VariantType.Vips);
            site.SystemConfiguration.Mode = ModeType.HighDynamics;
            var system = site.SystemConfiguration;
            foreach (var x in new[] { 0.0, 10, 20, 30 })
            {
                AddBeacon(system, x, 0);
            }
            system.Beacons[3].IsUsedForRanging = false;

            // Four beacons give five rows, and row 0 reads 1, 3, 2. Each later row belongs to one
            // beacon and lists the ranging beacons nearest first, padded with zeros to eight. For
            // example, beacon 2 at x = 10 lists itself, then 1 and 3, both 10 m away, with 1
            // first. Beacon 4 at x = 30 appears in no list but still has row 4, which reads 3, 2,
            // 1.
            var table = site.CalculatePingTable(system.Beacons);
            Assert.Equal(5, table.Count);
            Assert.Equal(new byte[] { 1, 3, 2, 0, 0, 0, 0, 0 }, table[0]);
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, table[1]);
            Assert.Equal(new byte[] { 2, 1, 3, 0, 0, 0, 0, 0 }, table[2]);
            Assert.Equal(new byte[] { 3, 2, 1, 0, 0, 0, 0, 0 }, table[4]);

            // The search pattern covers only ranging beacons, four here and three once beacon 1 is
            // excluded, and is padded with zeros to eight.
            system.Beacons[3].IsUsedForRanging = true;
            Assert.Equal(new byte[] { 1, 4, 2, 3, 0, 0, 0, 0 }, site.GenerateSearchPattern(system.Beacons));
            system.Beacons[0].IsUsedForRanging = false;
            Assert.Equal(new byte[] { 2, 4, 3, 0, 0, 0, 0, 0 }, site.GenerateSearchPattern(system.Beacons));
            system.Beacons[0].IsUsedForRanging = true;

            // With all four beacons ranging, the element count is 4, and a null table counts 0.
            // The byte form starts with 5 and 4, then the first four entries of row 0. Its length,
            // 22, equals two leading bytes plus 5 rows of 4.
            Site.CalculatePingTable(site);
            Assert.Equal(4, site.NumberOfElementsInPingTable(site.PingTable));
            Assert.Equal(0, site.NumberOfElementsInPingTable(null));
            Assert.Equal(new byte[] { 5, 4, 1, 4, 2, 3 }, site.PingTableAsByteArray.Take(6));
            Assert.Equal(2 + 5 * 4, site.PingTableAsByteArray.Length);

            // With every beacon at the same spot, no distance separates them, and the pattern
            // comes out in numeric order.
            foreach (var beacon in system.Beacons)
            {
                beacon.XMetres = 0;
            }
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, site.GenerateSearchPattern(system.Beacons).Take(4));

            // Clearing the beacons and recalculating leaves no table at all, rather than an empty
            // one.
            system.Beacons.Clear();
            Site.CalculatePingTable(site);
            Assert.Null(site.PingTable);
        }

        [Fact]
        public void AutoModeResolvesByRoversBeaconsAndDistances()
        {
            // This builds a 5 by 4 grid of beacons 4 m apart. i % 5 * 4 gives x from 0 to 16 and i
            // / 5 * 4 gives y from 0 to 12, so i = 7 lands at (8, 4).
            var site = new Site(VariantType.Vips);
            var system = site.SystemConfiguration;
            for (var i = 0; i < 20; i++)
            {
                AddBeacon(system, i % 5 * 4, i / 5 * 4);
            }
            // The stored mode stays Auto. Only ModeAsHighAccuracyOrHighDynamic resolves it, giving
            // HighAccuracy and 12 elements per row with one rover.
            Site.CalculatePingTable(site);
            Assert.Equal(ModeType.Auto, system.Mode);
            Assert.Equal(12, site.PingTable[0].Count);
            Assert.Equal(ModeType.HighAccuracy, site.ModeAsHighAccuracyOrHighDynamic);
            Assert.Equal(12, site.NumberOfElementsInPingTable(site.PingTable));

            // Three more rovers make four, which resolves Auto to HighDynamics and cuts the rows
            // to 8 elements.
            for (var i = 0; i < 3; i++)
            {
                system.ExecuteAddRover(null);
            }
            Assert.Equal(ModeType.HighDynamics, site.ModeAsHighAccuracyOrHighDynamic);
            Assert.Equal(8, site.NumberOfElementsInPingTable(site.PingTable));

            // Ten beacons 100 m apart resolve to HighDynamics even with one rover, and still do
            // after one is removed.
            var spread = new Site(VariantType.Vips);
            for (var i = 0; i < 10; i++)
            {
                AddBeacon(spread.SystemConfiguration, i * 100, 0);
            }
            Site.CalculatePingTable(spread);
            Assert.Equal(ModeType.HighDynamics, spread.ModeAsHighAccuracyOrHighDynamic);

            spread.SystemConfiguration.Beacons.RemoveAt(0);
            Assert.Equal(ModeType.HighDynamics, spread.ModeAsHighAccuracyOrHighDynamic);
        }

        [Fact]
        public void SiteFileGivesBackTheSite()
        {
            // The site is filled with non-default system, radio, CAN and serial values so the
            // reload can show each one survives. The ping table is calculated before saving.
            var site = new Site(VariantType.Vips) { Identifier = 12, Configuration = ConfigurationType.StandAlone, LatitudeRadians = 0.9 };
            var system = site.SystemConfiguration;
            AddBeacon(system, 0, 0, 101).UpMetres = 2;
            AddBeacon(system, 6, 1, 102).DelayMetres = 0.25;
            system.Rovers[0].Identifier = 55;
            system.Mode = ModeType.HighDynamics;
            system.OutputRateHz = OutputRate.FiftyHz;
            site.Radio.ChannelNumber = 7;
            site.Radio.SensitivityTuning = 5;
            site.Can.Format = CanDataFormat.NoTransmission;
            site.Can.IsExtended = true;
            site.Serial.Baud = SerialBaudRate.FiveSevenSixZeroZero;
            Site.CalculatePingTable(site);

            var path = Path.GetTempFileName();
            // Saving clears HasChanged. A fresh load also starts unchanged, with FileName set to
            // the path it came from.
            Site.SaveConfigurationFile(path, site);
            Assert.False(site.HasChanged);

            var loaded = Site.LoadConfigurationFile(path);
            Assert.False(loaded.HasChanged);
            Assert.Equal(path, loaded.FileName);
            Assert.Equal(12u, loaded.Identifier);
            Assert.Equal(0.9, loaded.LatitudeRadians);
            Assert.Equal(new uint[] { 101, 102 }, loaded.SystemConfiguration.Beacons.Select(b => b.Identifier));
            // IsModified compares a loaded beacon with the saved one, so false means the compared
            // fields came back intact.
            Assert.False(loaded.SystemConfiguration.Beacons[0].IsModified(system.Beacons[0]));
            Assert.False(loaded.SystemConfiguration.Beacons[1].IsModified(system.Beacons[1]));
            Assert.Equal(55u, loaded.SystemConfiguration.Rovers.Single().Identifier);
            Assert.Equal(OutputRate.FiftyHz, loaded.SystemConfiguration.OutputRateHz);
            Assert.Equal(site.Radio.AsByteArray, loaded.Radio.AsByteArray);
            Assert.Equal(5, loaded.Radio.SensitivityTuning);
            Assert.Equal(site.Can.AsByteArray, loaded.Can.AsByteArray);
            Assert.Equal(site.Serial.AsByteArray, loaded.Serial.AsByteArray);
            Assert.Equal(site.RegisterSet.Select(r => r.AsByteArray), loaded.RegisterSet.Select(r => r.AsByteArray));
            Assert.Equal(site.PingTable, loaded.PingTable);
            // Checksum is called with the same arguments, 12 and 4, on both sites.
            Assert.Equal(site.Checksum(12, 4), loaded.Checksum(12, 4));

            // A beacon position edit and a single ping table cell edit each count as a change.
            // Saving a changed site clears the flag again.
            loaded.SystemConfiguration.Beacons[1].XMetres = 7;
            Assert.True(loaded.HasChanged);
            var edited = Site.LoadConfigurationFile(path);
            edited.PingTable[1][0] = 2;
            Assert.True(edited.HasChanged);
            edited.Serial.Baud = SerialBaudRate.OneNineTwoZeroZero;
            Site.SaveConfigurationFile(path, edited);
            Assert.False(edited.HasChanged);

            // All 240 beacons load, and rovers keep their beacons when an earlier one is removed.
            var full = new Site(VariantType.Vips);
            // The loop uses <=, so it adds one more beacon than the maximum. Removing the first
            // beacon brings the count back to the maximum before saving.
            for (var i = 0; i <= Site.MaximumNumberOfBeaconsAllowed; i++)
            {
                AddBeacon(full.SystemConfiguration, i, 0, (uint)i + 1);
            }
            full.SystemConfiguration.ExecuteAddRover(null);
            // The rovers are pointed at beacon objects. After the first beacon is removed and the
            // file reloaded, they still point at the beacons with identifiers 2 and 3.
            full.SystemConfiguration.Rovers[0].BeaconToRangeTo = full.SystemConfiguration.Beacons[1];
            full.SystemConfiguration.Rovers[1].BeaconToRangeTo = full.SystemConfiguration.Beacons[2];
            full.SystemConfiguration.ExecuteRemoveBeacon(full.SystemConfiguration.Beacons[0]);
            Site.SaveConfigurationFile(path, full);
            var fullLoaded = Site.LoadConfigurationFile(path);
            Assert.Equal(Site.MaximumNumberOfBeaconsAllowed, fullLoaded.SystemConfiguration.Beacons.Count);
            Assert.Equal(new uint[] { 2, 3 }, fullLoaded.SystemConfiguration.Rovers.Select(r => r.BeaconToRangeTo.Identifier));

            // A file that is not a site and a missing file both load as null instead of throwing.
            File.WriteAllText(path, "not a site");
            Assert.Null(Site.LoadConfigurationFile(path));
            File.Delete(path);
            Assert.Null(Site.LoadConfigurationFile(path));
        }

        [Fact]
        public void RecentFilesAreGroupedByWhenTheyWereUsed()
        {
            var now = DateTime.Now;
            // Each call builds a fresh RecentFile, so only LastAccessed and IsPinned affect the
            // group. Pinning wins even for a file three years old.
            string Group(DateTime lastAccessed, bool isPinned = false) => new RecentFile("a") { LastAccessed = lastAccessed, IsPinned = isPinned }.Group;

            Assert.Equal(Resources.Pinned, Group(now.AddYears(-3), true));
            Assert.Equal(Resources.Today, Group(now));
            Assert.Equal(Resources.Older, Group(now.AddYears(-1)));

            var file = new RecentFile("b") { LastAccessed = now.AddYears(-1) };
            Assert.Equal(Resources.Older, file.Group);
            // Older maps to group index 6.
            Assert.Equal(6, file.GroupIndex);

            // The other groups depend on where today falls in its week and year.
            var weekday = (int)now.DayOfWeek;
            // DayOfWeek numbers Sunday as 0. So yesterday is checked only from Monday on and not
            // on the first day of the year, and the ThisWeek check needs at least Tuesday.
            if (weekday >= 1 && now.DayOfYear > 1)
            {
                Assert.Equal(Resources.Yesterday, Group(now.AddDays(-1)));
            }
            if (weekday >= 2 && now.DayOfYear > 2)
            {
                Assert.Equal(Resources.ThisWeek, Group(now.AddDays(-2)));
            }
            // Seven days back is asserted as LastWeek only after the first week of the year, and
            // 21 days back as Older only after day 22.
            if (now.DayOfYear > 7)
            {
                Assert.Equal(Resources.LastWeek, Group(now.AddDays(-7)));
            }
            if (now.DayOfYear > 22)
            {
                Assert.Equal(Resources.Older, Group(now.AddDays(-21)));
            }
        }
    }
}
