using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Per-frame view of Download's shared status. It swaps between the update and launching panels and
/// calls Launch once Download allows it.
/// </summary>
public class Display : MonoBehaviour
{
    public Slider loadingBar;
    public Text percentage;
    public Text status;

    public GameObject updateDisplay;
    public GameObject launchingDisplay;

    public Text cancelText;
    public bool launching = false;

    // Update is called once per frame
    void Update()
    {
        // Check to see if we're updating or installing or whatever the fuch we gotta do
        if (Download.status.updating)
        {
            updateDisplay.SetActive(true);
            launchingDisplay.SetActive(false);

            // Whole percent of files done, e.g. 3 of 8 gives 37. The downloader floors
            // totalFilesToDownload at 1 before it sets updating.
            int progress = (int)((float)Download.status.downloadedFileCount / Download.status.totalFilesToDownload * 100.0f);

            // Dividing by 99 makes the bar read full at 99%.
            loadingBar.value = progress / 99.0f;
            percentage.text = progress.ToString() + "%";
            status.text = Download.status.status;
        }
        else
        {
            updateDisplay.SetActive(false);
            launchingDisplay.SetActive(true);
        }



        // The launching flag makes Launch run only once, even though Update keeps polling
        // canLaunch.
        if (Download.canLaunch && !launching)
        {
            Launch();
        }
    }

    void OnApplicationQuit()
    {
        Cancel();
    }

    public void Cancel()
    {
        // The label text doubles as the guard, so a cancel from the button and another from
        // quitting don't both schedule Quit.
        if (cancelText.text == "Canceling...")
        {
            return;
        }

        cancelText.text = "Canceling...";

        // Stop the download (Will this even work?)
        Download.shouldStop = true;

        // Waiting for the threads to die...
        Invoke("Quit", 1.0f);
    }

    public void Quit()
    {
        // Holds the main thread until the download thread sees shouldStop and clears updating.
        while (Download.status.updating)
        {
            // logic?
        }

        // Whatever, we good, let's quit
        Application.Quit();
    }

    /// <summary>
    /// Starts this platform's launcher executable from the roaming folder, then quits. Other
    /// platforms just quit.
    /// </summary>
    public void Launch()
    {
        // Shoot this out so we don't launch prematurely. 
        // if the guys over at microsoft had an ounce of programming knowledge, we could do away with this launch sequence.
        // I am a very fed up programmer. They should have implemented a basic mechanism to let this thing launch when it's done and then die. 
        // Not this jenky mess.
        launching = true;

        // Launch the fricking thing

        // Huzzah! Logs!
        Debug.Log("Launching!");

        // Check our platform
        if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor)
        {
            // Create a new process
            System.Diagnostics.Process launcher = new System.Diagnostics.Process()
            {
                // And setup our start info
                StartInfo =
            {
                FileName = GlobalRuntimeValues.roamingPath + "/launcher/launcher/migblock-launcher.x86_64",
                WorkingDirectory = GlobalRuntimeValues.roamingPath
            }
            };
            launcher.Start();
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // Create a new process
            System.Diagnostics.Process launcher = new System.Diagnostics.Process()
            {
                // And setup our start info
                StartInfo =
            {
                FileName = GlobalRuntimeValues.roamingPath + "/launcher/launcher/Migblock Launcher.exe",
                WorkingDirectory = GlobalRuntimeValues.roamingPath
            }
            };
            launcher.Start();
        }

        // Quit our program
        Application.Quit();
    }
}
