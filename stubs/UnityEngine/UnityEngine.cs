// Stand-in for the Unity engine: only the members the updater's scripts call, and what the player (example/) reads of them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        LinuxEditor,
        WindowsPlayer
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    public static class Application
    {
        public static int targetFrameRate = -1;

        // Set by Quit; the player ends its frames then
        public static bool quitRequested = false;

        public static RuntimePlatform platform
        {
            get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer; }
        }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Time
    {
        // Both set by the player each frame
        public static float deltaTime;
        public static float time;
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public class Transform
    {
        public Vector3 eulerAngles;

        /// <summary>
        /// Rotate here only adds to each angle, unlike Unity, which rotates through a quaternion
        /// and keeps eulerAngles within 0 to 360.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            eulerAngles.x += xAngle;
            eulerAngles.y += yAngle;
            eulerAngles.z += zAngle;
        }
    }

    public class GameObject
    {
        public bool activeSelf = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class MonoBehaviour
    {
        // Calls asked for by Invoke, which the player runs on its own thread once Time.time reaches them
        public static readonly List<(MonoBehaviour target, string methodName, float time)> invokes = new List<(MonoBehaviour, string, float)>();

        public Transform transform { get; } = new Transform();

        public void Invoke(string methodName, float time)
        {
            invokes.Add((this, methodName, Time.time + time));
        }
    }
}

namespace UnityEngine.UI
{
    public class Slider
    {
        public float value;
    }

    public class Text
    {
        public string text;
    }
}
