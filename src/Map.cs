/*
 * Reads a map file's header, tag index and tag table, then pulls the main menu's map slot records
 * and their preview images out of the first tag's meta, and writes edited slots back in place. Map
 * builds MapHeader, MapIndex and MapTags in that order, because each reader needs values from the
 * one before it. MainMenu works on that shared Map: mapFilter picks one of two slot layouts and
 * must be set before Load, and every save, duplicate or delete uses the slot positions that Load
 * found. Duplicating or deleting a slot moves everything after it in the file, then repairs the
 * slot count, tag pointers, padding and header sizes to match.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Reflection;

namespace Menu_Menu_Menu
{
    // MapSalt enums
    public enum MapTypes : int { Single_Player_Map, Multi_Player_Map, MainMenu, Shared, Single_Player_Shared };
    public enum SortTagsBy : int { TagType, FolderHierarchy }
    // Image Settings enums
    public enum BitmapFormat : int
    {
        // base formats
        A8 = 0, Y8 = 1, AY8 = 2, A8Y8 = 3,
        R5G6B5 = 6,
        A1R5G5B5 = 8, A4R4G4B4 = 9, X8R8G8B8 = 10, A8R8G8B8 = 11,
        DXT1 = 14, DXT2_3 = 15, DXT4_5 = 16,
        P8 = 17,

        // type formats
        _2D = 0, _3D = 1, Cubemap = 2,
        /// <summary>
        /// The type values _2D, _3D and Cubemap reuse the numbers 0, 1 and 2 from the base formats,
        /// so a stored value cannot show which group it came from, and converting one to text may
        /// give either name.
        /// </summary>
        Lightmap = 18,

        Unknown = 22
    };

    /// <summary>
    /// Holds the map slots read from the first tag's meta. Load must run, and Loaded be true,
    /// before any save, duplicate or delete uses mapSlots.
    /// </summary>
    public class MainMenu
    {
        // Main Variables
        public Map map;
        /// <summary>
        /// Load sets Loaded to false when the slot pointer gives a negative file offset.
        /// </summary>
        public bool Loaded = false, Ready = false;
        /// <summary>
        /// Offset is the file position of the first slot record, and Slots is the slot count as
        /// stored in the file.
        /// </summary>
        public int Offset, Slots;
        public MapSlot[] mapSlots;
        /// <summary>
        /// The bytes in one slot record. With mapFilter 0 this is 4+4+4+4+8*64+64+8*256+256 = 2896.
        /// With mapFilter 1 it is 12+2880 plus 256 scenario bytes plus 24 trailing bytes = 3172,
        /// which is the amount returnMapSlot reads for each layout.
        /// </summary>
        public int mapSlotSize;
        /// <summary>
        /// 0 selects the shorter layout, and any other value selects the longer one for sizes and
        /// offsets. The scenario fields, however, are read and written only when the value is
        /// exactly 1.
        /// </summary>
        public int mapFilter;

        public MainMenu(Map map) { this.map = map; }
        public void Load()
        {
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            // The slot count and pointer are found at 15792+20 or 15792+28 bytes into tag 0's
            // meta, depending on the layout.
            int index = mapFilter == 0 ? 15792 + 20 : 15792 + 28;
            mapSlotSize = mapFilter == 0 ? 2896 : 3172;

            br.BaseStream.Position = map.tags.tagsList[0].MetaOffset + index;
            Slots = br.ReadInt32();
            // Stored pointers are memory addresses, and subtracting secondaryMagic turns one into
            // a file offset.
            Offset = br.ReadInt32() - map.index.secondaryMagic;

            if (Offset < 0) { Loaded = false; br.Close(); return; }

            mapSlots = new MapSlot[Slots];

            // The slot records lie back to back, so each call to returnMapSlot leaves the stream
            // at the next record. All records are read before any image because readMapSlotImage
            // moves the stream elsewhere.
            br.BaseStream.Position = Offset;
            for (int i = 0; i < Slots; i++) mapSlots[i] = returnMapSlot(br);
            for (int i = 0; i < Slots; i++) readMapSlotImage(br, i);

            Loaded = true;
            br.Close();
        }
        /// <summary>
        /// Reads one slot record at the current position and leaves the stream just past it. The
        /// field order here must match the order in which SaveMapSlot and SaveAllChanges write.
        /// </summary>
        public MapSlot returnMapSlot(BinaryReader br)
        {
            MapSlot ms = new MapSlot();
            ms.metaOffset = br.BaseStream.Position;
            // Only the shorter layout starts with 4 bytes that are skipped, and the saves skip
            // them the same way.
            if (mapFilter == 0) br.BaseStream.Position += 4;
            ms.Start = br.ReadInt32();
            ms.bitmTag = br.ReadBytes(4);
            ms.TagID = br.ReadInt32();
            Encoding enc = Encoding.Unicode;
            ms.Names = new string[8];
            // Each name is a 64-byte UTF-16 field holding at most 32 characters, and the text is
            // cut at the first null character.
            for (int i = 0; i < ms.Names.Length; i++) ms.Names[i] = enc.GetString(br.ReadBytes(64)).Split('\0')[0];
            ms.mapName = enc.GetString(br.ReadBytes(64)).Split('\0')[0];
            ms.Descriptions = new string[8];
            for (int i = 0; i < ms.Descriptions.Length; i++) ms.Descriptions[i] = enc.GetString(br.ReadBytes(256)).Split('\0')[0];
            ms.mapDescription = enc.GetString(br.ReadBytes(256)).Split('\0')[0];
            if (mapFilter == 1)
            {
                // The scenario is read one character at a time with the reader's default encoding,
                // stopping at a null or after 256 characters.
                char c;
                ms.Scenario = "";
                while (ms.Scenario.Length != 256 && (c = br.ReadChar()) != '\0') ms.Scenario += c;
                // The null that ended the loop has already been read, so only the rest of the
                // 256-byte field is skipped. For example, a 10-character scenario consumes 11
                // bytes, so 245 more are skipped.
                if (ms.Scenario.Length != 256) br.BaseStream.Position += 256 - 1 - ms.Scenario.Length;
                ms.End = br.ReadInt32();
                ms.Locked = br.ReadInt32();
                ms.TeamOptions = br.ReadInt32();
                // Skips the last 12 bytes of the record so that the stream lands on the next slot.
                br.BaseStream.Position += 4 + 8;
            }
            return ms;
        }
        public void readMapSlotImage(BinaryReader br, int MapSlotIndx)
        {
            // The slot's TagID is matched against tag idents. If nothing matches, the result is -1
            // and indexing tagsList with it throws.
            int index = map.tags.FindTagIndexByID(mapSlots[MapSlotIndx].TagID);
            // The bitmap data pointer is stored 72 bytes into the image tag's meta.
            br.BaseStream.Position = map.tags.tagsList[index].MetaOffset + 68 + 4;
            int bitmapsOffset = br.ReadInt32() - map.index.secondaryMagic;
            br.BaseStream.Position = bitmapsOffset;
            mapSlots[MapSlotIndx].bi = new BitmapInfo(br);
            br.BaseStream.Position += 4;
            // ImgOffset is used directly as a file position, without subtracting secondaryMagic.
            mapSlots[MapSlotIndx].ImgOffset = br.ReadInt32();
            br.BaseStream.Position += 20;
            // Records where the image size field sits in the file; the saves here do not write
            // that field.
            mapSlots[MapSlotIndx].ImgSizePointer = br.BaseStream.Position;
            mapSlots[MapSlotIndx].ImgSize = br.ReadInt32();
            br.BaseStream.Position = mapSlots[MapSlotIndx].ImgOffset;
            mapSlots[MapSlotIndx].ImgBuffer = br.ReadBytes(mapSlots[MapSlotIndx].ImgSize);
            // Decodes the raw bytes with the layout given by bi into a Bitmap for display.
            mapSlots[MapSlotIndx].Img = map.bitm.DecodeByteArrayAndReturnBitmap(mapSlots[MapSlotIndx].ImgBuffer, mapSlots[MapSlotIndx].bi, 0, 0);
        }

        // Save Functions
        void CheckMapSlotLengths(MapSlot ms)
        {
            // A string longer than its field would stop a save halfway, so it is refused before
            // the file is opened.
            if (Array.Exists(ms.Names, n => n.Length > 32) || ms.mapName.Length > 32) throw new ArgumentException("A name is longer than 32 characters.");
            if (Array.Exists(ms.Descriptions, d => d.Length > 128) || ms.mapDescription.Length > 128) throw new ArgumentException("A description is longer than 128 characters.");
            if (mapFilter == 1 && ms.Scenario.Length > 256) throw new ArgumentException("The scenario is longer than 256 characters.");
        }
        /// <summary>
        /// Overwrites one slot record in place at the metaOffset that Load recorded, then writes
        /// ImgBuffer back at ImgOffset. The lengths are checked first, so a refused slot leaves the
        /// file untouched.
        /// </summary>
        public void SaveMapSlot(int MapSlotIndx)
        {
            // Function will save just 1 mapslot
            CheckMapSlotLengths(mapSlots[MapSlotIndx]);

            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            bw.BaseStream.Position = mapSlots[MapSlotIndx].metaOffset;
            // Matches the 4-byte skip in returnMapSlot, so that the fields land in their original
            // places.
            if (mapFilter == 0) bw.BaseStream.Position += 4;
            bw.Write(mapSlots[MapSlotIndx].Start);
            bw.Write(mapSlots[MapSlotIndx].bitmTag);
            bw.Write(mapSlots[MapSlotIndx].TagID);
            Encoding enc = Encoding.Unicode;
            byte[] writeChar;
            byte[] nullBytes;
            for (int i = 0; i < mapSlots[MapSlotIndx].Names.Length; i++)
            {
                writeChar = enc.GetBytes(mapSlots[MapSlotIndx].Names[i]);
                bw.Write(writeChar);
                // CheckMapSlotLengths keeps each name within 32 UTF-16 characters, so this length
                // is never negative.
                nullBytes = new byte[64 - writeChar.Length];
                bw.Write(nullBytes);
            }
            writeChar = enc.GetBytes(mapSlots[MapSlotIndx].mapName);
            bw.Write(writeChar);
            nullBytes = new byte[64 - writeChar.Length];
            bw.Write(nullBytes);
            for (int i = 0; i < mapSlots[MapSlotIndx].Descriptions.Length; i++)
            {
                writeChar = enc.GetBytes(mapSlots[MapSlotIndx].Descriptions[i]);
                bw.Write(writeChar);
                nullBytes = new byte[256 - writeChar.Length];
                bw.Write(nullBytes);
            }
            writeChar = enc.GetBytes(mapSlots[MapSlotIndx].mapDescription);
            bw.Write(writeChar);
            nullBytes = new byte[256 - writeChar.Length];
            bw.Write(nullBytes);
            if (mapFilter == 1)
            {
                // The scenario is written with the writer's default encoding and padded to fill
                // 256 bytes. The 12 trailing bytes of the record are left as they are.
                bw.Write(mapSlots[MapSlotIndx].Scenario.ToCharArray());
                nullBytes = new byte[256 - mapSlots[MapSlotIndx].Scenario.Length];
                bw.Write(nullBytes);
                bw.Write(mapSlots[MapSlotIndx].End);
                bw.Write(mapSlots[MapSlotIndx].Locked);
                bw.Write(mapSlots[MapSlotIndx].TeamOptions);
            }
            // The image bytes go back at their original offset and are not resized. Its length is
            // whatever ImgBuffer holds.
            bw.BaseStream.Position = mapSlots[MapSlotIndx].ImgOffset;
            bw.Write(mapSlots[MapSlotIndx].ImgBuffer);
            bw.Close();
        }
        /// <summary>
        /// Writes every slot the same way SaveMapSlot does, using a single stream. All slots are
        /// checked before the file is opened, so one invalid slot stops the whole save before any
        /// byte is written.
        /// </summary>
        public void SaveAllChanges()
        {
            // First write all of the mapslots to the map
            foreach (MapSlot ms in mapSlots) CheckMapSlotLengths(ms);
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            
            for (int i = 0; i < mapSlots.Length; i++)
            {
                bw.BaseStream.Position = mapSlots[i].metaOffset;
                if (mapFilter == 0) bw.BaseStream.Position += 4;
                bw.Write(mapSlots[i].Start);
                bw.Write(mapSlots[i].bitmTag);
                bw.Write(mapSlots[i].TagID);
                Encoding enc = Encoding.Unicode;
                byte[] writeChar;
                byte[] nullBytes;
                for (int j = 0; j < mapSlots[i].Names.Length; j++)
                {
                    writeChar = enc.GetBytes(mapSlots[i].Names[j]);
                    bw.Write(writeChar);
                    nullBytes = new byte[64 - writeChar.Length];
                    bw.Write(nullBytes);
                }
                writeChar = enc.GetBytes(mapSlots[i].mapName);
                bw.Write(writeChar);
                nullBytes = new byte[64 - writeChar.Length];
                bw.Write(nullBytes);
                for (int j = 0; j < mapSlots[i].Descriptions.Length; j++)
                {
                    writeChar = enc.GetBytes(mapSlots[i].Descriptions[j]);
                    bw.Write(writeChar);
                    nullBytes = new byte[256 - writeChar.Length];
                    bw.Write(nullBytes);
                }
                writeChar = enc.GetBytes(mapSlots[i].mapDescription);
                bw.Write(writeChar);
                nullBytes = new byte[256 - writeChar.Length];
                bw.Write(nullBytes);
                if (mapFilter == 1)
                {
                    bw.Write(mapSlots[i].Scenario.ToCharArray());
                    nullBytes = new byte[256 - mapSlots[i].Scenario.Length];
                    bw.Write(nullBytes);
                    bw.Write(mapSlots[i].End);
                    bw.Write(mapSlots[i].Locked);
                    bw.Write(mapSlots[i].TeamOptions);
                }
                bw.BaseStream.Position = mapSlots[i].ImgOffset;
                bw.Write(mapSlots[i].ImgBuffer);
            }
            bw.Close();
        }

        // Shared MainMenuUI Functions
        public void DuplicateMapSlot(int MapSlotIndx)
        {
            // Copies one slot record to the end of the slot list, growing the file by mapSlotSize.
            // It then moves every later tag's meta pointers by that amount and rebuilds the
            // padding and header sizes. The reader and writer share one FileStream, so a read
            // moves the position that the next write uses.
            FileStream fs = new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            BinaryWriter bw = new BinaryWriter(fs);
           
            // Writing A New Mapslot
            br.BaseStream.Position = mapSlots[MapSlotIndx].metaOffset;
            // Takes the whole record, including bytes that returnMapSlot skips, so the copy is
            // exact.
            byte[] cutMapslot = br.ReadBytes(mapSlotSize);
            // Everything from the end of the last slot to the end of the file is held in memory
            // and written again one record later. This moves all later bytes forward by
            // mapSlotSize.
            br.BaseStream.Position = mapSlots[mapSlots.Length - 1].metaOffset + mapSlotSize;
            byte[] remainingMapslots = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
            bw.BaseStream.Position = mapSlots[mapSlots.Length - 1].metaOffset + mapSlotSize;
            bw.Write(cutMapslot);
            bw.Write(remainingMapslots);

            // Fixing The Mapslot Image Pointers And Tag Offsets
            // Mapslot Count Auto Fix
            int index = mapFilter == 0 ? 15792 + 20 : 15792 + 28;
            bw.BaseStream.Position = map.tags.tagsList[0].MetaOffset + index;
            // Updates both the in-memory count and the count stored in the file. mapSlots itself
            // is not changed here.
            bw.Write(Slots += 1); // Increase Mapslot Count

            // Figure Out Image Replication Offset
            int offsetChange = cutMapslot.Length; // The New Offset Increase Is Equal to Mapslot Lenght

            // Fixes Offset After Offset (Nullifies The Duplication)
            if (mapFilter == 0)
            {
                // With mapFilter 0, the value at 15792+32 is moved by the same amount. After the
                // read, the shared position sits just past it, so stepping back 4 bytes writes
                // over the same value.
                br.BaseStream.Position = map.tags.tagsList[0].MetaOffset + 15792 + 32;
                int FirstOffset = br.ReadInt32() + offsetChange;
                bw.BaseStream.Position -= 4;
                bw.Write(FirstOffset);
            }

            // Check For Tag Pointers
            for (int i = 1; i < map.index.objectCount; i++)
            {
                // Tags of type sbsp and ltmp are neither scanned nor moved here.
                if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp") continue;
                // The tag's bytes have already moved, but MetaOffset still holds the old offset,
                // so offsetChange is added to find where the tag now sits. The scan starts 4 bytes
                // in.
                br.BaseStream.Position = map.tags.tagsList[i].MetaOffset + offsetChange + 4;
                for (int j = 4; j < map.tags.tagsList[i].MetaSize; j += 4)
                {
                    int Pointer = br.ReadInt32();
                    int Offset = Pointer - map.index.secondaryMagic;
                    // Any word that, read as a pointer, falls within the tag's old meta range
                    // [MetaOffset, MetaOffset+MetaSize] is treated as pointing into this tag and
                    // is moved by offsetChange.
                    if (Offset >= map.tags.tagsList[i].MetaOffset && Offset <= map.tags.tagsList[i].MetaOffset + map.tags.tagsList[i].MetaSize)
                    {
                        bw.BaseStream.Position -= 4;
                        bw.Write(Pointer + offsetChange);
                        bw.BaseStream.Position += 4;
                        // After a rewrite the stream skips the next word, and j advances with it
                        // so that it still counts the bytes consumed.
                        j += 4;
                    }
                }
            }

            // Shift Those Tag Pointers
            for (int i = 1; i < map.tags.tagsList.Length; i++) if (map.tags.tagsList[i].Type != "sbsp" && map.tags.tagsList[i].Type != "ltmp") map.tags.tagsList[i].MetaOffset += offsetChange;
            // Each index entry is 16 bytes: type, ident, raw meta offset and meta size. Offset 12
            // is tag 0's meta size, which grows by the size of the copied slot.
            bw.BaseStream.Position = map.index.offsetOfObjectIndex + 12; // Write All Of The Tag Pointers
            bw.Write(map.tags.tagsList[0].MetaSize += offsetChange);
            bw.BaseStream.Position += 8;          // jump the the 1st tag's metaOffset
            for (int i = 1; i < map.index.objectCount; i++) // write the tag pointers
            {
                // Skipped tags jump a whole entry. For the others, writing 4 bytes and then
                // skipping 12 lands on the next entry's raw meta offset.
                if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp") { bw.BaseStream.Position += 16; continue; }
                bw.Write(map.tags.tagsList[i].RawMetaOffset += offsetChange); // End m_meta pointer
                bw.BaseStream.Position += 12;
            }

            // Recalculations (tag shifting causes map size change)
            bw.BaseStream.Position = map.tags.tagsList[map.tags.tagsList.Length - 1].MetaOffset + map.tags.tagsList[map.tags.tagsList.Length - 1].MetaSize;
            // The end is rounded up to a multiple of 512, and then 6*512 bytes are added. For
            // example, 1000 has a remainder of 488, giving 24+3072 and a size of 4096. An aligned
            // 1024 gives 512+2560 and also 4096.
            int PaddedAdjustment = 512 - ((int)bw.BaseStream.Position % 512);
            PaddedAdjustment += PaddedAdjustment == 512 ? 512 * 5 : 512 * 6;
            int newMapSize = (int)bw.BaseStream.Position + PaddedAdjustment;
            while (bw.BaseStream.Position < newMapSize) bw.Write((byte)205);

            // Set New Map Size
            bw.BaseStream.SetLength(newMapSize); //Change the map size
            // The new file size is stored at offset 8.
            bw.BaseStream.Position = 8;
            bw.Write(newMapSize);
            // Because the stream is shared, this moves the writer too, so the next two writes
            // replace the sizes at offsets 24 and 28 that MapHeader read.
            br.BaseStream.Position = 24;
            // The change is found from the new end of the file, not from offsetChange, so the
            // padding is counted in the meta size.
            int metaSizeChange = newMapSize - map.header.metaStart - map.header.metaSize; //Calculate the increase in map size
            bw.Write(map.header.metaSize += metaSizeChange);
            bw.Write(map.header.nonRawSize += metaSizeChange); // Nonraw Size Shift
            br.Close();
            bw.Close();
        }
        /// <summary>
        /// The reverse of DuplicateMapSlot. It removes one slot record by copying everything after
        /// it back by mapSlotSize, then applies the same count, pointer, padding and header changes
        /// with a negative offsetChange. mapSlots and its recorded offsets are not changed here.
        /// </summary>
        public void DeleteMapSlot(int MapSlotIndx)
        {
            FileStream fs = new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            BinaryWriter bw = new BinaryWriter(fs);

            // Removing Specified Mapslot
            int offsetChange = -mapSlotSize;
            // The tail still fills the old length until SetLength trims the file further down.
            br.BaseStream.Position = mapSlots[MapSlotIndx].metaOffset + mapSlotSize;
            byte[] remainingMapslots = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
            bw.BaseStream.Position = mapSlots[MapSlotIndx].metaOffset;
            bw.Write(remainingMapslots);

            // Mapslot Count Auto Fix
            int index = mapFilter == 0 ? 15792 + 20 : 15792 + 28;
            bw.BaseStream.Position = map.tags.tagsList[0].MetaOffset + index;
            // Updates both the in-memory count and the stored count, decreased by one.
            bw.Write(Slots -= 1); // Decrease Mapslot Count

            // Fixes Offset After Offset
            if (mapFilter == 0)
            {
                br.BaseStream.Position = map.tags.tagsList[0].MetaOffset + 15792 + 32;
                int FirstOffset = br.ReadInt32() + offsetChange;
                bw.BaseStream.Position -= 4;
                bw.Write(FirstOffset);
            }

            // Check For Tag Pointers
            for (int i = 1; i < map.index.objectCount; i++)
            {
                if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp") continue;
                // The tags have moved back, so the scan reads at MetaOffset minus mapSlotSize
                // while testing pointers against the old range.
                br.BaseStream.Position = map.tags.tagsList[i].MetaOffset + offsetChange + 4;
                for (int j = 4; j < map.tags.tagsList[i].MetaSize; j += 4)
                {
                    int Pointer = br.ReadInt32();
                    int Offset = Pointer - map.index.secondaryMagic;
                    if (Offset >= map.tags.tagsList[i].MetaOffset && Offset <= map.tags.tagsList[i].MetaOffset + map.tags.tagsList[i].MetaSize)
                    {
                        bw.BaseStream.Position -= 4;
                        bw.Write(Pointer + offsetChange);
                        bw.BaseStream.Position += 4;
                        j += 4;
                    }
                }
            }

            // Shift Those Tag Pointers
            for (int i = 1; i < map.tags.tagsList.Length; i++) if (map.tags.tagsList[i].Type != "sbsp" && map.tags.tagsList[i].Type != "ltmp") map.tags.tagsList[i].MetaOffset += offsetChange;
            bw.BaseStream.Position = map.index.offsetOfObjectIndex + 12; // Write All Of The Tag Pointers
            // Tag 0's meta size shrinks by one slot record.
            bw.Write(map.tags.tagsList[0].MetaSize += offsetChange);
            bw.BaseStream.Position += 8;          // jump the the 1st tag's metaOffset
            for (int i = 1; i < map.index.objectCount; i++) // write the tag pointers
            {
                if (map.tags.tagsList[i].Type == "sbsp" || map.tags.tagsList[i].Type == "ltmp") { bw.BaseStream.Position += 16; continue; }
                bw.Write(map.tags.tagsList[i].RawMetaOffset += offsetChange); // End m_meta pointer
                bw.BaseStream.Position += 12;
            }

            // Recalculations (tag shifting causes map size change)
            bw.BaseStream.Position = map.tags.tagsList[map.tags.tagsList.Length - 1].MetaOffset + map.tags.tagsList[map.tags.tagsList.Length - 1].MetaSize;
            int PaddedAdjustment = 512 - ((int)bw.BaseStream.Position % 512);
            PaddedAdjustment += PaddedAdjustment == 512 ? 512 * 5 : 512 * 6;
            int newMapSize = (int)bw.BaseStream.Position + PaddedAdjustment;
            while (bw.BaseStream.Position < newMapSize) bw.Write((byte)205);

            // Set New Map Size
            bw.BaseStream.SetLength(newMapSize); //Change the map size
            bw.BaseStream.Position = 8;
            bw.Write(newMapSize);
            br.BaseStream.Position = 24;
            int metaSizeChange = newMapSize - map.header.metaStart - map.header.metaSize; //Calculate the change in map size
            bw.Write(map.header.metaSize += metaSizeChange);
            bw.Write(map.header.nonRawSize += metaSizeChange); // Nonraw Size Shift
            br.Close();
            bw.Close();
        }
    }
    /// <summary>
    /// One entry of the tag table. Ident is what FindTagIndexByID matches against a slot's TagID.
    /// </summary>
    public struct Tag
    {
        // Header
        public int Ident;
        public string Type;
        public string Path;

        // Data
        public int PathOffset;
        public int PathLength;
        /// <summary>
        /// RawMetaOffset is the meta address as stored in the index, and MetaOffset is the same
        /// value minus secondaryMagic, which is a position in the file.
        /// </summary>
        public int RawMetaOffset;
        public int MetaOffset;
        public int MetaSize;

        // Special Uses
        public string MetaExtractPath; // Extracted File Save Path With Extension
    }
    /// <summary>
    /// A struct, so the methods that change a slot write through mapSlots[i] to reach the element
    /// inside the array.
    /// </summary>
    public struct MapSlot
    {
        // Tag/Data Info
        public long metaOffset;
        public int Start;
        public byte[] bitmTag;
        public int TagID;

        // Map Slots
        public string[] Names;
        public string mapName;
        public string[] Descriptions;
        public string mapDescription;
        public string Scenario;
        public int End;
        public int Locked;
        public int TeamOptions;

        // Image
        public BitmapInfo bi;
        /// <summary>
        /// The image's file position, used without conversion for both reading and writing.
        /// </summary>
        public int ImgOffset;
        public long ImgSizePointer;
        public int ImgSize;
        public byte[] ImgBuffer;
        public Bitmap Img;
    }
    /// <summary>
    /// Loads the header, index and tag table once, with a read-only stream that is closed before
    /// the constructor returns. Later reads and writes open the file again from path.
    /// </summary>
    public class Map
    {
        // Main Variables
        public string path;
        public MapHeader header;
        public MapIndex index;
        public MapTags tags;
        public BitmapDecoder bitm;

        public Map(string path)
        {
            this.path = path;
            BinaryReader br = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            header = new MapHeader(br);
            index = new MapIndex(br, header);
            // MapTags needs the index's offsets and secondaryMagic, and MapIndex needs the header,
            // so this order is required.
            tags = new MapTags(br, index);
            bitm = new BitmapDecoder();
            br.Close();
        }
    }
    /// <summary>
    /// The four values are read in order from offset 16. metaSize and nonRawSize are also updated
    /// in memory by the slot methods when they rewrite offsets 24 and 28.
    /// </summary>
    public class MapHeader
    {
        public int indexOffset, metaStart, metaSize, nonRawSize;

        public MapHeader(BinaryReader br)
        {
            // The value read at 16 is the index offset, and the next value is added to it to give
            // metaStart.
            br.BaseStream.Position = 16;
            indexOffset = br.ReadInt32();
            // The meta region starts right after the index
            metaStart = indexOffset + br.ReadInt32();
            metaSize = br.ReadInt32();
            nonRawSize = br.ReadInt32();
        }
    }
    /// <summary>
    /// Works out the two values that turn stored addresses into file offsets. primaryMagic is used
    /// only for the index, and secondaryMagic is used for tag meta.
    /// </summary>
    public class MapIndex
    {
        public int offsetOfObjectIndex, objectCount, secondaryMagic;

        public MapIndex(BinaryReader br, MapHeader header)
        {
            br.BaseStream.Position = header.indexOffset;
            // The first value is the memory address of the tag-type list behind this 32-byte header
            int primaryMagic = br.ReadInt32() - (header.indexOffset + 32);
            // Skips 4 bytes to the address of the tag table.
            br.BaseStream.Position += 4;
            offsetOfObjectIndex = br.ReadInt32() - primaryMagic;
            br.BaseStream.Position += 12;
            // After skipping 12 more bytes, this reads the tag count at indexOffset+24.
            objectCount = br.ReadInt32();
            // Tag 0's meta starts the meta region
            br.BaseStream.Position = offsetOfObjectIndex + 8;
            // Tag 0's raw meta offset, minus metaStart, gives the value that maps any meta address
            // to its file offset.
            secondaryMagic = br.ReadInt32() - header.metaStart;
        }
    }
    /// <summary>
    /// Reads the tag table into an array that has one entry for each tag in the index.
    /// </summary>
    public class MapTags
    {
        public Tag[] tagsList;

        public MapTags(BinaryReader br, MapIndex index)
        {
            tagsList = new Tag[index.objectCount];
            br.BaseStream.Position = index.offsetOfObjectIndex;
            for (int i = 0; i < tagsList.Length; i++)
            {
                // The class is stored as a little-endian int, so its letters stand reversed
                char[] type = Encoding.ASCII.GetChars(br.ReadBytes(4));
                // For example, stored bytes that spell the class backwards come out in reading
                // order after the reversal.
                Array.Reverse(type);
                tagsList[i].Type = new string(type);
                tagsList[i].Ident = br.ReadInt32();
                tagsList[i].RawMetaOffset = br.ReadInt32();
                // Converts the stored address into a file position using the index's
                // secondaryMagic.
                tagsList[i].MetaOffset = tagsList[i].RawMetaOffset - index.secondaryMagic;
                tagsList[i].MetaSize = br.ReadInt32();
            }
        }
        /// <summary>
        /// A linear search for the first tag whose Ident equals id. It returns -1 when no tag
        /// matches.
        /// </summary>
        public int FindTagIndexByID(int id)
        {
            for (int i = 0; i < tagsList.Length; i++) if (tagsList[i].Ident == id) return i;
            return -1;
        }
    }
}
