/*
 * Reads a PNG resource embedded in this assembly under the "LeashMe." prefix into a texture and
 * wraps it in a sprite pivoted at its centre, returning null if the resource is missing (with a
 * warning) or the image does not load.
 */
using System.IO;
using UnityEngine;

namespace LeashMe;

internal static class EmbeddedSprite
{
    public static Sprite Load(string fileName)
    {
        using var stream = typeof(EmbeddedSprite).Assembly.GetManifestResourceStream("LeashMe." + fileName);
        if (stream == null)
        {
            Jotunn.Logger.LogWarning("Embedded icon " + fileName + " not found.");
            return null;
        }

        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        var texture = Jotunn.Utils.AssetUtils.LoadImage(data);
        return texture
            ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f))
            : null;
    }
}
