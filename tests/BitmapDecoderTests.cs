/*
 * Checks the decoder against hand-built texel data, with Decode writing a BitmapInfo header into
 * memory and decoding face 0, mipmap 0 of the given bytes. One test goes through a TestMap file
 * and MainMenu to check a swizzled preview image; the others cover each uncompressed format, a
 * paletted image left undecoded, unswizzling of a tall image, and each DXT mode.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace Menu_Menu_Menu.Tests
{
    public class BitmapDecoderTests
    {
        static Bitmap Decode(BitmapFormat format, int width, int height, int flags, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(TestMap.Class("bitm"));
            // The 'bitm' int and ten shorts make the 24 bytes BitmapInfo reads: width, height,
            // depth 1, type 0, format, flags, then eight unused bytes.
            foreach (int v in new[] { width, height, 1, 0, (int)format, flags, 0, 0, 0, 0 }) bw.Write((short)v);
            ms.Position = 0;
            return new BitmapDecoder().DecodeByteArrayAndReturnBitmap(data, new BitmapInfo(new BinaryReader(ms)), 0, 0);
        }
        /// <summary>
        /// Unchecked, so uint literals above 0x7FFFFFFF compare with the negative ints ToArgb
        /// returns.
        /// </summary>
        static int Argb(uint argb) { return unchecked((int)argb); }

        [Fact]
        public void DecodesEachSlotsPreviewImage()
        {
            string path = TestMap.Write();
            MainMenu mm = TestMap.Load(path, 0);
            File.Delete(path);
            // Pixel(s, stored) puts the stored index in the blue byte, so each decoded pixel shows
            // where it was read from.
            Bitmap img = mm.mapSlots[1].Img;
            Assert.Equal(new Size(8, 4), img.Size);
            // Texel (3, 1) is stored at index 7 and (5, 2) at 25: x0 y0 x1 y1, then x2 alone
            Assert.Equal(TestMap.Pixel(1, 7), img.GetPixel(3, 1).ToArgb());
            Assert.Equal(TestMap.Pixel(1, 25), img.GetPixel(5, 2).ToArgb());
        }

        /// <summary>
        /// For A4R4G4B4, bytes 3A 8F read as 0x8F3A, and each nibble × 17 gives 88, FF, 33 and AA.
        /// </summary>
        [Theory]
        [InlineData(BitmapFormat.A8, new byte[] { 0x80 }, 0x80FFFFFFu)]
        [InlineData(BitmapFormat.Y8, new byte[] { 0x80 }, 0xFF808080u)]
        [InlineData(BitmapFormat.AY8, new byte[] { 0x80 }, 0x80808080u)]
        [InlineData(BitmapFormat.A8Y8, new byte[] { 0x40, 0x80 }, 0x80404040u)]
        [InlineData(BitmapFormat.R5G6B5, new byte[] { 0x01, 0x84 }, 0xFF848208u)]
        [InlineData(BitmapFormat.A1R5G5B5, new byte[] { 0x10, 0xFC }, 0xFFFF0084u)]
        [InlineData(BitmapFormat.A4R4G4B4, new byte[] { 0x3A, 0x8F }, 0x88FF33AAu)]
        [InlineData(BitmapFormat.X8R8G8B8, new byte[] { 0x10, 0x20, 0x30, 0x00 }, 0xFF302010u)]
        [InlineData(BitmapFormat.A8R8G8B8, new byte[] { 0x10, 0x20, 0x30, 0x40 }, 0x40302010u)]
        public void DecodesUncompressedFormats(BitmapFormat format, byte[] texel, uint argb)
        {
            // The texel stands second in a 2x1 image, behind a zero texel of the same size
            byte[] data = new byte[texel.Length * 2];
            texel.CopyTo(data, texel.Length);
            Assert.Equal(Argb(argb), Decode(format, 2, 1, 0, data).GetPixel(1, 0).ToArgb());
        }

        [Fact]
        public void LeavesPalettedImagesUndecoded()
        {
            // TexelBits gives 0 for P8, so no bitmap is made.
            Assert.Null(Decode(BitmapFormat.P8, 1, 1, 0, new byte[1]));
        }

        [Fact]
        public void UnswizzlesATallImage()
        {
            byte[] data = new byte[32];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)i;
            // In a 4x8 image x runs out first: (1, 5) is stored at x0 y0 x1 y1 y2 = 1 + 2 + 16
            Assert.Equal(19, Decode(BitmapFormat.Y8, 4, 8, 8, data).GetPixel(1, 5).B);
            // Without flag 8 the order is row-major: 5 × 4 + 1 = 21.
            Assert.Equal(21, Decode(BitmapFormat.Y8, 4, 8, 0, data).GetPixel(1, 5).B);
        }

        // A colour block with c0 and c1 and the index of texel (x, y) = x
        static byte[] ColourBlock(int c0, int c1) { return new byte[] { (byte)c0, (byte)(c0 >> 8), (byte)c1, (byte)(c1 >> 8), 0xE4, 0xE4, 0xE4, 0xE4 }; }
        static int[] Row(Bitmap bmp, int y) { return new[] { bmp.GetPixel(0, y).ToArgb(), bmp.GetPixel(1, y).ToArgb(), bmp.GetPixel(2, y).ToArgb(), bmp.GetPixel(3, y).ToArgb() }; }

        [Fact]
        public void DecodesDXT1InBothColourModes()
        {
            // With c0 red above c1 blue there are four colours: the 2 : 1 and 1 : 2 mixes give
            // AA0055 and 5500AA.
            Bitmap four = Decode(BitmapFormat.DXT1, 4, 4, 0, ColourBlock(0xF800, 0x001F));
            Assert.Equal(new[] { Argb(0xFFFF0000), Argb(0xFF0000FF), Argb(0xFFAA0055), Argb(0xFF5500AA) }, Row(four, 3));
            Bitmap three = Decode(BitmapFormat.DXT1, 4, 4, 0, ColourBlock(0x001F, 0xF800));
            // Reversed endpoints give three colours, the 1 : 1 mix 7F007F, and 0 for index 3.
            Assert.Equal(new[] { Argb(0xFF0000FF), Argb(0xFFFF0000), Argb(0xFF7F007F), 0 }, Row(three, 0));
        }

        [Fact]
        public void DecodesDXT2_3WithExplicitAlpha()
        {
            // texel t has alpha t, and the colours keep the 4-colour mode though c0 < c1
            byte[] data = new byte[16];
            // Byte i holds texel 2i in its low nibble and 2i + 1 in its high one, so row 3 has
            // alphas 12 to 15 × 17, CC to FF.
            for (int i = 0; i < 8; i++) data[i] = (byte)(2 * i | (2 * i + 1) << 4);
            ColourBlock(0x001F, 0xF800).CopyTo(data, 8);
            Assert.Equal(new[] { Argb(0xCC0000FF), Argb(0xDDFF0000), Argb(0xEE5500AA), Argb(0xFFAA0055) }, Row(Decode(BitmapFormat.DXT2_3, 4, 4, 0, data), 3));
        }

        [Theory]
        [InlineData(210, 0, new[] { 210, 0, 180, 150, 120, 90, 60, 30 })]
        [InlineData(0, 250, new[] { 0, 250, 50, 100, 150, 200, 0, 255 })]
        public void DecodesDXT4_5InBothAlphaModes(int a0, int a1, int[] alphas)
        {
            // texel t takes alpha index t % 8
            ulong indices = 0;
            for (int t = 0; t < 16; t++) indices |= (ulong)(t % 8) << 3 * t;
            byte[] data = new byte[16];
            // Bytes 0 and 1 hold a0 and a1, and the indices start at bit 16.
            System.BitConverter.GetBytes(indices << 16 | (ulong)(a1 << 8 | a0)).CopyTo(data, 0);
            ColourBlock(0xF800, 0x001F).CopyTo(data, 8);
            Bitmap bmp = Decode(BitmapFormat.DXT4_5, 4, 4, 0, data);
            for (int t = 0; t < 8; t++) Assert.Equal(alphas[t], bmp.GetPixel(t % 4, t / 4).A);
            // Texel (2, 3) is t = 14: alpha index 6 and colour index 2, the 2 : 1 red-blue mix.
            Assert.Equal(alphas[6] << 24 | 0xAA0055, bmp.GetPixel(2, 3).ToArgb());
        }
    }
}
