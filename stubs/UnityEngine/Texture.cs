// Stand-in for Unity's textures, sprites and materials. Textures hold RGBA bytes in CPU memory,
// four per pixel, rows from the bottom; there is no GPU, so Apply has nothing to upload.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public enum RenderTextureReadWrite
    {
        sRGB
    }

    public class Texture : Object
    {
        internal byte[] Pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 4];
        }

        public int width { get; }
        public int height { get; }

        internal void CopyPixel(int x, int y, Texture target, int targetX, int targetY)
        {
            Array.Copy(Pixels, (y * width + x) * 4, target.Pixels, (targetY * target.width + targetX) * 4, 4);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : base(width, height)
        {
        }

        public void LoadRawTextureData(byte[] data)
        {
            Pixels = (byte[])data.Clone();
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])Pixels.Clone();
        }

        public void Apply()
        {
        }

        // Copies the given region of the active render texture to destX, destY.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    from.CopyPixel((int)source.x + x, (int)source.y + y, this, destX + x, destY + y);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always makes a new texture and ignores depth, format and colour space; Unity hands out
        /// pooled textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Object.Destroy(temp);
        }
    }

    public static class Graphics
    {
        // Fills the target with the source region that starts at offset and spans scale, in UV
        // units, taking the nearest source pixel.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = (int)((offset.x + scale.x * (x + 0.5f) / dest.width) * source.width);
                    int sy = (int)((offset.y + scale.y * (y + 0.5f) / dest.height) * source.height);
                    source.CopyPixel(Math.Clamp(sx, 0, source.width - 1), Math.Clamp(sy, 0, source.height - 1), dest, x, y);
                }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot is ignored here; a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material()
        {
        }

        /// <summary>
        /// Copies only the colours here; Unity's copy constructor also takes the shader and every
        /// other property.
        /// </summary>
        public Material(Material source)
        {
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color
        {
            get { return colors["_Color"]; }
            set { colors["_Color"] = value; }
        }

        /// <summary>
        /// True only for colours set on this material; Unity's answers for any property its shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name)
        {
            return colors.ContainsKey(name);
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // Copies in both directions, as Unity's does.
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }
}
