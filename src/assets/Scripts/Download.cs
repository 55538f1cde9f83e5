using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using UnityEngine;

/// <summary>
/// Mirrors one platform folder of a GitHub repository tree into roaming/launcher/launcher. It keeps
/// each file's blob SHA in a JSON cache so unchanged files are skipped.
/// </summary>
public static class Download
{

    /// <summary>
    /// Set by Boot when nothing needs fetching, or at the end of PerformDownload. Display polls it.
    /// </summary>
    public static bool canLaunch = false;

    // Our current status
    public static DownloadStatusInfo status = new DownloadStatusInfo();

    // Should we stop?
    public static bool shouldStop = false;

    /// <summary>
    /// Relative path to blob SHA. "null" marks a path taken from the tree that has not been fetched
    /// yet.
    /// </summary>
    private static Dictionary<string, string> hashes = new Dictionary<string, string>();
    /// <summary>
    /// Set before each async download and cleared by OnDownloadCompleted. The worker polls it.
    /// </summary>
    private static bool downloadingFile = false;
    private static bool downloadFailed = false;
    /// <summary>
    /// Unlike downloadFailed, which covers one file, this sticks once any file fails, so the
    /// version is not recorded.
    /// </summary>
    private static bool updateFailed = false;
    private static string platform;
    private static string treeSHA;
    public static string latestVersion;
    public static string currentVersion;


    /// <summary>
    /// Unity runs this automatically at startup, on the main thread.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void Boot()
    {
        // Setup our roaming path

        // Check to see what platform we're working on
        if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor)
        {
            // Compose our path
            GlobalRuntimeValues.roamingPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/.migblock";
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            GlobalRuntimeValues.roamingPath = "C:/Users/" + System.Environment.UserName + "/AppData/Roaming" + "/.migblock";
        }
        else
        {
            // Every other platform, the Windows editor included, uses a folder relative to the
            // working directory.
            GlobalRuntimeValues.roamingPath = ".migblock";
        }

        // The folder tree must exist before the caches are read or files are downloaded into it.
        CheckDirectory(GlobalRuntimeValues.roamingPath);
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/launcher");
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/launcher/launcher");
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/launcher/updater");
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/game-client");
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/data");
        CheckDirectory(GlobalRuntimeValues.roamingPath + "/cache");

        // Set our framerate really low to preserve CPU performance
        Application.targetFrameRate = 16;
        // Update us!
        // Check to see if we're launchable

