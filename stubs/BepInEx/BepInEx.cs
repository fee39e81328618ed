// Stand-in for the BepInEx mod loader: plugin attributes, the plugin base class and the loaded
// plugin table. BepInEx cannot run here; the host fills Chainloader.PluginInfos and adds the plugin
// to a GameObject.
using BepInEx.Configuration;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The settings file is BepInEx/config/<GUID>.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"), true);
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
