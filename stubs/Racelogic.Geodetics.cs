// Stand-in for the maker's Racelogic.Geodetics library, which no registry serves: only the members
// this program calls, written from those calls.
using System;

namespace Racelogic.Geodetics
{
    /// <summary>
    /// A point in a local north, east, down frame, in metres.
    /// </summary>
    public class LocalTangentPlane
    {
        private readonly double north;
        private readonly double east;
        private readonly double down;

        public LocalTangentPlane(double north, double east, double down)
        {
            this.north = north;
            this.east = east;
            this.down = down;
        }

        public double DistanceFrom(LocalTangentPlane other) =>
            Math.Sqrt(Math.Pow(north - other.north, 2) + Math.Pow(east - other.east, 2) + Math.Pow(down - other.down, 2));

        public override bool Equals(object obj) =>
            obj is LocalTangentPlane other && north == other.north && east == other.east && down == other.down;

        public override int GetHashCode() => north.GetHashCode() ^ east.GetHashCode() ^ down.GetHashCode();
    }
}
