using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Starts the built example against the GitHub stand-in on a free 127.0.0.1 port, as the README does,
// with HOME in a fresh folder and a release folder that the test writes
public sealed class Updater : IDisposable
{
    public readonly string home = Directory.CreateTempSubdirectory().FullName;
    public readonly string release = Directory.CreateTempSubdirectory().FullName;
    private Process github;
    private readonly int port;

    public Updater()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Serve();
    }

    // Starts the GitHub stand-in and waits until it serves
    public void Serve()
    {
        github = Start("github.dll", release, port.ToString());
        github.StandardOutput.ReadLine();
    }

    public void StopServing()
    {
        github.Kill();
        github.WaitForExit();
    }

    public void Write(string path, string text)
    {
        // Release files go under a launcher folder in the release directory.
        string full = Path.Combine(release, "launcher", path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
    }

    // A release of the given version with a launcher that says it started
    public void WriteRelease(string version)
    {
        Write("version.text", version);
        Write("linux/migblock-launcher.x86_64", "#!/bin/sh\necho launcher started\n");
    }

    public string Installed(string path)
    {
        return Path.Combine(home, ".migblock", path);
    }

    // Runs the updater until it ends by itself; once a line shows clickOn, Cancel is clicked twice,
    // or with stopServing the GitHub stand-in stops
    public string Run(string clickOn = null, bool stopServing = false)
    {
        Process updater = Start("example.dll", "http://127.0.0.1:" + port);
        StringBuilder screen = new StringBuilder();
        updater.OutputDataReceived += (sender, e) =>
        {
            // The handler runs on another thread, and the screen is also read after exit.
            lock (screen)
            {
                screen.AppendLine(e.Data);
                if (clickOn != null && e.Data != null && e.Data.Contains(clickOn))
                {
                    // Cleared so that only the first matching line acts.
                    clickOn = null;
                    if (stopServing)
                    {
                        StopServing();
                        return;
                    }
                    // Each line on standard input is one Cancel click, so this clicks twice.
                    updater.StandardInput.Write("\n\n");
                    updater.StandardInput.Flush();
                }
            }
        };
        updater.BeginOutputReadLine();
        if (!updater.WaitForExit(30000))
        {
            updater.Kill();
            throw new TimeoutException("The updater did not end:\n" + screen);
        }
        // The untimed wait also lets the redirected output finish arriving before the screen is
        // read.
        updater.WaitForExit();
        return screen.ToString();
    }

    private Process Start(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, args[0]));
        foreach (string arg in args[1..])
        {
            start.ArgumentList.Add(arg);
        }
        // A fresh HOME keeps installs and caches under it, in .migblock.
        start.Environment["HOME"] = home;
        return Process.Start(start);
    }

    public void Dispose()
    {
        github.Kill();
        Directory.Delete(home, true);
        Directory.Delete(release, true);
    }
}
