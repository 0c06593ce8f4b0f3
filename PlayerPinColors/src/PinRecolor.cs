using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PlayerPinColors
{
    /// <summary>
    /// Draws the game's player pin in a player's colours: the figure, drawn in the pin's own red,
    /// takes the primary colour, and the sword and shield, the other opaque unsaturated parts, take
    /// the secondary. Transparent and dark outline pixels stay as the game drew them.
    /// </summary>
    internal static class PinRecolor
    {
        /// <summary>
        /// The game's colour of the sword and shield; a kit pixel's brightness is measured against it.
        /// </summary>
        internal static readonly Color DefaultSecondary = new Color(0.667f, 0.667f, 0.667f, 1f);

        /// <summary>Past this many recoloured sprites the cache is started over.</summary>
        private const int MaxCached = 128;

        /// <summary>Pixels whose brightest channel is below this (of 255) are outline.</summary>
        private const int OutlineBrightness = 60;

        /// <summary>At or below this saturation a pixel is part of the sword and shield.</summary>
        private const float KitSaturation = 0.25f;

        /// <summary>At or above this saturation, with red the strongest channel, a pixel is figure.</summary>
        private const float FigureSaturation = 0.5f;

        private static readonly Dictionary<(Sprite Source, string Colors), Sprite> Cache =
            new Dictionary<(Sprite, string), Sprite>();

        private enum Part
        {
            Unchanged,
            Figure,
            Kit
        }

        internal static bool IsOverCapacity => Cache.Count > MaxCached;

        /// <summary>
        /// The figure's colour: the most common of its pixels. Throws when the sprite has none.
        /// </summary>
        internal static Color DefaultPrimary(Sprite source) => FigureBase(ReadPixels(source))
            ?? throw new InvalidOperationException("The pin sprite has no figure pixels.");

        /// <summary>
        /// The recoloured sprite, made once for each source and pair of colours. Null when both
        /// colours are the game's, so the pin keeps its own sprite.
        /// </summary>
        internal static Sprite GetCached(Sprite source, Color? primary, Color? secondary)
        {
            if (source == null || (!primary.HasValue && !secondary.HasValue))
            {
                return null;
            }

            string colors = ColorUtil.ToHex(primary) + "/" + ColorUtil.ToHex(secondary);
            if (Cache.TryGetValue((source, colors), out Sprite cached) && cached != null)
            {
                return cached;
            }

            Sprite sprite = CreateLive(source, out Texture2D texture);
            RenderLive(source, texture, primary, secondary);
            texture.name = sprite.name = source.name + " " + colors;
            Cache[(source, colors)] = sprite;
            return sprite;
        }

        /// <summary>Destroys every cached sprite and its texture.</summary>
        internal static void Clear()
        {
            foreach (Sprite sprite in Cache.Values)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }
            }

            Cache.Clear();
        }

        /// <summary>A writable copy of the source's pixels and a sprite over the whole copy.</summary>
        internal static Sprite CreateLive(Sprite source, out Texture2D texture)
        {
            Rect rect = source.rect;
            texture = new Texture2D(Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height), TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(ReadPixels(source));
            texture.Apply();
            Vector2 pivot = new Vector2(source.pivot.x / rect.width, source.pivot.y / rect.height);
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), pivot);
        }

        /// <summary>Draws the source into the live texture again, in the given colours.</summary>
        internal static void RenderLive(Sprite source, Texture2D live, Color? primary, Color? secondary)
        {
            Color32[] pixels = ReadPixels(source);
            Color? figure = primary.HasValue ? FigureBase(pixels) : null;
            for (int i = 0; i < pixels.Length; i++)
            {
                Part part = Classify(pixels[i]);
                if (part == Part.Figure && primary.HasValue && figure.HasValue)
                {
                    pixels[i] = Shade(pixels[i], figure.Value, primary.Value);
                }
                else if (part == Part.Kit && secondary.HasValue)
                {
                    pixels[i] = Shade(pixels[i], DefaultSecondary, secondary.Value);
                }
            }

            live.SetPixels32(pixels);
            live.Apply();
        }

        /// <summary>The sprite's own rectangle of its texture, bottom row first.</summary>
        private static Color32[] ReadPixels(Sprite source)
        {
            Texture2D texture = source.texture;
            Color32[] all = texture.GetPixels32();
            int x0 = Mathf.RoundToInt(source.rect.x);
            int y0 = Mathf.RoundToInt(source.rect.y);
            int width = Mathf.RoundToInt(source.rect.width);
            int height = Mathf.RoundToInt(source.rect.height);
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(all, (y0 + y) * texture.width + x0, pixels, y * width, width);
            }

            return pixels;
        }

        private static Color? FigureBase(Color32[] pixels)
        {
            IGrouping<int, Color32> common = pixels
                .Where(pixel => Classify(pixel) == Part.Figure)
                .GroupBy(pixel => (pixel.r << 16) | (pixel.g << 8) | pixel.b)
                .OrderByDescending(group => group.Count())
                .FirstOrDefault();
            if (common == null)
            {
                return null;
            }

            Color32 first = common.First();
            return new Color32(first.r, first.g, first.b, 255);
        }

        private static Part Classify(Color32 pixel)
        {
            int max = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
            int min = Math.Min(pixel.r, Math.Min(pixel.g, pixel.b));
            if (pixel.a == 0 || max < OutlineBrightness)
            {
                return Part.Unchanged;
            }

            float saturation = (max - min) / (float)max;
            if (saturation <= KitSaturation)
            {
                return Part.Kit;
            }

            return pixel.r == max && saturation >= FigureSaturation ? Part.Figure : Part.Unchanged;
        }

        /// <summary>
        /// The chosen colour at the pixel's brightness relative to its part's default colour; the
        /// alpha stays the pixel's.
        /// </summary>
        private static Color32 Shade(Color32 pixel, Color partDefault, Color chosen)
        {
            float defaultBrightness = Mathf.Max(partDefault.r, Mathf.Max(partDefault.g, partDefault.b));
            float brightness = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b)) / 255f;
            float scale = defaultBrightness > 0f ? brightness / defaultBrightness : 1f;
            Color32 shaded = new Color(chosen.r * scale, chosen.g * scale, chosen.b * scale, 1f);
            shaded.a = pixel.a;
            return shaded;
        }
    }
}
