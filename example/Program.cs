// The Unity player's part: runs the scripts' load methods, builds the updater scene in code and runs its frames
// until Application.Quit. The console is the screen; a line on standard input is a click on the Cancel button.
// Run: dotnet run --project example -- http://127.0.0.1:PORT (the GitHub address; the real one without it)
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

// Non-public members are included so that private Update and load methods are found too.
const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

if (args.Length > 0)
{
    GlobalRuntimeValues.githubApiAddress = args[0];
    GlobalRuntimeValues.githubRawAddress = args[0];
}

// The updater scene
Display display = new Display
{
    loadingBar = new Slider(),
    percentage = new Text(),
    status = new Text(),
    cancelText = new Text { text = "Cancel" },
    updateDisplay = new GameObject(),
    launchingDisplay = new GameObject()
};
MonoBehaviour[] behaviours = { display, new RotateController { rotateSpeedOnY = 90.0f } };

// As Unity does at load
foreach (MethodInfo method in typeof(Download).Assembly.GetTypes().SelectMany(type => type.GetMethods(all)))
{
    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
    {
        Call(method, null);
    }
}

// Cancel clicks
SemaphoreSlim clicks = new SemaphoreSlim(0);
// A background thread so that a ReadLine still blocked at quit does not keep the process alive.
new Thread(() =>
{
    while (Console.ReadLine() != null)
    {
        clicks.Release();
    }
}) { IsBackground = true }.Start();

string shown = null;
while (!Application.quitRequested)
{
    // An unset targetFrameRate (-1) counts as 60; for example 30 gives frames of about 0.033 s.
    Time.deltaTime = 1.0f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
    Time.time += Time.deltaTime;

    foreach (MonoBehaviour behaviour in behaviours)
    {
        Call(behaviour.GetType().GetMethod("Update", all), behaviour);
    }
    while (clicks.Wait(0))
    {
        Call(typeof(Display).GetMethod("Cancel"), display);
    }
    // ToList takes a copy because the loop removes entries and an invoked method may add new ones.
    foreach (var due in MonoBehaviour.invokes.Where(invoke => invoke.time <= Time.time).ToList())
    {
        MonoBehaviour.invokes.Remove(due);
        Call(due.target.GetType().GetMethod(due.methodName, all), due.target);
    }

    string screen = display.updateDisplay.activeSelf ? display.percentage.text + " " + display.status.text : "Launching...";
    screen += " [" + display.cancelText.text + "]";
    // Only a changed screen is printed, so the output is not one line per frame.
    if (screen != shown)
    {
        Console.WriteLine(shown = screen);
    }
    Thread.Sleep((int)(Time.deltaTime * 1000.0f));
}

Call(typeof(Display).GetMethod("OnApplicationQuit", all), display);
Environment.Exit(0);

// A callback's exception is logged and the frames go on
static void Call(MethodInfo method, object target)
{
    try
    {
        method.Invoke(target, null);
    }
    catch (TargetInvocationException e)
    {
        Debug.Log(e.InnerException);
    }
}
