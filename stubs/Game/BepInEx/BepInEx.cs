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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; } = DependencyFlags.HardDependency;
        public Version MinimumVersion { get; } = new Version(0, 0);

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}
