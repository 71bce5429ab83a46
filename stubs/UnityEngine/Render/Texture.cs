// Stand-in for UnityEngine.Texture, Texture2D and Sprite (Unity engine API): a real pixel buffer, PNG encoding, and image headers read for their size; nothing is drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width
        {
            get { return m_Width; }
            set { throw new NotSupportedException("Texture size can't be set directly."); }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { throw new NotSupportedException("Texture size can't be set directly."); }
        }

        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;
        private static Texture2D s_Black;

        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            format = textureFormat;
            mipmapCount = mipChain ? mipCount(width, height) : 1;
            allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        /// <summary>
        /// Fixed at true in this stub, unlike Unity, where a texture made non-readable (for example
        /// by Apply with makeNoLongerReadable set) reports false and its pixels can't be read from
        /// script.
        /// </summary>
        public bool isReadable => true;

        public static Texture2D whiteTexture => s_White != null ? s_White : (s_White = solid("UnityWhite", Color.white));
        public static Texture2D blackTexture => s_Black != null ? s_Black : (s_Black = solid("UnityBlack", new Color(0f, 0f, 0f, 0f)));

        // Used by Instantiate.
        private Texture2D(Texture2D source)
        {
            format = source.format;
            mipmapCount = source.mipmapCount;
            wrapMode = source.wrapMode;
            anisoLevel = source.anisoLevel;
            m_Width = source.m_Width;
            m_Height = source.m_Height;
            m_Pixels = (Color[])source.m_Pixels.Clone();
        }

        private Color[] pixels => m_Pixels;

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return new Color(0f, 0f, 0f, 0f);
            // This stub always clamps out-of-range coordinates to the edge, whatever wrapMode
            // says; Unity clamps or repeats them according to wrapMode, so on a Repeat texture
            // GetPixel(-1, 0) gives the pixel at x 0 here, where Unity gives the last pixel of the
            // row.
            x = wrap(x, m_Width);
            y = wrap(y, m_Height);
            return pixels[y * m_Width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            pixels[y * m_Width + x] = color;
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            checkBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                Array.Copy(pixels, (y + j) * m_Width + x, result, j * blockWidth, blockWidth);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must match the texture size.");
            Array.Copy(colors, pixels, colors.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            checkBlock(x, y, blockWidth, blockHeight);
            if (colors.Length != blockWidth * blockHeight) throw new ArgumentException("Array size must match the block size.");
            for (int j = 0; j < blockHeight; j++)
            {
                Array.Copy(colors, j * blockWidth, pixels, (y + j) * m_Width + x, blockWidth);
            }
        }

        /// <summary>
        /// Empty in this stub: Unity uploads the changed pixels to the GPU and can rebuild mipmaps,
        /// but here the pixels only ever live in the array, so every Apply overload does nothing
        /// and makeNoLongerReadable leaves the texture readable.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public bool Reinitialize(int width, int height)
        {
            allocate(width, height);
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            mipmapCount = hasMipMap ? mipCount(width, height) : 1;
            allocate(width, height);
            return true;
        }

        public bool Resize(int width, int height)
        {
            return Reinitialize(width, height);
        }

        // Nothing is rendered, so there is nothing to read back.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }

        public bool LoadImage(byte[] data)
        {
            return LoadImage(data, false);
        }

        /// <summary>
        /// Takes the size of a PNG or JPEG image; its pixels are not decoded and stay blank.
        /// Unreadable data gives an 8x8 texture and false, as in Unity.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored here, so isReadable stays true; in Unity it drops the
            // script copy of the pixels after loading.
            int w, h;
            if (data == null || !ImageHeader.TryReadSize(data, out w, out h))
            {
                allocate(8, 8);
                return false;
            }
            format = ImageHeader.IsPng(data) ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            allocate(w, h);
            return true;
        }

        public byte[] EncodeToPNG()
        {
            return PngWriter.Encode(m_Width, m_Height, pixels);
        }

        private void allocate(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
        }

        private void checkBlock(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
            {
                throw new ArgumentException("Block is out of the texture's bounds.");
            }
        }

        private static int wrap(int v, int size)
        {
            return v < 0 ? 0 : (v >= size ? size - 1 : v);
        }

        private static int mipCount(int width, int height)
        {
            int n = 1;
            int s = Math.Max(width, height);
            while (s > 1)
            {
                s >>= 1;
                n++;
            }
            return n;
        }

        private static Texture2D solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = name;
            var px = t.pixels;
            for (int i = 0; i < px.Length; i++) px[i] = c;
            return t;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        // Used by Instantiate.
        private Sprite(Sprite source)
        {
            texture = source.texture;
            rect = source.rect;
            pivot = source.pivot;
            pixelsPerUnit = source.pixelsPerUnit;
            border = source.border;
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                var size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0u, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0u, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, Vector4.zero);
        }

        /// <summary>
        /// extrude is accepted but never stored or used in this stub; Unity uses it to pad the mesh
        /// it builds for the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            }
            var sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            // The pivot is given normalised and kept in pixels, relative to the rect.
            sprite.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.pixelsPerUnit = pixelsPerUnit;
            sprite.border = border;
            return sprite;
        }
    }

    // Reads the pixel size from PNG and JPEG headers.
    internal static class ImageHeader
    {
        public static bool IsPng(byte[] d)
        {
            return d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47 &&
                   d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A;
        }

        public static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (IsPng(d))
            {
                // The IHDR chunk comes first: length(4) "IHDR"(4) width(4) height(4).
                if (d.Length < 24 || d[12] != (byte)'I' || d[13] != (byte)'H' || d[14] != (byte)'D' || d[15] != (byte)'R') return false;
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }
                    byte marker = d[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        i += 2;
                        continue;
                    }
                    int segLength = (d[i + 2] << 8) | d[i + 3];
                    bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (isFrame)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    if (marker == 0xD9 || marker == 0xDA || segLength < 2) return false;
                    i += 2 + segLength;
                }
            }
            return false;
        }
    }

    // Writes an 8-bit RGBA PNG (rows stored top first, as PNG wants; Unity's rows go bottom first).
    internal static class PngWriter
    {
        private static readonly uint[] s_CrcTable = makeCrcTable();

        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            using (var output = new MemoryStream())
            {
                output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);

                var ihdr = new byte[13];
                writeBigEndian(ihdr, 0, (uint)width);
                writeBigEndian(ihdr, 4, (uint)height);
                ihdr[8] = 8;   // bit depth
                ihdr[9] = 6;   // colour type RGBA
                ihdr[10] = 0;  // deflate
                ihdr[11] = 0;  // adaptive filtering
                ihdr[12] = 0;  // no interlace
                writeChunk(output, "IHDR", ihdr);

                byte[] compressed;
                using (var raw = new MemoryStream())
                {
                    using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                    {
                        var row = new byte[1 + width * 4];
                        for (int y = height - 1; y >= 0; y--)
                        {
                            row[0] = 0;
                            for (int x = 0; x < width; x++)
                            {
                                Color c = pixels != null && pixels.Length == width * height ? pixels[y * width + x] : new Color(0f, 0f, 0f, 0f);
                                int o = 1 + x * 4;
                                row[o] = toByte(c.r);
                                row[o + 1] = toByte(c.g);
                                row[o + 2] = toByte(c.b);
                                row[o + 3] = toByte(c.a);
                            }
                            z.Write(row, 0, row.Length);
                        }
                    }
                    compressed = raw.ToArray();
                }
                writeChunk(output, "IDAT", compressed);
                writeChunk(output, "IEND", new byte[0]);
                return output.ToArray();
            }
        }

        private static byte toByte(float v)
        {
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }

        private static void writeChunk(Stream s, string type, byte[] data)
        {
            var header = new byte[8];
            writeBigEndian(header, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) header[4 + i] = (byte)type[i];
            s.Write(header, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            crc = updateCrc(crc, header, 4, 4);
            crc = updateCrc(crc, data, 0, data.Length);
            var tail = new byte[4];
            writeBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        private static void writeBigEndian(byte[] b, int offset, uint v)
        {
            b[offset] = (byte)(v >> 24);
            b[offset + 1] = (byte)(v >> 16);
            b[offset + 2] = (byte)(v >> 8);
            b[offset + 3] = (byte)v;
        }

        private static uint updateCrc(uint crc, byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                crc = s_CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint[] makeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
