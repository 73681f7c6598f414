// Stand-in for the maker's Racelogic.Permissions library, which no registry serves. The customer
// permission file it reads cannot be had here, so this stand-in always grants no function.
namespace Racelogic.Permissions
{
    public static class PermissionsFile
    {
        /// <summary>
        /// Gives the functions the customer file supports: none here. Returns whether a file was read.
        /// </summary>
        public static bool LoadCustomerFile(out int[] supportedFunctions, bool quiet = false)
        {
            supportedFunctions = new int[0];
            return false;
        }
    }
}
