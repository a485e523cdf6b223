/*
 * Decodes one face or slice and one mipmap of a bitmap's raw texel data into a 32-bit ARGB Bitmap.
 * The public method sizes the image from BitmapInfo and finds its start by skipping earlier faces
 * and the larger mipmaps with ImageSize. It then fills an int array either block by block in
 * DecodeDXT or texel by texel through Texel, using Swizzle when the data is stored in Morton
 * order. The static colour helpers pack channels into ARGB ints, and the finished array is copied
 * into the locked bitmap; no state is kept between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Menu_Menu_Menu
{
    public class BitmapDecoder
    {
        // Turns one image of a bitmap's raw data into a 32-bit ARGB Bitmap
        public Bitmap DecodeByteArrayAndReturnBitmap(byte[] data, BitmapInfo bi, int face, int mipmap)
        {
            int bits = TexelBits(bi.format);
            if (bits == 0) return null; // P8, Lightmap and Unknown are not decoded
            // Each mipmap halves both sides, down to 1: an 8x4 image at mipmap 3 gives 1x1, since
            // 4 >> 3 is 0.
            int width = Math.Max(bi.width >> mipmap, 1), height = Math.Max(bi.height >> mipmap, 1);

            // Skip the faces or slices before this one, then the larger mipmaps of this one
            int faces = bi.type == BitmapFormat.Cubemap ? 6 : bi.type == BitmapFormat._3D ? bi.depth : 1;
            int offset = face * (data.Length / faces);
            for (int i = 0; i < mipmap; i++) offset += ImageSize(bi.format, bi.width >> i, bi.height >> i);

            int[] pixels = new int[width * height];
            // Other formats read each texel at bytes per texel times its stored index, which is
            // row-major unless the data is swizzled.
            if (IsDXT(bi.format)) DecodeDXT(data, offset, bi.format, width, height, pixels);
            else for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = Texel(bi.format, data, offset + bits / 8 * (bi.swizzled ? Swizzle(x, y, width, height) : y * width + x));

            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            // Format32bppArgb rows are width × 4 bytes with no padding, so the array copies in one
            // run; on a little-endian machine each int is laid out B, G, R, A, as that format
            // stores it.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, bd.Scan0, pixels.Length);
            bmp.UnlockBits(bd);
            return bmp;
        }

        // Format Functions
        static bool IsDXT(BitmapFormat format) { return format >= BitmapFormat.DXT1 && format <= BitmapFormat.DXT4_5; }
        static int TexelBits(BitmapFormat format)
        {
            switch (format)
            {
                // A DXT block of 16 texels takes 8 bytes in DXT1 and 16 in the others, hence 4 and
                // 8 bits per texel.
                case BitmapFormat.A8: case BitmapFormat.Y8: case BitmapFormat.AY8: case BitmapFormat.DXT2_3: case BitmapFormat.DXT4_5: return 8;
                case BitmapFormat.A8Y8: case BitmapFormat.R5G6B5: case BitmapFormat.A1R5G5B5: case BitmapFormat.A4R4G4B4: return 16;
                case BitmapFormat.X8R8G8B8: case BitmapFormat.A8R8G8B8: return 32;
                case BitmapFormat.DXT1: return 4;
                default: return 0;
            }
        }
        static int ImageSize(BitmapFormat format, int width, int height)
        {
            width = Math.Max(width, 1); height = Math.Max(height, 1);
            // DXT data comes in whole 4x4 blocks
            if (IsDXT(format)) { width = (width + 3) / 4 * 4; height = (height + 3) / 4 * 4; }
            return width * height * TexelBits(format) / 8;
        }
        // The stored index takes its bits from x and y in turn, lowest first, until the smaller side runs out
        static int Swizzle(int x, int y, int width, int height)
        {
            int index = 0, bit = 0;
            // For 8x4, texel (3, 1) puts x bit 0 at bit 0, y bit 0 at bit 1 and x bit 1 at bit 2,
            // giving 1 + 2 + 4 = 7; from mask 4 on, only x bits remain.
            for (int mask = 1; mask < width || mask < height; mask <<= 1)
            {
                if (mask < width) index |= ((x & mask) != 0 ? 1 : 0) << bit++;
                if (mask < height) index |= ((y & mask) != 0 ? 1 : 0) << bit++;
            }
            return index;
        }

        // Colour Functions
        static int Argb(int a, int r, int g, int b) { return a << 24 | r << 16 | g << 8 | b; }
        // An n-bit field widens to 8 bits by repeating its top bits
        static int Widen(int v, int n) { return v << (8 - n) | v >> (2 * n - 8); }
        /// <summary>
        /// 0x8401 splits into 16, 32 and 1, which Widen turns into 0x84, 0x82 and 0x08.
        /// </summary>
        static int Rgb565(int c) { return Argb(255, Widen(c >> 11, 5), Widen(c >> 5 & 63, 6), Widen(c & 31, 5)); }
        // Mixes two opaque colours channel by channel in the ratio w0 : w1
        static int Mix(int c0, int c1, int w0, int w1)
        {
            int c = 255 << 24;
            // Each channel is truncated: red 255 and 0 at 2 : 1 gives 510 / 3 = 170, and at 1 : 1
            // gives 127; alpha is always 255.
            for (int s = 0; s < 24; s += 8) c |= ((c0 >> s & 255) * w0 + (c1 >> s & 255) * w1) / (w0 + w1) << s;
            return c;
        }
        static int Texel(BitmapFormat format, byte[] data, int pos)
        {
            int v = data[pos];
            switch (format)
            {
                case BitmapFormat.A8: return Argb(v, 255, 255, 255);
                case BitmapFormat.Y8: return Argb(255, v, v, v);
                case BitmapFormat.AY8: return Argb(v, v, v, v);
                case BitmapFormat.A8Y8: return Argb(data[pos + 1], v, v, v);
                case BitmapFormat.X8R8G8B8: return Argb(255, data[pos + 2], data[pos + 1], v);
                case BitmapFormat.A8R8G8B8: return BitConverter.ToInt32(data, pos);
            }
            int w = BitConverter.ToUInt16(data, pos);
            if (format == BitmapFormat.R5G6B5) return Rgb565(w);
            if (format == BitmapFormat.A1R5G5B5) return Argb((w >> 15) * 255, Widen(w >> 10 & 31, 5), Widen(w >> 5 & 31, 5), Widen(w & 31, 5));
            // Of the formats TexelBits accepts outside DXT, only A4R4G4B4 gets this far; × 17 maps
            // 15 to 255.
            return Argb((w >> 12) * 17, (w >> 8 & 15) * 17, (w >> 4 & 15) * 17, (w & 15) * 17); // A4R4G4B4
        }
        static void DecodeDXT(byte[] data, int offset, BitmapFormat format, int width, int height, int[] pixels)
        {
            int blockSize = format == BitmapFormat.DXT1 ? 8 : 16;
            // Blocks are read row by row and offset advances per block, so a block overhanging an
            // edge still takes its full size.
            for (int by = 0; by < height; by += 4)
                for (int bx = 0; bx < width; bx += 4, offset += blockSize)
                {
                    // The colour block stands last, after 8 bytes of alpha in DXT2_3 and DXT4_5
                    int pos = offset + blockSize - 8;
                    int c0 = BitConverter.ToUInt16(data, pos), c1 = BitConverter.ToUInt16(data, pos + 2);
                    // Entry 3 stays 0, transparent black, in DXT1's three-colour mode.
                    int[] colors = { Rgb565(c0), Rgb565(c1), 0, 0 };
                    // DXT1 with colour0 <= colour1 has three colours and transparent black
                    if (format != BitmapFormat.DXT1 || c0 > c1) { colors[2] = Mix(colors[0], colors[1], 2, 1); colors[3] = Mix(colors[0], colors[1], 1, 2); }
                    else colors[2] = Mix(colors[0], colors[1], 1, 1);
                    uint indices = BitConverter.ToUInt32(data, pos + 4);

                    // DXT4_5 alpha: six values between a0 and a1 when a0 > a1, else four plus 0 and 255
                    int a0 = data[offset], a1 = data[offset + 1], steps = a0 > a1 ? 7 : 5;
                    int[] alphas = { a0, a1, 0, 0, 0, 0, 0, 255 };
                    // With a0 = 210, a1 = 0 and 7 steps, entry 2 is 6 × 210 / 7 = 180; in the
                    // five-step mode entries 6 and 7 keep 0 and 255.
                    for (int i = 1; i < steps; i++) alphas[i + 1] = ((steps - i) * a0 + i * a1) / steps;
                    // DXT2_3 reads 4 alpha bits per texel from here; DXT4_5 reads its two
                    // endpoints from the low 16 bits and 3-bit indices above them.
                    ulong alphaBits = BitConverter.ToUInt64(data, offset);

                    for (int t = 0; t < 16; t++)
                    {
                        int x = bx + t % 4, y = by + t / 4;
                        if (x >= width || y >= height) continue;
                        int color = colors[indices >> 2 * t & 3];
                        if (format == BitmapFormat.DXT2_3) color = color & 0xFFFFFF | (int)(alphaBits >> 4 * t & 15) * 17 << 24;
                        if (format == BitmapFormat.DXT4_5) color = color & 0xFFFFFF | alphas[alphaBits >> 16 + 3 * t & 7] << 24;
                        pixels[y * width + x] = color;
                    }
                }
        }
    }
}
