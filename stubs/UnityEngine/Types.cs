// Stand-in for UnityEngine's value types and small static services (UnityEngine.CoreModule,
// InputLegacyModule): only the members the plug-in and the game stand-in call.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer,
        OSXPlayer
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string, while Unity reports the version of the running engine.
        /// </summary>
        public static string unityVersion => "2022.3-stand-in";

        public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>Ends the player loop after the current frame.</summary>
        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Engine.DeviceType;
    }

    public static class Debug
    {
        public static void LogException(Exception exception)
        {
            System.Console.Error.WriteLine("[Error  :     Unity] " + exception);
        }
    }

    public enum KeyCode
    {
        None = 0,
        F8 = 289,
        F9 = 290
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return Engine.IsKeyDown(key);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class Coroutine
    {
    }

    public static class Resources
    {
        /// <summary>Every live object and loaded asset of the type, in or out of a scene.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.Live.OfType<T>().ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int ActiveHandle = 1;
        internal const int DontDestroyOnLoadHandle = 2;

        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public bool IsValid()
        {
            return m_Handle != 0;
        }

        public GameObject[] GetRootGameObjects()
        {
            int handle = m_Handle;
            return Engine.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.m_sceneHandle == handle).ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            // This always returns the same scene, while in Unity the active scene changes as
            // scenes load.
            return new Scene(Scene.ActiveHandle);
        }
    }
}
