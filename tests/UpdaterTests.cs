using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void FirstInstallDownloadsTheReleaseAndStartsIt()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        updater.Write("linux/data/maps/a.txt", "a");
        // Enough files that the download lasts many frames of the screen
        for (int i = 0; i < 50; i++)
        {
            updater.Write("linux/data/maps/" + i + ".txt", "map");
        }

        string screen = updater.Run();

        // A file written as linux/data/maps/a.txt in the release is expected to be installed at
        // launcher/launcher/data/maps/a.txt under .migblock.
        Assert.Equal("a", File.ReadAllText(updater.Installed("launcher/launcher/data/maps/a.txt")));
        Assert.True(File.GetUnixFileMode(updater.Installed("launcher/launcher/migblock-launcher.x86_64")).HasFlag(UnixFileMode.UserExecute));
        Assert.Contains("launcher started", screen);
        // The [0-9a]+ accepts a.txt or any numbered map, so the test passes whichever file is on
        // screen while the frames run.
        Assert.Matches("% Downloading: 'data/maps/[0-9a]+\\.txt'\\.\\.\\.", screen);
        Assert.Equal("1.0", File.ReadAllText(updater.Installed("cache/current_launcher_version.dat")));
        Assert.Contains("\"data/maps/a.txt\":", File.ReadAllText(updater.Installed("cache/launcher-hash-cache.dat")));
    }

    [Fact]
    public void UpdateDownloadsWhatChanged()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        updater.Write("linux/a.txt", "old");
        updater.Write("linux/b.txt", "same");
        updater.Run();
        // Only the version and a.txt change, and b.txt keeps its content, so b.txt must not appear
        // anywhere on the second run's screen.
        updater.Write("version.text", "2.0");
        updater.Write("linux/a.txt", "new");

        string screen = updater.Run();

        Assert.Equal("new", File.ReadAllText(updater.Installed("launcher/launcher/a.txt")));
        Assert.Contains("Redownloading: 'a.txt'", screen);
        Assert.DoesNotContain("b.txt", screen);
        Assert.Equal("2.0", File.ReadAllText(updater.Installed("cache/current_launcher_version.dat")));
    }

    [Fact]
    public void FilesThatFailedToDownloadComeNextTime()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        for (int i = 0; i < 300; i++)
        {
            updater.Write("linux/data/" + i + ".txt", "old");
        }
        updater.Run();
        updater.Write("version.text", "2.0");
        for (int i = 0; i < 300; i++)
        {
            updater.Write("linux/data/" + i + ".txt", "new");
        }

        updater.Run("Redownloading", stopServing: true);
        updater.Serve();
        updater.Run();

        for (int i = 0; i < 300; i++)
        {
            Assert.Equal("new", File.ReadAllText(updater.Installed("launcher/launcher/data/" + i + ".txt")));
        }
        Assert.Equal("2.0", File.ReadAllText(updater.Installed("cache/current_launcher_version.dat")));
    }

    [Fact]
    public void UpToDateLaunchesWithoutDownloading()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        updater.Run();

        string screen = updater.Run();
        updater.StopServing();
        string offline = updater.Run();

        Assert.DoesNotContain("Downloading", screen);
        Assert.Contains("launcher started", screen);
        Assert.Contains("launcher started", offline);
    }

    [Fact]
    public void FileRemovedFromTheReleaseIsDeletedAndForgotten()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        updater.Write("linux/old.txt", "old");
        updater.Run();
        updater.Write("version.text", "2.0");
        File.Delete(Path.Combine(updater.release, "launcher/linux/old.txt"));

        // The first run after the removal handles old.txt. The second run is checked to make sure
        // nothing is left that would be downloaded again or reported as missing.
        updater.Run();
        string screen = updater.Run();

        Assert.False(File.Exists(updater.Installed("launcher/launcher/old.txt")));
        Assert.DoesNotContain("Missing Files!", screen);
        Assert.DoesNotContain("Downloading", screen);
        Assert.Contains("launcher started", screen);
    }

    [Fact]
    public void CancelStopsTheDownloadAndQuits()
    {
        using Updater updater = new Updater();
        updater.WriteRelease("1.0");
        for (int i = 0; i < 300; i++)
        {
            updater.Write("linux/data/" + i + ".txt", "data");
        }

        // Once a line shows Downloading, the harness writes two newlines, which the player reads
        // as two Cancel clicks.
        string screen = updater.Run("Downloading");

        Assert.Contains("Canceling...", screen);
        Assert.DoesNotContain("launcher started", screen);
        Assert.False(File.Exists(updater.Installed("cache/current_launcher_version.dat")));
        Assert.NotEmpty(Directory.GetFiles(updater.Installed("launcher/launcher/data")));
    }

    [Fact]
    public void CommandThatPrintsMuchStillEnds()
    {
        // Wait returns false if the command is still running after 10 seconds, so the test fails
        // instead of hanging.
        Assert.True(Task.Run(() => BashInterface.RunCommand("seq 100000")).Wait(10000));
    }

    [Fact]
    public void LogoTurnsBySpeedTimesDeltaTime()
    {
        RotateController logo = new RotateController { rotateSpeedOnX = 10.0f, rotateSpeedOnY = 20.0f, rotateSpeedOnZ = 30.0f };
        // Each axis should turn by speed times deltaTime: 0.5 times (10, 20, 30) gives (5, 10,
        // 15).
        Time.deltaTime = 0.5f;

        typeof(RotateController).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(logo, null);

        Assert.Equal((5.0f, 10.0f, 15.0f), (logo.transform.eulerAngles.x, logo.transform.eulerAngles.y, logo.transform.eulerAngles.z));
    }

    [Fact]
    public void NoVersionInstalledAndACorruptHashCacheReadsAsEmpty()
    {
        // The fresh roaming folder holds no version file and only a hash cache that is not valid
        // JSON.
        GlobalRuntimeValues.roamingPath = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(GlobalRuntimeValues.roamingPath + "/cache");
        File.WriteAllText(GlobalRuntimeValues.roamingPath + "/cache/launcher-hash-cache.dat", "{corrupt");

        Assert.Equal("No Version Installed", VersionHandling.GetCurrentInstalledVersion());
        Assert.True(Download.CheckFilesOkay());
    }
}
