/*
 * Stores the installed version as plain text in a cache file under the roaming path, and reads a
 * fixed placeholder when no file exists.
 */
using System.IO;

public static class VersionHandling
{

    public static string GetCurrentInstalledVersion()
    {
        string filePath = GlobalRuntimeValues.roamingPath + "/cache/current_launcher_version.dat";

        // Doesn't exist then dawg
        if (!File.Exists(filePath))
        {
            return "No Version Installed";
        }

        // Returned untrimmed, so it must match the fetched version text exactly.
        return File.ReadAllText(filePath);
    }

    public static void SetCurrentInstalledVersion(string newVersion)
    {
        File.WriteAllText(GlobalRuntimeValues.roamingPath + "/cache/current_launcher_version.dat", newVersion);
    }

}