        if (!CheckFilesOkay())
        {
            // Missing files skip the version check and go straight to a full sync.
            Debug.Log("Missing Files!");
            // Launch a new thread to perform the update as to not halt the main thread.
            new Thread(
                () =>
                {
                    // Download time!
                    PerformDownload();
                }
            ).Start();
        }
        else
        {
            // A failed version request returns false, so offline starts launch whatever is on
            // disk.
            if (PerformUpdateCheck())
            {
                Debug.Log("Update Available!");
                // Launch a new thread to perform the update as to not halt the main thread.
                new Thread(
                    () =>
                    {
                        // Download time!
                        PerformDownload();
                    }
                ).Start();
            }
            else
            {
                Debug.Log("Launcher Launched!");
                // We are good to go! Beat is up but we're fine and ready to launch lol
                canLaunch = true;
            }
        }
    }

    public static void Cancel()
    {
        // Tell em to stop
        shouldStop = true;
    }


    /// <summary>
    /// Worker-thread entry. It fetches the tree and downloads missing or changed blobs one at a
    /// time. It then deletes local files the tree no longer lists, saves the cache and version, and
    /// sets canLaunch.
    /// </summary>
    private static void PerformDownload()
    {

        // Setup our directory
        string projectRoamingPath = GlobalRuntimeValues.roamingPath + "/launcher/launcher/";
        CheckDirectory(projectRoamingPath);

        // Prepare our client
        WebClient client = new WebClient();
        // GitHub's API rejects requests that carry no user agent.
        client.Headers.Add("user-agent", "Migblock Launcher Updater");
        // Asks the trees API to list nested entries as well.
        client.QueryString.Add("recursive", "true");
        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
        client.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadCompleted);

        // Obtain our string
        string FullDownloadAddress = GetRepoAddress();

        // Download that shiz
        string jsonData = client.DownloadString(FullDownloadAddress);

        // Get only the tree portion (this api sucks lawl, would help if we only downloaded the tree part with the ?path= but is the github he he he)
        string[] split = jsonData.Split('[');
        // Keeps the text between the first '[' and the next ']', which is the tree array. This
        // requires that nothing before the tree contains a bracket.
        jsonData = split[1].Split(']')[0];

        // Reconstruct the json
        jsonData = '[' + jsonData + ']';

        // We are going to setup a mechanism so we don't need to do net io every single damn time we check the damn thing
        LoadHashCache();

        // What files should we have?
        List<string> filesICareAbout = new List<string>();
        List<string> directories = new List<string>();

        // Parse our json
        JArray contents = (JArray)JsonConvert.DeserializeObject(jsonData);

        // If our hash count is zero, put them in there
        if (hashes.Count == 0)
        {
            // On a first run the cache is empty. Every blob is seeded as "null", so
            // GetFileDownloadCount counts it and its SHA never matches.
            foreach (JToken file in contents)
            {
                // If it is a blob
                if ((string)file["type"] == "blob")
                {
                    SaveHash((string)file["path"], "null");
                }
            }
        }

        // Setup our information data related to our download
        status.downloadedFileCount = 0;
        // Cached paths with no file on disk yet, e.g. 10 cached and 7 present gives 3.
        status.totalFilesToDownload = GetFileDownloadCount();
        // Floored at 1 so Display's percentage never divides by zero.
        status.totalFilesToDownload = status.totalFilesToDownload == 0 ? 1 : status.totalFilesToDownload;
        

        // Alright we are now onto some seriously hardcore shi now
        status.updating = true;
        status.status = "Getting ready...";
        // Loop through our tree, relative path is 'path', type is 'type'. Our github is set up so our shared libraries and all files that start with lib are blobs as opposed to trees as they are different git objects as they are application resources. There are test scripts to build our thingo.
        foreach (JToken file in contents)
        {

            // Checked only between files, so a file already in flight finishes first. After a
            // stop, neither the cache nor the version is saved.
            if (shouldStop)
            {
                // End the download here, keeping what we have
                status.updating = false;
                return;
            }

            // Check to see if it's a directory or not
            if ((string)file["type"] == "tree")
            {
                directories.Add(projectRoamingPath + (string)file["path"]);
                // Creates each listed folder, so blobs under it that come later in the listing can
                // be written.
                CheckDirectory(projectRoamingPath + file["path"]);
            }
            // If it's just a Blob, then we acutally need to download it and check to see if it specifically exists
            else if ((string)file["type"] == "blob")
            {
                // Absolute paths with '/' separators, matching the normalised paths in the cleanup
                // pass.
                filesICareAbout.Add(projectRoamingPath + (string)file["path"]);

                // A missing file is always fetched. A present one is fetched only when its cached
                // SHA differs from the tree's.
                if (!File.Exists(projectRoamingPath + file["path"]))
                {
                    // Set our status
                    status.status = "Downloading: '" + file["path"] + "'...";

                    // The raw file is on branch master, under launcher/<platform>/<relative path>.
                    string url = GlobalRuntimeValues.githubRawAddress + "/telmelix/migblock-launcher-release/master/launcher/" + platform + "/" + file["path"];

                    // Set before starting, so the poll below can't see a leftover false from the
                    // previous file.
                    downloadingFile = true;
                    // Download it boi
                    client.DownloadFileAsync(new Uri(url), projectRoamingPath + file["path"]);

                    // Block the thread using a shitty while loop
                    while (downloadingFile)
                    {
                        // Polls every 16 ms until the completion handler clears the flag. The one
                        // WebClient runs a single download at a time.
                        Thread.Sleep(16);
                    }

                    // That's it, save our hash if it came, else it is fetched again next time
                    if (!downloadFailed)
                    {
                        // Only a file that arrived gets its SHA, so a failed one is fetched again
                        // on the next run.
                        SaveHash((string)file["path"], (string)file["sha"]);
                    }

                    // And move one
                    status.downloadedFileCount++;
                }
                else if (GetHash((string)file["path"]) != (string)file["sha"])
                {
                    // Set our status
                    status.status = "Redownloading: '" + file["path"] + "'...";

                    string url = GlobalRuntimeValues.githubRawAddress + "/telmelix/migblock-launcher-release/master/launcher/" + platform + "/" + file["path"];

                    downloadingFile = true;
                    // Download it boi
                    client.DownloadFileAsync(new Uri(url), projectRoamingPath + file["path"]);

                    // Block the thread using a shitty while loop
                    while (downloadingFile)
                    {
                        Thread.Sleep(16);
                    }

                    // That's it, save our hash if it came, else it is fetched again next time
                    if (!downloadFailed)
                    {
                        SaveHash((string)file["path"], (string)file["sha"]);
                    }

                    // And move one
                    status.downloadedFileCount++;
                    
                }

            }


        }

        // Check for our files / directories
        string[] workingDirectoryFiles = Directory.GetFiles(projectRoamingPath, "*", SearchOption.AllDirectories);

        // Loop through our files in our working directory
        for (int i = 0; i < workingDirectoryFiles.Length; i++)
        {
            // Windows returns backslashes. Normalising them lets the paths match filesICareAbout.
            string path = workingDirectoryFiles[i].Replace(Path.DirectorySeparatorChar, '/');

            // Alright so it baiscly gets files, and the problem is we can't jsut remove the entire path because it also removes stuff after the relative path, so we have to find a better method of getting an individual file?
            // We gotta do this so we don't try to remove
            if (!filesICareAbout.Contains(path))
            {
                // Delete that SHIYITE!!!
                // Set our status
                status.status = "Deleting File: '" + path + "'...";

                // Every file under the folder that the current tree doesn't list is removed.
                File.Delete(path);
                // Strips the base folder to get the cache key, e.g.
                // ".../launcher/launcher/lib/a.so" gives "lib/a.so".
                RMHash(path.Remove(0, projectRoamingPath.Length));
            }
        }

        SaveHashCache();

        // chmod the download
        if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor)
        {
            // Single-quotes the path for bash, turning each ' into '\'' so the path stays one
            // argument.
            BashInterface.RunCommand("chmod 755 '" + (projectRoamingPath + "migblock-launcher.x86_64").Replace("'", "'\\''") + "'");
        }

        // Record the version only once every file has come
        if (!updateFailed)
        {
            // After any failed file the version stays unrecorded, so the next start sees an update
            // and retries.
            SyncVersion();
        }
        status.updating = false;
        // Set even after failures, so Display launches whatever is on disk.
        canLaunch = true;
    }

    // Tracks download progress
    private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {

        // Convert bytes to double
        double bytesIn = e.BytesReceived;
        double totalBytes = e.TotalBytesToReceive;
        double percentage = bytesIn / totalBytes * 100;
        // Truncated, e.g. 1500 of 2048 bytes gives 73.
        status.downloadProgress = int.Parse(Math.Truncate(percentage).ToString());

        // Setup our values
        status.downloadedBytes = bytesIn;
        status.totalBytes = totalBytes;
        // Get our kb
        status.downloadedBytes = status.downloadedBytes / 1024.0;
        // Stored in KiB, e.g. 3072 bytes becomes 3.
        status.totalBytes = status.totalBytes / 1024.0;
    }

    // When our file downloads
    private static void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
    {
        downloadFailed = e.Error != null;
        updateFailed |= downloadFailed;
        // Cleared last so the worker resumes only after the failure flags are set.
        downloadingFile = false;
    }

    // Gets our API repo address
    private static string GetRepoAddress()
    {

        // Determine the platform we're using
        if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor)
        {
            platform = "linux";
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            platform = "windows";
        }
        else
        {
            // Any platform other than the Windows player reads the linux folder.
            platform = "linux";
        }

        // This obtains the SHA of the folder
        string address = GlobalRuntimeValues.githubApiAddress + "/repos/telmelix/migblock-launcher-release/contents/launcher";

        // Prepare our client
        WebClient client = new WebClient();
        client.Headers.Add("user-agent", "Migblock Launcher Updater");

        // Obtain our string
        string jsonData = client.DownloadString(address);

        // Parse our json
        JArray contents = (JArray)JsonConvert.DeserializeObject(jsonData);

        // Loop through it
        foreach (JToken file in contents)
        {
            // Takes the entry named after the platform. If none matches, treeSHA keeps its
            // previous value, which is null on a first run.
            if ((string)file["name"] == platform)
            {
                treeSHA = (string)file["sha"];
            }
        }
        // Debug, if this doesn't work we got some probelms
        Debug.Log(treeSHA);

        // Return our request waaa
        return GlobalRuntimeValues.githubApiAddress + "/repos/telmelix/migblock-launcher-release/git/trees/" + treeSHA;
    }

    // Returns how many of our known files we still need to download
    private static int GetFileDownloadCount()
    {
        // Search through our directories and file paths
        int downloadCount = hashes.Count;
        // Cache keys are relative to this folder, so its length is stripped from each found path.
        int targetDirlength = (GlobalRuntimeValues.roamingPath + "/launcher/launcher/").Length;

        string[] workingDirectoryFiles = Directory.GetFiles(GlobalRuntimeValues.roamingPath + "/launcher/launcher/", "*", SearchOption.AllDirectories);
        for (int i = 0; i < workingDirectoryFiles.Length; i++)
        {
            string path = workingDirectoryFiles[i].Replace(Path.DirectorySeparatorChar, '/');
            path = path.Remove(0, targetDirlength);
            if (hashes.ContainsKey(path))
            {
                downloadCount--;
            }
        }

        // Never below zero, since each decrement matches a distinct key.
        return downloadCount;
    }

    // Check our files to see if we're good to go (AKA can just straight up run the launcher)
    public static bool CheckFilesOkay()
    {

        // Load our hashes if we haven't already
        if (hashes.Count == 0)
        {
            // With no cache there is nothing to check and this returns true. The version check
            // then decides.
            LoadHashCache();
        }

        // Just loop through our hashes and see if all of the files we are supposed to exist do exist
        foreach (string fileName in hashes.Keys)
        {
            if (!File.Exists(GlobalRuntimeValues.roamingPath + "/launcher/launcher/" + fileName))
            {
                return false;
            }
        }

        // YAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH
        return true;
    }

    /// <summary>
    /// True whenever the remote version text differs from the stored text in any way, including
    /// whitespace.
    /// </summary>
    private static bool PerformUpdateCheck()
    {
        // Prepare our client
        WebClient client = new WebClient();

        // Setup our version addy and check it
        string versionAddress = GlobalRuntimeValues.githubRawAddress + "/telmelix/migblock-launcher-release/master/launcher/version.text";
        try
        {
            latestVersion = client.DownloadString(versionAddress);
        }
        catch (WebException)
        {
            // No network, so launch what we have
            return false;
        }
        currentVersion = VersionHandling.GetCurrentInstalledVersion();

        Debug.Log(latestVersion + ":" + currentVersion);
        // YAAAAAAAAAAAAAAAAAAH
        return latestVersion != currentVersion;

    }

    public static void SyncVersion()
    {
        // Stores the text exactly as downloaded.
        VersionHandling.SetCurrentInstalledVersion(latestVersion);
        currentVersion = latestVersion;
    }

    // Checking our directory because roaming date could have been compromised in some way
    private static void CheckDirectory(string directoryName)
    {

        // If it already exists, just yeet out of this function
        if (Directory.Exists(directoryName))
        {
            return;
        }

        // Make the new directory then! CRAAAAAZYYYYYYY
        Directory.CreateDirectory(directoryName);
    }

    // Serializes our cache to cache it!
    private static void SaveHashCache()
    {
        string json = JsonConvert.SerializeObject(hashes);
        // Saved as a JSON object mapping path to SHA.
        File.WriteAllText(GlobalRuntimeValues.roamingPath + "/cache/launcher-hash-cache.dat", json);
    }

    // Loads our cache of cache mmmmmm
    private static void LoadHashCache()
    {
        // Just in case it doesnt exes
        if (!File.Exists(GlobalRuntimeValues.roamingPath + "/cache/launcher-hash-cache.dat"))
        {
            // No file means an empty cache, and the next download then seeds every blob as "null".
            hashes.Clear();
            return;
        }
        string json = File.ReadAllText(GlobalRuntimeValues.roamingPath + "/cache/launcher-hash-cache.dat");
        Dictionary<string, string> loaded = null;
        try
        {
            // A file holding JSON null also yields null, which is handled below along with a parse
            // error.
            loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }
        catch (JsonException)
        {
            // A corrupt cache reads as empty
        }
        hashes = loaded ?? new Dictionary<string, string>();
    }

    // Saves a hash to the file (not the actual file but the data in it)
    public static void SaveHash(string fileName, string hash)
    {
        if (hashes.ContainsKey(fileName))
        {
            hashes[fileName] = hash;
        }
        else
        {
            hashes.Add(fileName, hash);
        }
    }

    // Removes a hash file
    public static void RMHash(string fileName)
    {
        if (hashes.ContainsKey(fileName))
        {
            hashes.Remove(fileName);
        }
    }

    // Gets our hash to check something :shruggies:
    public static string GetHash(string fileName)
    {
        if (hashes.ContainsKey(fileName))
        {
            return hashes[fileName];
        }
        // A path that isn't cached gives an empty string, not null.
        return "";
    }
}

/// <summary>
/// Written by the download thread and read every frame by Display.
/// </summary>
public class DownloadStatusInfo
{
    public int downloadedFileCount = 0; // Our downloaed total
    public int totalFilesToDownload = 0; // How many we should have

    public double downloadedBytes = 0; // How much shiz we got
    public double totalBytes = 0; // How much we need

    /// <summary>
    /// Percent of the current file, 0 to 100 when the length is known.
    /// </summary>
    public int downloadProgress = 0;
    // What our status is
    public string status;

    // If we're updating
    public bool updating = false;

}
