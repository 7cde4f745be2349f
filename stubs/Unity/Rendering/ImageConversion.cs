// Stand-in for UnityEngine's ImageConversion (the engine is not available here): PNG encode and decode are real
// (8-bit grey, grey+alpha, RGB, RGBA and palette images; all five row filters on decode; zlib through
// System.IO.Compression.ZLibStream). Texture rows are bottom-up, PNG rows top-down.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// EncodeToPNG writes each row unfiltered in top-down order, deflates all rows into one IDAT
    /// chunk and frames every chunk with its length and a CRC-32 over type and body. LoadImage
    /// calls TryDecodePng, which collects IHDR, PLTE, tRNS and the joined IDAT data, then inflates
    /// exactly height × (stride + 1) bytes, undoes each row's filter against the previous row and
    /// maps channels to colours. Only after all of that succeeds does it replace the texture's
    /// pixels, so a failed decode leaves the texture as it was.
    /// </summary>
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            bool alpha = tex.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            Color[] px = tex.RawPixels;
            var raw = new byte[h * (1 + w * channels)];
            int o = 0;
            for (int row = 0; row < h; row++)
            {
                raw[o++] = 0; // filter: none
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }

            using var ms = new MemoryStream();
            ms.Write(Signature, 0, Signature.Length);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(ms, "IHDR", ihdr);
            using (var z = new MemoryStream())
            {
                using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                WriteChunk(ms, "IDAT", z.ToArray());
            }
            WriteChunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored here, while Unity makes the texture non-readable after
        /// loading when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            // Only PNG data is decoded here, while Unity's LoadImage also reads JPG; any other
            // data returns false.
            if (!TryDecodePng(data, out int w, out int h, out Color[] pixels)) return false;
            tex.ReplacePixels(w, h, pixels, TextureFormat.RGBA32);
            return true;
        }

        static bool TryDecodePng(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;

            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            using var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string type = Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadBE(data, body);
                        height = (int)ReadBE(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Buffer.BlockCopy(data, body, palette, 0, len);
                        break;
                    case "tRNS":
                        paletteAlpha = new byte[len];
                        Buffer.BlockCopy(data, body, paletteAlpha, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(data, body, len);
                        break;
                }
                p = body + len + 4; // skip CRC
                if (type == "IEND") break;
            }
            // Only 8-bit, non-interlaced images are accepted here, so other bit depths or
            // interlaced files return false, while Unity's loader also reads them.
            if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0) return false;

            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return false; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }

            int stride = width * channels;
            var raw = new byte[height * (stride + 1)];
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0;
                while (read < raw.Length)
                {
                    int n = zs.Read(raw, read, raw.Length - read);
                    if (n <= 0) return false;
                    read += n;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }

            var cur = new byte[stride];
            var prev = new byte[stride];
            pixels = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                int off = row * (stride + 1);
                byte filter = raw[off];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[off + 1 + i];
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: x += Paeth(a, b, c); break;
                        default: return false;
                    }
                    cur[i] = (byte)x;
                }
                int y = height - 1 - row;
                for (int xx = 0; xx < width; xx++)
                {
                    int s = xx * channels;
                    Color32 col;
                    switch (colorType)
                    {
                        case 0: col = new Color32(cur[s], cur[s], cur[s], 255); break;
                        case 2: col = new Color32(cur[s], cur[s + 1], cur[s + 2], 255); break;
                        case 3:
                        {
                            int idx = cur[s];
                            if (idx * 3 + 2 >= palette.Length) return false;
                            byte alpha = paletteAlpha != null && idx < paletteAlpha.Length ? paletteAlpha[idx] : (byte)255;
                            col = new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], alpha);
                            break;
                        }
                        case 4: col = new Color32(cur[s], cur[s], cur[s], cur[s + 1]); break;
                        default: col = new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]); break;
                    }
                    pixels[y * width + xx] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        static uint ReadBE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        static void WriteBE(byte[] d, int o, uint v)
        {
            d[o] = (byte)(v >> 24);
            d[o + 1] = (byte)(v >> 16);
            d[o + 2] = (byte)(v >> 8);
            d[o + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint[] s_CrcTable;

        static uint Crc32(byte[] buf, int off, int len, uint crc)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            for (int i = 0; i < len; i++) crc = s_CrcTable[(crc ^ buf[off + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
