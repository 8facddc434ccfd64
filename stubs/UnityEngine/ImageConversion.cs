// Stand-in for Unity's ImageConversion: LoadImage decodes PNG bytes into a texture's pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Decodes only PNG data here, while Unity's LoadImage also reads JPG data.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            int width;
            int height;
            Color32[] decoded;
            try
            {
                if (!DecodePng(data, out width, out height, out decoded))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            tex.Replace(width, height, decoded);
            tex.Apply(false, markNonReadable);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        private static bool DecodePng(byte[] data, out int width, out int height, out Color32[] result)
        {
            width = 0;
            height = 0;
            result = null;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            int bitDepth = 0;
            int colorType = 0;
            int interlace = 0;
            byte[] palette = null;
            byte[] paletteAlpha = null;
            MemoryStream compressed = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (length < 0 || start + length > data.Length)
                {
                    return false;
                }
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
                    paletteAlpha = new byte[length];
                    Array.Copy(data, start, paletteAlpha, 0, length);
                }
                else if (type == "IDAT")
                {
                    compressed.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = start + length + 4;
            }
            // Only 8-bit, non-interlaced images pass this check. A valid PNG with another bit
            // depth or with Adam7 interlacing makes LoadImage return false here, where Unity's
            // decoder accepts it.
            if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0)
            {
                return false;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (colorType == 3 && palette == null)
            {
                return false;
            }
            int stride = width * channels;
            byte[] raw = new byte[(stride + 1) * height];
            compressed.Position = 0;
            using (ZLibStream inflater = new ZLibStream(compressed, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflater.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }
            }
            byte[] previous = new byte[stride];
            byte[] current = new byte[stride];
            result = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                int filter = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, current, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? current[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    int value = current[i];
                    switch (filter)
                    {
                        case 1: value += left; break;
                        case 2: value += up; break;
                        case 3: value += (left + up) / 2; break;
                        case 4: value += Paeth(left, up, upLeft); break;
                        case 0: break;
                        default: return false;
                    }
                    current[i] = (byte)value;
                }
                int destRow = (height - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    int o = x * channels;
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: c = new Color32(current[o], current[o], current[o], 255); break;
                        case 2: c = new Color32(current[o], current[o + 1], current[o + 2], 255); break;
                        case 3:
                            int index = current[o];
                            byte alpha = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255;
                            c = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
                            break;
                        case 4: c = new Color32(current[o], current[o], current[o], current[o + 1]); break;
                        default: c = new Color32(current[o], current[o + 1], current[o + 2], current[o + 3]); break;
                    }
                    result[destRow + x] = c;
                }
                byte[] swap = previous;
                previous = current;
                current = swap;
            }
            return true;
        }

        private static int ReadInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }
    }
}
