/*
 * Stand-in for the loader, holding only what the plug-in calls.
 * The plug-in base class, its identity attribute and the loader's folders. Whoever starts the
 * loader sets the folders in Paths before the first plug-in is created, because the plug-in's
 * constructor already opens its configuration file there.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Marks a plug-in class with its unique id, display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        /// <summary>Unique id; it also names the configuration file.</summary>
        public string GUID { get; }

        /// <summary>Display name; it also names the log source.</summary>
        public string Name { get; }

        public string Version { get; }
    }

    /// <summary>
    /// What the loader knows about a loaded plug-in.
    /// </summary>
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        /// <summary>The plug-in's [BepInPlugin] attribute.</summary>
        public BepInPlugin Metadata { get; }

        /// <summary>Path of the assembly that holds the plug-in class.</summary>
        public string Location { get; }
    }

    /// <summary>
    /// The loader's folders. Null until whoever starts the loader sets them.
    /// </summary>
    public static class Paths
    {
        /// <summary>Root folder of the loader.</summary>
        public static string? BepInExRootPath { get; set; }

        /// <summary>Folder of the configuration files.</summary>
        public static string? ConfigPath { get; set; }

        /// <summary>Folder the plug-ins are loaded from.</summary>
        public static string? PluginPath { get; set; }
    }

    /// <summary>
    /// Base class of every plug-in. The constructor fills Info, Logger and Config from the
    /// [BepInPlugin] attribute, so they are ready when Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = (BepInPlugin?)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute.");
            }

            Info = new PluginInfo(metadata, type.Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            // Without a configuration folder the entries live in memory only.
            Config = new ConfigFile(Paths.ConfigPath == null ? null : Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        /// <summary>Identity and assembly path of this plug-in.</summary>
        public PluginInfo Info { get; }

        /// <summary>Log source named after this plug-in.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>This plug-in's configuration file, named after its id.</summary>
        public ConfigFile Config { get; }
    }
}
