// Replacement of Jotunn: asset loading and the network compatibility attribute (kept as an attribute only).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>A texture decoded from PNG/JPG bytes, or null when they are no image.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            var texture = new Texture2D(2, 2);
            return texture.LoadImage(data) ? texture : null;
        }

        /// <summary>The asset bundle embedded in the assembly as a resource whose name ends with the bundle name.</summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (resource == null)
            {
                Logger.LogError($"Asset bundle {bundleName} not found in the resources of {resourceAssembly.GetName().Name}.");
                return null;
            }
            using Stream stream = resourceAssembly.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }
}
