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
        public static Texture2D LoadImage(byte[] data)
        {
            var texture = new Texture2D(2, 2);
            return texture.LoadImage(data) ? texture : null;
        }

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
        /// <summary>
        /// Neither argument is kept, so no versions get compared; Jotunn uses this attribute to
        /// check mod versions between client and server on connecting.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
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
