/// <summary>
/// roamingPath stays null until Download's Boot sets it.
/// </summary>
public static class GlobalRuntimeValues
{
    public static string roamingPath;

    // Where GitHub's API and raw files are served
    public static string githubApiAddress = "https://api.github.com";
    /// <summary>
    /// Hosts have no trailing slash. Callers append paths that start with '/'.
    /// </summary>
    public static string githubRawAddress = "https://raw.githubusercontent.com";
}
