/*
 * Gives the ward idols their tier look. TintModel recolours the engraving glow on a cloned model.
 * CreateIcon copies a sprite out of its texture into a new texture and recolours the engraving
 * pixels. WardIcons can load a replacement icon from a plugin icons folder instead. WardTier
 * derives every name a tier needs from its native tier number and material. Both rendering paths
 * stop early or return null when there is no graphics device, so callers must keep the original
 * model and icon.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeOfDestiny.Items
{
    internal static class WardAppearance
    {
        /// <summary>
        /// False on a headless Null device, where materials and textures cannot be rendered.
        /// </summary>
        internal static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        internal static readonly Color GoldGlow = new Color(1f, 0.6f, 0.15f);
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

        /// <summary>
        /// Edits only materials whose emission map is the texture named upgradestatuette_e. Each
        /// match is replaced by a new copy whose emission is the target colour scaled by the old
        /// colour's strongest channel, keeping the glow's brightness and alpha. For example, an
        /// emission of (0.8, 0.4, 0.1) has strength 0.8 and with GoldGlow becomes (0.8, 0.48,
        /// 0.12). The renderer's array is written back only when something changed.
        /// </summary>
        internal static void TintModel(GameObject prefab, Color? accent)
        {
            // Tint only texture-owned engravings: their shared emission baseline cannot leak.
            var target = accent ?? GoldGlow;
            foreach (var meshRenderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var materials = meshRenderer.sharedMaterials;
                var changed = false;
                for (var index = 0; index < materials.Length; index++)
                {
                    var source = materials[index];
                    if (!source || !source.HasColor(EmissionColor) || !source.HasTexture(EmissionMap)
                        || source.GetTexture(EmissionMap)?.name != "upgradestatuette_e") continue;
                    var original = source.GetColor(EmissionColor);
                    var strength = original.maxColorComponent;
                    var material = new Material(source) { name = source.name + " Ward" };
                    material.SetColor(EmissionColor, new Color(
                        target.r * strength, target.g * strength, target.b * strength, original.a));
                    materials[index] = material;
                    changed = true;
                }
                if (changed) meshRenderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Returns null for a missing source or one packed rotated in its atlas, since the copy
        /// reads the sprite's texture rectangle as upright. The rectangle is blitted into a
        /// temporary render target, read back into a new texture, recoloured and wrapped as a new
        /// sprite. On any exception the new texture is destroyed, a warning is logged and null is
        /// returned.
        /// </summary>
        internal static Sprite CreateIcon(Sprite source, string prefab, WardIconFinish finish, ManualLogSource logger)
        {
            if (!source || source.packingRotation != SpritePackingRotation.None) return null;
            Texture2D snapshot = null;
            RenderTexture renderTarget = null;
            var previous = RenderTexture.active;
            var sRgbWrite = GL.sRGBWrite;
            try
            {
                var region = source.textureRect;
                var width = (int)region.width;
                var height = (int)region.height;
                var texture = source.texture;
                var textureSize = new Vector2(texture.width, texture.height);
                renderTarget = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // sRGB writing is on only in a Linear colour space. The finally block restores it
                // together with the active render target.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                // Scale and offset give the sprite rectangle in UV units, so only that part of a
                // shared atlas fills the target.
                Graphics.Blit(texture, renderTarget, region.size / textureSize, region.position / textureSize);
                RenderTexture.active = renderTarget;
                snapshot = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = prefab };
                snapshot.wrapMode = TextureWrapMode.Clamp;
                snapshot.filterMode = source.texture.filterMode;
                snapshot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                var pixels = snapshot.GetPixels32();
                // Gold recolours each pixel on its own. The other finishes draw outlines, which
                // need the whole image.
                if (finish == WardIconFinish.Gold)
                    for (var index = 0; index < pixels.Length; index++)
                        pixels[index] = TintIconPixel(pixels[index]);
                else OutlineEngravings(pixels, width, finish);
                snapshot.SetPixels32(pixels);
                snapshot.Apply(false, true); // GPU-only: the CPU copy is released.
                // The source pivot is in pixels of the full sprite rectangle. Removing the packing
                // offset and dividing by the cropped size normalises it: pivot (32, 32), offset
                // (4, 4) and a 56×56 region give (0.5, 0.5).
                var pivot = (source.pivot - source.textureRectOffset) / region.size;
                var sprite = Sprite.Create(snapshot, new Rect(0f, 0f, width, height), pivot, source.pixelsPerUnit);
                sprite.name = prefab;
                return sprite;
            }
            catch (Exception error)
            {
                if (snapshot) UnityEngine.Object.Destroy(snapshot);
                logger.LogWarning("Could not tint " + prefab + ". Nie udało się zmienić koloru ikony. " + error.Message);
                return null;
            }
            finally
            {
                GL.sRGBWrite = sRgbWrite;
                RenderTexture.active = previous;
                if (renderTarget) RenderTexture.ReleaseTemporary(renderTarget);
            }
        }

        /// <summary>
        /// Scores from 0 to 1 how strongly a pixel reads as engraving. Only visible pixels whose
        /// green and blue both exceed red pass. Hue must lie in 0.40–0.63, with full weight in
        /// 0.47–0.56, and value must reach 0.26, with full weight from 0.44. The saturation window
        /// slides with value: dark pixels need 0.39–0.62, while pixels at value 0.65 or above need
        /// only 0.115–0.25. For example, hue 0.5, saturation 0.3 and value 0.7 score 1.
        /// </summary>
        private static float EngravingWeight(Color32 pixel, out float saturation, out float value)
        {
            saturation = value = 0f;
            if (pixel.a == 0 || pixel.b <= pixel.r || pixel.g <= pixel.r) return 0f;
            Color.RGBToHSV(pixel, out var hue, out saturation, out value);
            var shadowBand = Mathf.InverseLerp(0.4f, 0.65f, value);
            var minimumSaturation = Mathf.Lerp(0.39f, 0.115f, shadowBand);
            var maximumSaturation = Mathf.Lerp(0.62f, 0.25f, shadowBand);
            return Mathf.InverseLerp(0.40f, 0.47f, hue)
                * (1f - Mathf.InverseLerp(0.56f, 0.63f, hue))
                * Mathf.InverseLerp(minimumSaturation, maximumSaturation, saturation)
                * Mathf.InverseLerp(0.26f, 0.44f, value);
        }

        /// <summary>
        /// Moves a pixel toward hue 0.106 at its own brightness, with saturation at least 0.5, by
        /// its engraving weight. Alpha is kept, and pixels scoring 0 come back unchanged.
        /// </summary>
        private static Color32 TintIconPixel(Color32 pixel)
        {
            var weight = EngravingWeight(pixel, out var saturation, out var value);
            if (weight <= 0f) return pixel;
            var color = Color.HSVToRGB(0.106f, Mathf.Max(0.5f, saturation), value); // Warm gold, never neon.
            color.a = pixel.a / 255f;
            return Color.Lerp(pixel, color, weight);
        }

        /// <summary>
        /// Stretches the engraving weight so scores of 0.12 or less become 0 and 0.56 or more
        /// become 1. In the lower rows it also accepts pale, low-spread pixels: the smallest
        /// channel must pass 153, counting fully from 219, and the channel spread must stay under
        /// 82, counting fully under 46. For example, (200, 180, 220) has minimum 180 and spread 40,
        /// which scores about 0.41.
        /// </summary>
        private static float OutlinedEngravingWeight(Color32 pixel, bool lowerEngravings)
        {
            var weight = Mathf.InverseLerp(0.12f, 0.56f, EngravingWeight(pixel, out _, out _));
            if (!lowerEngravings || pixel.a == 0) return weight;
            var minimum = Math.Min(pixel.r, Math.Min(pixel.g, pixel.b));
            var maximum = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
            var paleWeight = Mathf.InverseLerp(153f, 219f, minimum)
                * (1f - Mathf.InverseLerp(46f, 82f, maximum - minimum));
            return Mathf.Max(weight, paleWeight);
        }

        private static void OutlineEngravings(Color32[] pixels, int width, WardIconFinish finish)
        {
            Color outline = finish == WardIconFinish.Bronze
                ? (Color)new Color32(255, 232, 153, 255) // Light gold.
                : new Color32(255, 246, 202, 255);
            Color condensedInk = finish == WardIconFinish.Bronze
                ? (Color)new Color32(67, 40, 25, 255) // Warm dark bronze.
                : new Color32(72, 24, 21, 255);
            // All weights come from a first pass over the untouched pixels, so recolouring in the
            // second pass never shifts a neighbour's weight.
            var weights = new float[pixels.Length];
            // GetPixels32 lists rows from the bottom, so the first 45% of rows are the lower part
            // of the icon. A 64-row icon gives 64 * 45 / 100 = 28 rows.
            var lowerRows = pixels.Length / width * 45 / 100;
            for (var index = 0; index < pixels.Length; index++)
                weights[index] = OutlinedEngravingWeight(pixels[index], index / width < lowerRows);

            for (var index = 0; index < pixels.Length; index++)
            {
                var pixel = pixels[index];
                if (pixel.a == 0) continue;
                var column = index % width;
                // The four neighbours: left and right in the same row, and the pixels in the rows
                // below and above. Neighbours past an edge count as 0.
                var left = column > 0 ? weights[index - 1] : 0f;
                var right = column + 1 < width ? weights[index + 1] : 0f;
                var below = index >= width ? weights[index - width] : 0f;
                var above = index + width < pixels.Length ? weights[index + width] : 0f;
                var surrounding = Mathf.Max(Mathf.Max(left, right), Mathf.Max(below, above));
                var core = weights[index];
                // A pixel beside stronger engraving than its own gets dark ink, which fades for
                // alpha below 210 and vanishes at 85. For example, a core of 0 next to a
                // full-weight neighbour at alpha 255 moves 82% toward the ink. The core is then
                // blended to the finish colour by its own weight, dimmed to no less than 82% in
                // dark pixels, and the original alpha is kept.
                var line = Mathf.Max(0f, surrounding - core) * Mathf.InverseLerp(85f, 210f, pixel.a);
                if (line <= 0f && core <= 0f) continue;
                var inked = Color.Lerp(pixel, condensedInk, line * 0.82f);
                Color.RGBToHSV(pixel, out _, out _, out var brightness);
                var finishColor = outline * Mathf.Lerp(0.82f, 1f, brightness); // Highlights stay gold, never neon.
                Color32 colored = Color.Lerp(inked, finishColor, core);
                colored.a = pixel.a;
                pixels[index] = colored;
            }
        }
    }

    internal sealed class WardIcons
    {
        private readonly string _iconDirectory;
        private readonly ManualLogSource _logger;

        internal WardIcons(string pluginDirectory, ManualLogSource logger)
        {
            _iconDirectory = System.IO.Path.Combine(pluginDirectory, "icons");
            _logger = logger;
        }

        /// <summary>
        /// Returns null on a Null device or when prefab.png is absent, so the caller can fall back
        /// to a generated icon.
        /// </summary>
        internal Sprite Load(string prefab)
        {
            // Headless/Null has no texture creator.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;

            var source = System.IO.Path.Combine(_iconDirectory, prefab + ".png");
            return System.IO.File.Exists(source) ? TryLoad(source, prefab) : null;
        }

        /// <summary>
        /// The 2×2 texture is a placeholder that LoadImage resizes. The file must hold at least
        /// eight bytes, start with the PNG signature and decode, or the texture is destroyed, a
        /// warning is logged and null is returned. The true argument leaves the loaded pixels
        /// GPU-only.
        /// </summary>
        private Sprite TryLoad(string source, string prefab)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                var bytes = System.IO.File.ReadAllBytes(source);
                if (bytes.Length < 8 || bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71
                    || !ImageConversion.LoadImage(texture, bytes, true))
                    throw new System.IO.InvalidDataException("Invalid PNG / nieprawidłowy plik PNG.");
                texture.name = prefab;
                texture.wrapMode = TextureWrapMode.Clamp;
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = prefab;
                return sprite;
            }
            catch (Exception error)
            {
                UnityEngine.Object.Destroy(texture);
                _logger.LogWarning("Could not load ward icon / nie udało się wczytać ikony: " + source + ". " + error.Message);
                return null;
            }
        }
    }

    internal sealed class WardTier
    {
        /// <summary>
        /// Derives all names from the native tier and material. For example, tier 4 with Black
        /// Metal gives Upgrader4Weapon, Upgrader4Armor, FOD_WardIdolBlackMetal, fod_ward_4 and
        /// Black Metal Ward Idol. A null accent makes TintModel use the gold glow.
        /// </summary>
        internal WardTier(int nativeTier, string material, string polishName, Color? accent = null,
            WardIconFinish iconFinish = WardIconFinish.Gold)
        {
            BattleIdol = $"Upgrader{nativeTier}Weapon";
            ProtectionIdol = $"Upgrader{nativeTier}Armor";
            Prefab = "FOD_WardIdol" + material.Replace(" ", "");
            NameKey = $"fod_ward_{nativeTier}";
            EnglishName = material + " Ward Idol";
            PolishName = polishName;
            Accent = accent;
            IconFinish = iconFinish;
        }

        internal string BattleIdol { get; }
        internal string ProtectionIdol { get; }
        internal string Prefab { get; }
        internal string NameKey { get; }
        internal string EnglishName { get; }
        internal string PolishName { get; }
        internal Color? Accent { get; }
        internal WardIconFinish IconFinish { get; }
        internal string LocalizedName() => DamagedItem.Localize(EnglishName, PolishName);
    }
}
