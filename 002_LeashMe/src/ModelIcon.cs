/*
 * Exports a PNG icon of a game object in DEBUG builds, and only when the LEASHME_ICON_EXPORT
 * environment variable names a folder. Export asks Jotunn's RenderManager for a fresh square
 * render and crops it with VisibleSquare to a padded square around the non-transparent pixels.
 * Emphasize then grows the silhouette and scales its brightness before the result is written as
 * fileName.png. Every texture and the sprite made along the way are destroyed in finally, whether
 * the export worked or not. Failures become logged warnings and are never thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe
{
    /// <summary>
    /// Renders a 3D visual to a cropped, square icon PNG in the folder named by an environment
    /// variable (debug builds only).
    /// </summary>
    internal static class ModelIcon
    {
        /// <summary>
        /// Edge length of the render in pixels. A render of any other size is rejected, and the
        /// cropped square is never larger than this.
        /// </summary>
        private const int RenderSize = 256;

        /// <summary>
        /// Calls from code compiled without DEBUG are removed entirely, including evaluation of
        /// their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Export(GameObject visual, Quaternion rotation, string fileName, int thicken = 0,
            float brightness = 1f)
        {
            // Read on every call, so export can be turned on through the environment; an unset or
            // blank value returns before any rendering.
            var directory = Environment.GetEnvironmentVariable("LEASHME_ICON_EXPORT");
            if (string.IsNullOrWhiteSpace(directory) || !visual)
            {
                return;
            }

            Texture2D square = null;
            Sprite sprite = null;
            try
            {
                // UseCache false yields a render that belongs to this method and is destroyed in
                // finally.
                var request = new RenderManager.RenderRequest(visual)
                {
                    Width = RenderSize,
                    Height = RenderSize,
                    Rotation = rotation,
                    UseCache = false,
                    ParticleSimulationTime = -1
                };
                sprite = RenderManager.Instance.Render(request);
                // A missing sprite or an unexpected size aborts with a warning; finally still
                // releases the sprite.
                if (!sprite || sprite.texture.width != RenderSize || sprite.texture.height != RenderSize)
                {
                    Jotunn.Logger.LogWarning($"Could not render icon {fileName}.");
                    return;
                }

                // GetPixels reads from Texture2D's bottom-left origin, the same coordinates
                // VisibleSquare used, so the block matches the found bounds.
                var bounds = VisibleSquare(sprite.texture);
                square = new Texture2D((int)bounds.width, (int)bounds.height, TextureFormat.RGBA32, false);
                square.SetPixels(sprite.texture.GetPixels((int)bounds.x, (int)bounds.y, (int)bounds.width, (int)bounds.height));
                // thicken is the fill radius in pixels; at 0 only the brightness scaling applies.
                square.SetPixels32(Emphasize(square.GetPixels32(), square.width, square.height, thicken, brightness));
                square.Apply();

                // Creating an existing folder does nothing, so repeated exports write into it
                // directly.
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, fileName + ".png");
                File.WriteAllBytes(path, square.EncodeToPNG());
                Jotunn.Logger.LogInfo($"Exported icon: {path}");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Could not export icon {fileName}: {e}");
            }
            finally
            {
                if (square)
                {
                    UnityEngine.Object.Destroy(square);
                }

                // The render is not cached, so its sprite and texture are owned here too.
                if (sprite)
                {
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }
            }
        }

        /// <summary>
        /// Fills mostly transparent pixels within the radius of covered ones with the average of the
        /// covered neighbours, then scales every colour by the brightness factor.
        /// </summary>
        private static Color32[] Emphasize(Color32[] source, int width, int height, int radius, float brightness)
        {
            // Reads from source and writes into a clone, so pixels filled in this pass never count
            // as neighbours for later ones.
            var result = (Color32[])source.Clone();
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Only pixels below half alpha are candidates; covered pixels, and every pixel
                    // when radius is 0 or less, skip the search.
                    if (radius <= 0 || source[y * width + x].a >= 128)
                    {
                        continue;
                    }

                    int r = 0, g = 0, b = 0, count = 0;
                    for (var dy = -radius; dy <= radius; dy++)
                    {
                        for (var dx = -radius; dx <= radius; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            // Keeps the neighbourhood circular. With radius 2, offset (2,1) gives
                            // 5 > 4 and is skipped while (1,1) gives 2 and counts; offsets outside
                            // the image are skipped.
                            if (dx * dx + dy * dy > radius * radius || nx < 0 || ny < 0 || nx >= width ||
                                ny >= height)
                            {
                                continue;
                            }

                            var color = source[ny * width + nx];
                            if (color.a >= 128)
                            {
                                r += color.r;
                                g += color.g;
                                b += color.b;
                                count++;
                            }
                        }
                    }

                    // A pixel with no covered neighbour stays as it was. A filled pixel becomes
                    // opaque with the integer mean, so reds of 100 and 201 give 150.
                    if (count > 0)
                    {
                        result[y * width + x] = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), 255);
                    }
                }
            }

            // Scales RGB and keeps alpha; Mathf.Min caps at 255, so 200 at brightness 1.5 stores
            // 255 instead of overflowing the byte.
            for (var i = 0; i < result.Length; i++)
            {
                var color = result[i];
                result[i] = new Color32((byte)Mathf.Min(255f, color.r * brightness),
                    (byte)Mathf.Min(255f, color.g * brightness), (byte)Mathf.Min(255f, color.b * brightness), color.a);
            }

            return result;
        }

        /// <summary>Centred square around the render's alpha bounding box with 4% padding each side.</summary>
        private static Rect VisibleSquare(Texture2D texture)
        {
            // Any non-zero alpha counts as visible, a looser test than Emphasize's 128 threshold.
            int width = texture.width, height = texture.height;
            var pixels = texture.GetPixels32();
            int minX = width, minY = height, maxX = -1, maxY = -1;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (pixels[y * width + x].a == 0)
                    {
                        continue;
                    }

                    minX = Mathf.Min(minX, x);
                    minY = Mathf.Min(minY, y);
                    maxX = Mathf.Max(maxX, x);
                    maxY = Mathf.Max(maxY, y);
                }
            }

            // With no visible pixel the minimum stays above the maximum, and the whole texture is
            // used.
            if (maxX < minX)
            {
                return new Rect(0, 0, width, height);
            }

            // On a 256 render with visible x 50..149 and y 80..119, longer is 100, padding 4 and
            // size 108. Then x0 = (50+149+1-108)/2 = 46 and y0 = 46, centring the box. Capping
            // size at the shorter edge keeps the clamp range non-negative.
            var longer = Mathf.Max(maxX - minX + 1, maxY - minY + 1);
            var padding = Mathf.CeilToInt(longer * 0.04f);
            var size = Mathf.Min(longer + 2 * padding, Mathf.Min(width, height));
            var x0 = Mathf.Clamp((minX + maxX + 1 - size) / 2, 0, width - size);
            var y0 = Mathf.Clamp((minY + maxY + 1 - size) / 2, 0, height - size);
            return new Rect(x0, y0, size, size);
        }
    }
}
