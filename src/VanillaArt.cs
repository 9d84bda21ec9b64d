/*
 * Builds the scroll's art from existing game assets. TryCreateIcons reads the MooseHide sprite's
 * pixels through a render texture and wraps the Scroll and Cooldown recolors of those pixels in
 * new sprites. TintModel tints a prefab's materials toward parchment, and Effects turns
 * comma-separated prefab names into an EffectList.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ScrollOfEscape
{
    /// <summary>Builds icons, model tint and effect lists from vanilla assets.</summary>
    internal static class VanillaArt
    {
        internal const string SourceItem = "MooseHide";
        private static readonly Color Parchment = new Color(0.96f, 0.86f, 0.66f);

        internal static bool TryCreateIcons(out Sprite scroll, out Sprite cooldown)
        {
            // Both sprites stay null whenever the method returns false.
            scroll = cooldown = null;
            Sprite source = PrefabManager.Cache.GetPrefab<Sprite>(SourceItem);
            if (source == null || source.texture == null)
            {
                return false;
            }

            int width;
            int height;
            byte[] pixels = ReadPixels(source, out width, out height);
            // RGBA32 needs four bytes per pixel, for example 16,384 for a 64 by 64 sprite.
            if (pixels == null || pixels.Length != width * height * 4)
            {
                return false;
            }

            scroll = ToSprite(IconRecolor.Scroll(pixels, width, height), width, height, "ScrollOfEscape_icon");
            cooldown = ToSprite(IconRecolor.Cooldown(pixels), width, height, "ScrollOfEscape_cooldown_icon");
            return true;
        }

        private static byte[] ReadPixels(Sprite sprite, out int width, out int height)
        {
            Texture2D texture = sprite.texture;
            Rect r = sprite.textureRect;
            width = Mathf.RoundToInt(r.width);
            height = Mathf.RoundToInt(r.height);
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // Blitting into a render texture lets the pixels be read back even when the source
            // texture is not CPU-readable.
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The sprite may be one region of a larger atlas, so scale and offset select just
                // its rect. A 64 by 64 rect at x 128 in a 256 by 256 texture gives scale 0.25 and
                // x offset 0.5.
                var scale = new Vector2(r.width / texture.width, r.height / texture.height);
                var offset = new Vector2(r.x / texture.width, r.y / texture.height);
                Graphics.Blit(texture, temporary, scale, offset);
                RenderTexture.active = temporary;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                copy.Apply();
                byte[] data = copy.GetRawTextureData();
                Object.Destroy(copy);
                return data;
            }
            finally
            {
                // Runs even if reading throws, restoring the previous render target and returning
                // the temporary to Unity's pool.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        private static Sprite ToSprite(byte[] rgba, int width, int height, string name)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.LoadRawTextureData(rgba);
            texture.Apply();
            // LoadRawTextureData needs exactly width * height * 4 bytes, which holds because
            // IconRecolor returns arrays as long as its input.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        internal static void TintModel(GameObject prefab)
        {
            // Inactive children are included. Each material is copied before tinting, so the
            // shared original keeps its colour. The array is assigned back because sharedMaterials
            // returns a copy.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color"))
                    {
                        continue;
                    }

                    var tinted = new Material(materials[i]);
                    tinted.color = materials[i].color * Parchment;
                    materials[i] = tinted;
                }

                renderer.sharedMaterials = materials;
            }
        }

        internal static EffectList Effects(string names, bool attach, List<string> missing)
        {
            var loaded = new List<EffectList.EffectData>();
            // Null names yield an EffectList with an empty array.
            foreach (string raw in (names ?? string.Empty).Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                // The live ZNetScene is checked before Jotunn's cache. With attach set, a prefab
                // lacking a ZNetView is rejected. Rejected names go into missing, and a repeated
                // name is added once per appearance.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null)
                {
                    prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                }

                if (prefab == null || (attach && prefab.GetComponent<ZNetView>() == null))
                {
                    missing.Add(name);
                    continue;
                }

                loaded.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_attach = attach });
            }

            return new EffectList { m_effectPrefabs = loaded.ToArray() };
        }
    }
}
