// Stand-in for BepInEx, the host program that loads the plug-in, which is not rebuilt here. It
// holds only the members that ElveLio uses: the plugin attribute, the two plugin base classes of
// BepInEx 5 (Mono) and BepInEx 6 (IL2CPP), and a log source that prints to standard output.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }

        /// <summary>
        /// The log source of a plugin is named after its BepInPlugin Name.
        /// </summary>
        internal static ManualLogSource LogFor(Type pluginType)
        {
            return new ManualLogSource(pluginType.GetCustomAttribute<BepInPlugin>()?.Name ?? pluginType.Name);
        }
    }

    /// <summary>
    /// BepInEx 5's plugin base for Mono games: a behaviour that the loader adds to its own object.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = BepInPlugin.LogFor(GetType());
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// BepInEx 6's plugin base for IL2CPP games: the loader creates it and calls Load, and Unload
    /// when it lets the plugin go.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = BepInPlugin.LogFor(GetType());
        }

        public ManualLogSource Log { get; }

        public abstract void Load();

        public virtual bool Unload()
        {
            return false;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>
    /// Holds no members: ElveLio only imports this namespace.
    /// </summary>
    public static class MonoBehaviourExtensions
    {
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        /// <summary>
        /// One line a message, e.g. "[Info   :ElveLio] message"; the level is padded to seven.
        /// </summary>
        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}
