/*
 * Loads an image embedded in the assembly under the name LeashMe. plus fileName and wraps it in a
 * Sprite over the whole texture with a centred pivot.
 */
using System.IO;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace LeashMe;

/// <summary>Icons are embedded the same way textures are.</summary>
internal static class EmbeddedSprite
{
    public static Sprite Load(string fileName)
    {
        using Stream stream = typeof(EmbeddedSprite).Assembly
            .GetManifestResourceStream("LeashMe." + fileName);

        if (stream == null)
        {
            Logger.LogWarning($"Embedded icon {fileName} not found.");
            return null;
        }

        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);

        var texture = AssetUtils.LoadImage(data);
        // A texture that failed to load tests false, so the result is null rather than a sprite.
        return texture
            ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f))
            : null;
    }
}
