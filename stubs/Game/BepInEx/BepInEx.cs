// Stand-in for the BepInEx loader's plug-in base and attributes: a plug-in gets its logger, metadata and an in-memory config.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string Name { get; }

        /// <summary>
        /// Only Name is kept here, while BepInEx also stores the GUID and parses Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public partial class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        /// <summary>
        /// This config lives in memory, where BepInEx opens a .cfg file named after the plug-in
        /// GUID.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            Info = new PluginInfo { Location = type.Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}
