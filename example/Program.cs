using System;
using System.Linq;
using IndoorPositioningSystem;

namespace Example
{
    /// <summary>
    /// Builds a VIPS site with four beacons and a rover, or loads the site file given, calculates its
    /// ping table and prints the table, the upload warnings, the version 4 configuration bytes and the
    /// checksum. Given a second path, it saves the site there.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var site = args.Length > 0 && args[0] != "-" ? Site.LoadConfigurationFile(args[0]) : NewSite();
            if (site == null)
            {
                Console.WriteLine($"Could not read the site file {args[0]}");
                return 1;
            }

            Site.CalculatePingTable(site);
            Console.WriteLine("Ping table (first row is the search pattern):");
            foreach (var row in site.PingTable)
            {
                Console.WriteLine("  " + string.Join(" ", row));
            }

            var (isValid, warnings) = site.ConfigurationIsValidForUpload();
            Console.WriteLine(isValid ? "Ready for upload" : "Upload warnings:" + Environment.NewLine + warnings.TrimEnd());
            Console.WriteLine("Configuration (protocol 4): " + BitConverter.ToString(site.ConfigurationAsByteArray(site.Identifier, 4)));
            Console.WriteLine($"Checksum: 0x{site.Checksum(site.Identifier, 4):X4}");

            if (args.Length > 1)
            {
                Site.SaveConfigurationFile(args[1], site);
                Console.WriteLine($"Saved to {args[1]}");
            }
            return 0;
        }

        private static Site NewSite()
        {
            var site = new Site(VariantType.Vips) { Identifier = 1, Configuration = ConfigurationType.StandAlone };
            var beacons = site.SystemConfiguration.Beacons;
            foreach (var (x, y, id) in new[] { (0.0, 0.0, 101u), (10.0, 0.0, 102u), (10.0, 8.0, 103u), (0.0, 8.0, 104u) })
            {
                beacons.Add(new Beacon(beacons) { XMetres = x, YMetres = y, UpMetres = 2.5, Identifier = id });
            }
            site.SystemConfiguration.Rovers.First().Identifier = 1;
            return site;
        }
    }
}
