using System;
using System.IO;

namespace Menu_Menu_Menu
{
    public class BitmapInfo
    {
        // Bitmap Data Element
        public int width, height, depth;
        public BitmapFormat type, format;
        public int flags;

        public BitmapInfo(BinaryReader br)
        {
            br.BaseStream.Position += 4; // skip the class ('mtib')
            width = br.ReadUInt16();
            height = br.ReadUInt16();
            depth = br.ReadUInt16();
            type = (BitmapFormat)br.ReadUInt16();
            format = (BitmapFormat)br.ReadUInt16();
            flags = br.ReadUInt16();
            // Registration point, mipmap count and pixel offset are not used, the stream ends at +24
            br.BaseStream.Position += 8;
        }
        // Flags bit 3 marks texels stored in Morton order
        public bool swizzled { get { return (flags & 8) != 0; } }
    }
}
