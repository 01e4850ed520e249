// Stand-in for the BepInEx mod loader (IL2CPP flavour): the plug-in attribute, the base class with
// its log and AddComponent, and the loader's folder. The stand-in game program does the loading.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder in the game folder, which is the current directory.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>Attaches a new T to the engine's frame loop; T must be registered with IL2CPP.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
            UnityEngine.EngineLoop.Attach(component);
            return component;
        }
    }
}
