/*
 * Colours the Reincarnation spell icon in the HUD by whether the ritual would kill its owner at
 * their current position. After each CursedBookSpellSlotIcon Update, State reads the icon's spell
 * slot and owner through reflected fields, checks for the sacrifice-ready buff and asks
 * ZoneTracker.DiesAt for the outcome. That result drives a PageIconGradient component on the
 * icon's game object. While a state is known, the icon's sprite is swapped for a greyscale copy
 * that is built once per source sprite and cached, so the gradient tints a neutral image. If Init
 * fails to find either field, the hook is never installed.
 */
using RoR2;
using RoR2.Items;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace WhereToDie
{
    internal static class PageIconHighlighter
    {
        static FieldInfo spellSlotField;
        static FieldInfo ownerField;

        internal static void Init()
        {
            spellSlotField = typeof(CursedBookSpellSlotIcon).GetField("spellSlot", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            ownerField = typeof(CursedBookBodyBehavior.SpellSlot).GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // State can't work without both fields, so the Update hook is left out entirely.
            if (spellSlotField == null || ownerField == null)
            {
                WhereToDiePlugin.Log.LogError("CursedBookSpellSlotIcon fields not found; the page icon highlight is disabled.");
                return;
            }

            On.RoR2.UI.CursedBookSpellSlotIcon.Update += CursedBookSpellSlotIcon_Update;
        }

        static void CursedBookSpellSlotIcon_Update(On.RoR2.UI.CursedBookSpellSlotIcon.orig_Update orig, CursedBookSpellSlotIcon self)
        {
            // orig runs first, so this code adjusts the icon after the game has updated it.
            orig(self);

            // null: leave the icon alone (option off, slot gone, page consumed).
            bool? dies = WhereToDiePlugin.PageIconHighlight.Value ? State(self) : null;

            var gradient = self.GetComponent<PageIconGradient>();
            if (gradient == null)
            {
                // No gradient is added until there is a state to show and an Image to tint. An
                // existing gradient is still updated, so a null state clears its tint.
                if (!dies.HasValue || !self.GetComponent<Image>())
                {
                    return;
                }

                gradient = self.gameObject.AddComponent<PageIconGradient>();
            }

            gradient.SetState(dies);

            // The sprite goes grey so that the gradient's colours show as they are.
            var image = self.GetComponent<Image>();
            if (dies.HasValue && image && image.sprite)
            {
                // This assignment repeats every frame while a state is known. GreyscaleSprite
                // returns the cached copy, and a copy that is passed back in returns itself.
                image.sprite = GreyscaleSprite(image.sprite);
            }
        }

        static Sprite GreyscaleSprite(Sprite source)
        {
            // A failed conversion is cached as null: the source is used as is.
            if (greyscaleSprites.TryGetValue(source, out var cached))
            {
                // A cached null marks an earlier failed conversion, so the conversion isn't
                // retried every frame.
                return cached ? cached : source;
            }

            // A linear scan over the cached values, reached when the icon already shows a copy
            // made earlier.
            if (greyscaleSprites.ContainsValue(source))
            {
                // Already a greyscale copy.
                return source;
            }

            Sprite converted = null;
            try
            {
                converted = MakeGreyscale(source);
            }
            catch (Exception e)
            {
                WhereToDiePlugin.Log.LogWarning($"Could not recolour {source.name}: {e.Message}");
            }

            greyscaleSprites[source] = converted;
            return converted ? converted : source;
        }

        /// <summary>A readable greyscale copy: same crop, copied through the GPU
        /// into an RGBA32 texture, each pixel's brightest channel scaled so that
        /// the brightest visible pixel is white, with alpha untouched.</summary>
        static Sprite MakeGreyscale(Sprite source)
        {
            var texture = source.texture;
            var rect = source.textureRect;
            // The sprite may be a region of a larger texture, and only its textureRect is copied.
            // For example, a 64x64 sprite at (128, 0) in a 512x512 texture yields a 64x64 result.
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);

            // Going through a RenderTexture also works for textures that
            // aren't readable.
            var rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(texture, rt);
            // ReadPixels reads from the active RenderTexture, so this one is made active here and
            // the previous one is restored right after.
            RenderTexture.active = rt;

            var readable = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = source.name + "_WhereToDie",
            };
            readable.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            var pixels = readable.GetPixels();

            // Starting the peak above zero keeps the division below finite, even for an all-black
            // or fully transparent sprite.
            float peak = 0.001f;
            foreach (var pixel in pixels)
            {
                // Only pixels above 10% alpha set the peak, so faint edges don't dim the result.
                // For example, if the peak is 0.5, a pixel of (0.4, 0.2, 0.1) becomes grey 0.8.
                if (pixel.a > 0.1f)
                {
                    peak = Mathf.Max(peak, pixel.maxColorComponent);
                }
            }

            for (int i = 0; i < pixels.Length; i++)
            {
                // Clamp01 caps at 1 any low-alpha pixel that is brighter than the peak.
                float value = Mathf.Clamp01(pixels[i].maxColorComponent / peak);
                pixels[i] = new Color(value, value, value, pixels[i].a);
            }

            readable.SetPixels(pixels);
            readable.Apply();
            UnityEngine.Object.DontDestroyOnLoad(readable);

            // The pivot is converted from pixels to the normalised form that Sprite.Create
            // expects. For example, a pivot of (32, 16) in a 64x64 rect becomes (0.5, 0.25).
            var pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
            var result = Sprite.Create(readable, new Rect(0f, 0f, width, height), pivot, source.pixelsPerUnit);
            result.name = readable.name;
            UnityEngine.Object.DontDestroyOnLoad(result);
            return result;
        }

        /// <summary>true: the ritual kills; false: it doesn't; null: the
        /// highlight doesn't apply to this icon (not the Reincarnation page,
        /// consumed, or not ready for the sacrifice).</summary>
        static bool? State(CursedBookSpellSlotIcon icon)
        {
            var slot = spellSlotField.GetValue(icon) as CursedBookBodyBehavior.SpellSlot;
            var death = DLC4Content.CursedBookSpells.Die;
            // Only the Die spell's unconsumed slot is highlighted; other slots return null and
            // keep their normal look.
            if (slot == null || !death || slot.spellIndex != death.spellIndex || slot.isConsumed)
            {
                return null;
            }

            var owner = ownerField.GetValue(slot) as CursedBookBodyBehavior;
            var body = owner ? owner.body : null;
            // The highlight shows only while the owner's body has the sacrifice-ready buff.
            if (!body || !body.HasBuff(DLC4Content.Buffs.CursedBookReadyForSacrifice))
            {
                return null;
            }

            // Unknown reads as deadly.
            return ZoneTracker.DiesAt(body.corePosition) ?? true;
        }

        /// <summary>
        /// Maps each source sprite to its greyscale copy, or to null after a failed conversion.
        /// Entries are only ever added.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> greyscaleSprites = new Dictionary<Sprite, Sprite>();
    }

    /// <summary>Tints the graphic on its own game object with a vertical
    /// gradient: green at the bottom, yellow or red at the top. The vertices
    /// keep their alpha.</summary>
    internal class PageIconGradient : BaseMeshEffect
    {
        internal bool? Dies { get; private set; }

        internal void SetState(bool? dies)
        {
            // An unchanged state skips the rebuild, while a change marks the vertices dirty so
            // that ModifyMesh runs again.
            if (dies == Dies)
            {
                return;
            }

            Dies = dies;
            if (graphic)
            {
                graphic.SetVerticesDirty();
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // A null state leaves the mesh as the graphic built it, which removes an earlier tint
            // once the vertices are rebuilt.
            if (!IsActive() || !Dies.HasValue || vh.currentVertCount == 0)
            {
                return;
            }

            var top = Dies.Value ? Red : Yellow;
            var vertices = new List<UIVertex>();
            vh.GetUIVertexStream(vertices);

            // The mesh's vertical extent sets the ends of the gradient. Height has a floor so that
            // a flat mesh doesn't divide by zero.
            float min = float.MaxValue, max = float.MinValue;
            foreach (var vertex in vertices)
            {
                min = Mathf.Min(min, vertex.position.y);
                max = Mathf.Max(max, vertex.position.y);
            }

            float height = Mathf.Max(max - min, 0.001f);
            for (int i = 0; i < vertices.Count; i++)
            {
                var vertex = vertices[i];
                // A vertex halfway up gets an even mix of green and the top colour. The bottom
                // edge is pure green and the top edge is pure red or yellow.
                var gradient = Color.Lerp(Green, top, (vertex.position.y - min) / height);
                // UIVertex colour is byte-based, so its alpha is scaled back to the 0 to 1 range.
                gradient.a = vertex.color.a / 255f;
                vertex.color = gradient;
                vertices[i] = vertex;
            }

            // GetUIVertexStream yields a triangle list, so the mesh is rebuilt from that list with
            // AddUIVertexTriangleStream.
            vh.Clear();
            vh.AddUIVertexTriangleStream(vertices);
        }

        internal static readonly Color Green = new Color(0.35f, 1.0f, 0.30f);
        internal static readonly Color Yellow = new Color(1.0f, 0.90f, 0.20f);
        internal static readonly Color Red = new Color(1.0f, 0.18f, 0.12f);
    }
}
