// Stand-in for the Unity engine: what the plug-in draws with, and the engine's frame loop, which
// calls every attached component's Update and then its OnGUI once a frame. Each frame advances
// realtimeSinceStartup by a fixed 1/16 s, so that a run repeats exactly.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Il2CppSystem.Object
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
    }

    public struct Color
    {
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public float r, g, b, a;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style) { EngineLoop.Drawn.Add(text); }
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 16;
        static readonly List<object> components = new List<object>();

        /// <summary>The texts drawn by GUI.Label in the current frame.</summary>
        public static readonly List<string> Drawn = new List<string>();

        internal static void Attach(object component) { components.Add(component); }

        public static void Frame()
        {
            Drawn.Clear();
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (var c in components.ToArray()) Call(c, "Update");
            foreach (var c in components.ToArray()) Call(c, "OnGUI");
        }

        /// <summary>Detaches every component and starts the clock again, as a new start of the game.</summary>
        public static void Reset()
        {
            components.Clear();
            Drawn.Clear();
            Time.realtimeSinceStartup = 0;
        }

        static void Call(object component, string name)
        {
            component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
        }
    }
}
