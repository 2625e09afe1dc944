// Stand-in for BepInEx: the plug-in attribute, the plug-in base class and the config folder path.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its GUID and display name; the version is not kept.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Base of every plug-in. The constructor reads the [BepInPlugin] attribute of the concrete
    /// class and opens its config file (&lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg) and log source.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>(inherit: false);
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Folder locations: the host sets ConfigPath to &lt;game dir&gt;/BepInEx/config.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }
}
