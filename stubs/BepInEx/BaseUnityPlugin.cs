// Stand-in for the BepInEx loader: the plug-in base class and the attributes the plug-ins carry.
using System;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Empty in this stub, unlike BepInEx, whose base class gives each plug-in its Info, Logger and
    /// Config.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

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
        /// <summary>
        /// Only hard dependencies exist in this stub; BepInEx also has SoftDependency, which orders
        /// plug-ins without making them required.
        /// </summary>
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}
