/*
 * Renders a game object to a 256-pixel square through Jotunn's RenderManager, crops the result to
 * a square around its visible pixels, thickens and brightens it, and saves it as a PNG in the
 * directory named by LEASHME_ICON_EXPORT. Export drives the steps; VisibleSquare picks the crop
 * rectangle and Emphasize rewrites the cropped pixels. Any exception is logged as a warning, and
 * once rendering has started, the crop copy and the rendered sprite and its texture are destroyed
 * on the way out.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace LeashMe;

/// <summary>
/// Renders an item model to images, for the icon assets. Writes only when
/// LEASHME_ICON_EXPORT points at a directory.
/// </summary>
internal static class ModelIcon
{
    private const int RenderSize = 256;

    /// <summary>
    /// Calls to Export are dropped from builds that lack the DEBUG symbol, so those builds never
    /// export.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Export(GameObject visual, Quaternion rotation, string fileName,
                              int thicken = 0, float brightness = 1f)
    {
        string directory = Environment.GetEnvironmentVariable("LEASHME_ICON_EXPORT");
        // An unset or blank variable, or a missing visual, returns before anything is rendered.
        if (string.IsNullOrWhiteSpace(directory) || !visual) return;

        Texture2D copy = null;
        Sprite sprite = null;
        try
        {
            sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(visual)
            {
                Width = RenderSize,
                Height = RenderSize,
                Rotation = rotation,
                UseCache = false,
                ParticleSimulationTime = -1f
            });

            // Only a render of exactly RenderSize on each side is used; returning here still runs
            // the finally block, which destroys the sprite.
            if (!sprite || sprite.texture.width != RenderSize || sprite.texture.height != RenderSize)
            {
                Logger.LogWarning($"Could not render icon {fileName}.");
                return;
            }

            Rect square = VisibleSquare(sprite.texture);
            copy = new Texture2D((int)square.width, (int)square.height, TextureFormat.RGBA32, false);
            copy.SetPixels(sprite.texture.GetPixels((int)square.x, (int)square.y,
                (int)square.width, (int)square.height));
            copy.SetPixels32(Emphasize(copy.GetPixels32(), copy.width, copy.height, thicken, brightness));
            copy.Apply();

            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName + ".png");
            File.WriteAllBytes(path, copy.EncodeToPNG());
            Logger.LogInfo($"Exported icon: {path}");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not export icon {fileName}: {ex}");
        }
        finally
        {
            if (copy) UnityEngine.Object.Destroy(copy);
            // The render is not cached, so its sprite and texture are owned here too.
            if (sprite) { UnityEngine.Object.Destroy(sprite.texture); UnityEngine.Object.Destroy(sprite); }
        }
    }

    /// <summary>
    /// Thickens the outline: every transparent pixel within `radius` of opaque ones takes
    /// their average colour. Afterwards all colours are scaled by `brightness`.
    /// </summary>
    private static Color32[] Emphasize(Color32[] source, int width, int height, int radius, float brightness)
    {
        var result = (Color32[])source.Clone();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Only pixels below half alpha are filled; a radius of zero or less skips filling,
                // but the brightness pass still runs.
                if (radius <= 0 || source[y * width + x].a >= 128) continue;

                int n = 0;
                int r = 0;
                int g = 0;
                int b = 0;

                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // Circular neighbourhood: radius 2 keeps the 13 offsets with dx*dx+dy*dy
                        // at most 4.
                        if (dx * dx + dy * dy > radius * radius) continue;
                        int sx = x + dx;
                        int sy = y + dy;
                        if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;

                        // Neighbours are read from source, not result, so pixels filled in this
                        // pass don't feed further fills.
                        Color32 p = source[sy * width + sx];
                        if (p.a < 128) continue;

                        r += p.r;
                        g += p.g;
                        b += p.b;
                        n++;
                    }
                }

                // A pixel with no opaque neighbour keeps its original value.
                if (n > 0) result[y * width + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
            }
        }

        // Example: red 200 with brightness 1.5 gives 300, capped at 255; alpha is left as is.
        for (int i = 0; i < result.Length; i++)
        {
            Color32 p = result[i];
            result[i] = new Color32(
                (byte)Mathf.Min(255f, p.r * brightness),
                (byte)Mathf.Min(255f, p.g * brightness),
                (byte)Mathf.Min(255f, p.b * brightness),
                p.a);
        }

        return result;
    }

    /// <summary>
    /// The visible part of the render, cropped to a square with 4% to spare and clamped to
    /// the texture. An empty render keeps the whole texture.
    /// </summary>
    private static Rect VisibleSquare(Texture2D texture)
    {
        int width = texture.width;
        int height = texture.height;
        Color32[] pixels = texture.GetPixels32();

        // Start values that any visible pixel overwrites; if none is found, maxX stays below minX.
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (pixels[y * width + x].a != 0)
                {
                    minX = Mathf.Min(minX, x); minY = Mathf.Min(minY, y);
                    maxX = Mathf.Max(maxX, x); maxY = Mathf.Max(maxY, y);
                }

        if (maxX < minX) return new Rect(0, 0, width, height);

        // Worked example: a 100 by 60 visible box gives side 100, margin 4 and edge 108, capped at
        // the texture's smaller edge.
        int side = Mathf.Max(maxX - minX + 1, maxY - minY + 1);
        int margin = Mathf.CeilToInt(side * 0.04f);
        int edge = Mathf.Min(side + 2 * margin, Mathf.Min(width, height));

        // Centres the square on the box, then clamps it inside the texture: a box from x 10 to 109
        // with edge 108 starts at (10+109+1-108)/2 = 6.
        int x0 = Mathf.Clamp((minX + maxX + 1 - edge) / 2, 0, width - edge);
        int y0 = Mathf.Clamp((minY + maxY + 1 - edge) / 2, 0, height - edge);
        return new Rect(x0, y0, edge, edge);
    }
}
