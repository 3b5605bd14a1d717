// Stand-in for UnityEngine.ImageConversion (Unity image module): decodes PNG into pixels (JPEG: size only), encodes PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored here, while Unity makes the texture non-readable when it is
        /// true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 8)
            {
                return false;
            }
            try
            {
                if (PngCodec.IsPng(data))
                {
                    PngCodec.Decode(data, tex);
                }
                else if (data[0] == 0xFF && data[1] == 0xD8)
                {
                    if (!TryReadJpegSize(data, out int w, out int h))
                    {
                        return false;
                    }
                    // For JPEG only the size is read here; no pixels are decoded, whereas Unity
                    // decodes JPEG pixels into the texture.
                    tex.Resize(w, h);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // Keeping the loaded bytes lets EncodeToPNG return the file itself for a PNG source.
            tex.LoadedBytes = data;
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null)
            {
                return null;
            }
            // A texture loaded from PNG gives back a copy of that file here, even after its pixels
            // change, while Unity encodes the texture's current pixels.
            if (tex.LoadedBytes != null && PngCodec.IsPng(tex.LoadedBytes))
            {
                return (byte[])tex.LoadedBytes.Clone();
            }
            return PngCodec.Encode(tex);
        }

        private static bool TryReadJpegSize(byte[] d, out int width, out int height)
        {
            width = 0;
            height = 0;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF)
                {
                    i++;
                    continue;
                }
                byte marker = d[i + 1];
                int length = (d[i + 2] << 8) | d[i + 3];
                bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (isFrame)
                {
                    height = (d[i + 5] << 8) | d[i + 6];
                    width = (d[i + 7] << 8) | d[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    // Minimal PNG reader/writer: 8-bit (and 16-bit) gray, RGB, palette, gray+alpha and RGBA, non-interlaced.
    internal static class PngCodec
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] _crcTable;

        internal static bool IsPng(byte[] data)
        {
            if (data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal static void Decode(byte[] data, Texture2D tex)
        {
            int pos = 8, width = 0, height = 0, bitDepth = 8, colorType = 6, interlace = 0;
            byte[] palette = null, alphas = null;
            MemoryStream idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int length = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (type == "IHDR")
                {
                    width = ReadInt(data, start);
                    height = ReadInt(data, start + 4);
                    bitDepth = data[start + 8];
                    colorType = data[start + 9];
                    interlace = data[start + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    Array.Copy(data, start, palette, 0, length);
                }
                else if (type == "tRNS")
                {
                    alphas = new byte[length];
                    Array.Copy(data, start, alphas, 0, length);
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = start + length + 4;
            }
            if (width <= 0 || height <= 0)
            {
                throw new InvalidDataException("PNG without a size.");
            }
            tex.Resize(width, height);
            // Interlaced PNGs and bit depths other than 8 and 16 only set the size here, while
            // Unity also decodes their pixels.
            if (interlace != 0 || (bitDepth != 8 && bitDepth != 16))
            {
                return; // size only
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 4 };
            int bpp = channels * bitDepth / 8;
            int stride = width * bpp;
            byte[] raw;
            idat.Position = 0;
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                z.CopyTo(output);
                raw = output.ToArray();
            }
            byte[] prev = new byte[stride];
            byte[] line = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                byte filter = raw[rowStart];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= bpp ? line[x - bpp] : 0;
                    int b = prev[x];
                    int c = x >= bpp ? prev[x - bpp] : 0;
                    int v = raw[rowStart + 1 + x];
                    v += filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0
                    };
                    line[x] = (byte)v;
                }
                for (int x = 0; x < width; x++)
                {
                    int o = x * bpp;
                    int step = bitDepth / 8;
                    float S(int channel) => line[o + channel * step] / 255f;
                    Color color = colorType switch
                    {
                        0 => new Color(S(0), S(0), S(0), 1f),
                        2 => new Color(S(0), S(1), S(2), 1f),
                        3 => PaletteColor(palette, alphas, line[o]),
                        4 => new Color(S(0), S(0), S(0), S(1)),
                        _ => new Color(S(0), S(1), S(2), S(3))
                    };
                    // PNG rows run top to bottom; Unity textures start at the bottom row.
                    tex.SetPixel(x, height - 1 - y, color);
                }
                byte[] swap = prev;
                prev = line;
                line = swap;
            }
        }

        internal static byte[] Encode(Texture2D tex)
        {
            int width = tex.width, height = tex.height;
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, 8);
            byte[] header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            MemoryStream compressed = new MemoryStream();
            using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[width * 4 + 1];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = tex.GetPixel(x, y);
                        row[1 + x * 4] = c.r;
                        row[2 + x * 4] = c.g;
                        row[3 + x * 4] = c.b;
                        row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static Color PaletteColor(byte[] palette, byte[] alphas, int index)
        {
            if (palette == null || index * 3 + 2 >= palette.Length)
            {
                return default(Color);
            }
            float alpha = alphas != null && index < alphas.Length ? alphas[index] / 255f : 1f;
            return new Color(palette[index * 3] / 255f, palette[index * 3 + 1] / 255f, palette[index * 3 + 2] / 255f, alpha);
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        private static void WriteInt(byte[] d, int i, int v)
        {
            d[i] = (byte)(v >> 24);
            d[i + 1] = (byte)(v >> 16);
            d[i + 2] = (byte)(v >> 8);
            d[i + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] len = new byte[4];
            WriteInt(len, 0, body.Length);
            s.Write(len, 0, 4);
            byte[] typeAndBody = new byte[4 + body.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, typeAndBody, 0);
            Array.Copy(body, 0, typeAndBody, 4, body.Length);
            s.Write(typeAndBody, 0, typeAndBody.Length);
            byte[] crc = new byte[4];
            WriteInt(crc, 0, (int)Crc32(typeAndBody));
            s.Write(crc, 0, 4);
        }

        private static uint Crc32(byte[] bytes)
        {
            if (_crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                _crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
