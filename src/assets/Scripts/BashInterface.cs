/*
 * Runs a command through bash -c, escaping double quotes so it stays one quoted argument, and
 * blocks until the process exits.
 */
using System.Diagnostics;

public static class BashInterface
{

    public static void RunCommand(string command)
    {
        // Create our Process
        Process process = new Process()
        {
            // Setup our Process.Start info
            StartInfo = {
                RedirectStandardOutput = true, UseShellExecute = false,
                CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "/bin/bash", Arguments = "-c \"" + command.Replace("\"", "\\\"") + "\""
            }
        };
        process.Start();
        // Draining the output before waiting keeps a full pipe from stalling the child process.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
    }

}
