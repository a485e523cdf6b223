using System;
using System.IO;
using System.Text;

namespace Menu_Menu_Menu.Tests
{
    // Writes a small main-menu map as ../shared/format.md lays it out: two campaign and two multiplayer
    // slots, each with a swizzled 8x4 A8R8G8B8 preview image in a bitm tag of its own
    static class TestMap
    {
        public const int Magic = 0x50000000; // secondaryMagic: the memory address of the meta region
        public static readonly int[] bitmTags = { 1, 2, 4, 5 }; // the bitm tag of each slot; tag 3 is an sbsp entry
        static readonly string[] types = { "matg", "bitm", "bitm", "sbsp", "bitm", "bitm" };

        // What the helper writes into slot s (campaign 0 and 1, multiplayer 2 and 3), field i
        public static string Name(int s, int i) { return "n" + s + i; }
        public static string Description(int s, int i) { return "d" + s + i; }
        public static string Scenario(int s) { return @"scenarios\multi\m" + s; }
        public static int Pixel(int s, int stored) { return unchecked((int)0xC0400000) | s << 8 | stored; }

        public static int Class(string c) { return c[0] << 24 | c[1] << 16 | c[2] << 8 | c[3]; }

        public static string Write()
        {
            int indexOffset = 2048 + 4 * 128, indexSize = 32 + 3 * 12 + types.Length * 16;
            int metaStart = indexOffset + indexSize, tag0Size = 15792 + 36 + 2 * 2896 + 2 * 3172;
            int metaSize = (tag0Size + 4 * 196 + 511) / 512 * 512;
            byte[] file = new byte[metaStart + metaSize];
            BinaryWriter bw = new BinaryWriter(new MemoryStream(file));
            Action<int, int[]> at = (pos, values) => { bw.BaseStream.Position = pos; foreach (int v in values) bw.Write(v); };

            at(0, new[] { Class("head"), 8, file.Length, 0, indexOffset, indexSize, metaSize, indexSize + metaSize });
            at(320, new[] { (int)MapTypes.MainMenu });
            at(2044, new[] { Class("foot") });
            // Index: the tag-type list at memory address 0x40000000 + its file offset
            at(indexOffset, new[] { 0x40000000 + indexOffset + 32, 3, 0x40000000 + indexOffset + 68, 1000, 1000, 0, types.Length, Class("tags") });
            at(indexOffset + 32, new[] { Class("matg"), -1, -1, Class("bitm"), -1, -1, Class("sbsp"), -1, -1 });
            int meta = metaStart;
            for (int i = 0; i < types.Length; i++)
            {
                int size = i == 0 ? tag0Size : types[i] == "sbsp" ? 0 : 196;
                at(indexOffset + 68 + 16 * i, new[] { Class(types[i]), 1000 + i, size == 0 ? 0 : meta + Magic, size });
                int s = Array.IndexOf(bitmTags, i), img = 2048 + 128 * s;
                if (s >= 0)
                {
                    // One bitmap data element at meta + 80: 8x4, depth 1, 2D, A8R8G8B8, swizzled
                    at(meta + 68, new[] { 1, meta + 80 + Magic, 0, Class("bitm"), 8 | 4 << 16, 1, 11 | 8 << 16 });
                    at(meta + 80 + 28, new[] { img });
                    at(meta + 80 + 52, new[] { 128 });
                    for (int t = 0; t < 32; t++) at(img + 4 * t, new[] { Pixel(s, t) });
                }
                meta += size;
            }
            for (int i = meta; i < file.Length; i++) file[i] = 0xCD;

            // The menu block in tag 0, the campaign slots right behind it, then the multiplayer slots
            int slots = metaStart + 15792 + 36;
            at(metaStart + 15792 + 20, new[] { 2, slots + Magic, 2, slots + 2 * 2896 + Magic });
            for (int s = 0; s < 4; s++)
            {
                int pos = s < 2 ? slots + s * 2896 + 4 : slots + 2 * 2896 + (s - 2) * 3172;
                at(pos, new[] { 10 + s, Class("bitm"), 1000 + bitmTags[s] });
                for (int i = 0; i < 9; i++)
                {
                    bw.BaseStream.Position = pos + 12 + 64 * i;
                    bw.Write(Encoding.Unicode.GetBytes(Name(s, i)));
                    bw.BaseStream.Position = pos + 588 + 256 * i;
                    bw.Write(Encoding.Unicode.GetBytes(Description(s, i)));
                }
                if (s < 2) continue;
                bw.BaseStream.Position = pos + 2892;
                bw.Write(Encoding.ASCII.GetBytes(Scenario(s)));
                at(pos + 3148, new[] { 20 + s, s, 30 + s });
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file);
            return path;
        }

        public static MainMenu Load(string path, int filter)
        {
            MainMenu mm = new MainMenu(new Map(path)) { mapFilter = filter };
            mm.Load();
            return mm;
        }
    }
}
