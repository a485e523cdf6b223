/*
 * Checks MainMenu against a fresh TestMap file per test: loading campaign and multiplayer slots,
 * saving one or all slots, duplicating and deleting a slot, and leaving unloaded a menu whose slot
 * address lies outside the file. Each change is checked by loading the file again. After a
 * duplicate or delete, the size checks confirm that the header's file length and the meta region's
 * end match the file's new length.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Menu_Menu_Menu.Tests
{
    public class MainMenuTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes its own file and Dispose
        /// deletes it.
        /// </summary>
        readonly string path = TestMap.Write();
        public void Dispose() { File.Delete(path); }

        // Slot s of the helper's map (campaign 0 and 1, multiplayer 2 and 3) as Load reads it
        static void AssertSlot(MapSlot ms, int s)
        {
            Assert.Equal(10 + s, ms.Start);
            // TagID is the bitm tag's ID, 1000 plus its index.
            Assert.Equal(1000 + TestMap.bitmTags[s], ms.TagID);
            for (int i = 0; i < 8; i++) Assert.Equal(TestMap.Name(s, i), ms.Names[i]);
            for (int i = 0; i < 8; i++) Assert.Equal(TestMap.Description(s, i), ms.Descriptions[i]);
            Assert.Equal(TestMap.Name(s, 8), ms.mapName);
            Assert.Equal(TestMap.Description(s, 8), ms.mapDescription);
            Assert.Equal(new Size(8, 4), ms.Img.Size);
            // Stored index 0 unswizzles to (0, 0), so that pixel is Pixel(s, 0).
            Assert.Equal(TestMap.Pixel(s, 0), ms.Img.GetPixel(0, 0).ToArgb());
        }
        // After a campaign slot moved the rest: the multiplayer slots load, and the sizes agree with the file
        void AssertMultiplayerAndSizes()
        {
            MainMenu mm = TestMap.Load(path, 1);
            AssertSlot(mm.mapSlots[0], 2);
            AssertSlot(mm.mapSlots[1], 3);
            int length = (int)new FileInfo(path).Length;
            // The header's int at byte 8 must equal the file length, and the meta region must end
            // at the file's end.
            Assert.Equal(length, BitConverter.ToInt32(File.ReadAllBytes(path), 8));
            Assert.Equal(length, mm.map.header.metaStart + mm.map.header.metaSize);
        }

        [Fact]
        public void LoadsCampaignSlots()
        {
            MainMenu mm = TestMap.Load(path, 0);
            Assert.True(mm.Loaded);
            Assert.Equal(2, mm.mapSlots.Length);
            for (int s = 0; s < 2; s++) AssertSlot(mm.mapSlots[s], s);
        }

        [Fact]
        public void LoadsMultiplayerSlots()
        {
            MainMenu mm = TestMap.Load(path, 1);
            Assert.Equal(2, mm.mapSlots.Length);
            for (int s = 2; s < 4; s++)
            {
                MapSlot ms = mm.mapSlots[s - 2];
                AssertSlot(ms, s);
                Assert.Equal(TestMap.Scenario(s), ms.Scenario);
                Assert.Equal(new[] { 20 + s, s, 30 + s }, new[] { ms.End, ms.Locked, ms.TeamOptions });
            }
        }

        [Fact]
        public void SavesOneSlot()
        {
            MainMenu mm = TestMap.Load(path, 0);
            mm.mapSlots[1].Names[3] = "renamed";
            mm.mapSlots[1].mapDescription = "described";
            // The first raw byte is the blue byte of stored texel 0, which is 0 in Pixel(1, 0),
            // hence the | 0x7F checked below.
            mm.mapSlots[1].ImgBuffer[0] = 0x7F;
            mm.SaveMapSlot(1);
            mm = TestMap.Load(path, 0);
            AssertSlot(mm.mapSlots[0], 0);
            Assert.Equal("renamed", mm.mapSlots[1].Names[3]);
            Assert.Equal("described", mm.mapSlots[1].mapDescription);
            Assert.Equal(TestMap.Pixel(1, 0) | 0x7F, mm.mapSlots[1].Img.GetPixel(0, 0).ToArgb());

            // The last campaign slot's save leaves the first multiplayer slot's Start alone
            mm = TestMap.Load(path, 1);
            Assert.Equal(12, mm.mapSlots[0].Start);
            mm.mapSlots[0].Scenario = @"scenarios\new";
            mm.SaveMapSlot(0);
            mm = TestMap.Load(path, 1);
            Assert.Equal(@"scenarios\new", mm.mapSlots[0].Scenario);
            // End keeps the value TestMap wrote, 20 + 2.
            Assert.Equal(22, mm.mapSlots[0].End);
            AssertSlot(mm.mapSlots[0], 2);
            AssertSlot(mm.mapSlots[1], 3);

            // A name too long for its field is refused before anything is written
            byte[] before = File.ReadAllBytes(path);
            mm.mapSlots[1].Start = 99;
            // Names lie 64 bytes apart in TestMap's layout, room for 32 UTF-16 characters.
            mm.mapSlots[1].Names[1] = new string('x', 33);
            Assert.Throws<ArgumentException>(() => mm.SaveMapSlot(1));
            // Start was changed too, and the unchanged bytes show it was not written.
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void SavesAllSlots()
        {
            MainMenu mm = TestMap.Load(path, 0);
            for (int s = 0; s < 2; s++) mm.mapSlots[s].mapName = "all" + s;
            mm.SaveAllChanges();
            mm = TestMap.Load(path, 0);
            for (int s = 0; s < 2; s++) Assert.Equal("all" + s, mm.mapSlots[s].mapName);
            // Fields other than mapName keep what TestMap wrote.
            Assert.Equal(TestMap.Name(1, 0), mm.mapSlots[1].Names[0]);
            Assert.Equal(12, TestMap.Load(path, 1).mapSlots[0].Start);

            // A description too long for its field stops the save before any slot is written
            byte[] before = File.ReadAllBytes(path);
            mm.mapSlots[0].mapName = "unsaved";
            // Descriptions lie 256 bytes apart, room for 128 UTF-16 characters; the mapName change
            // on slot 0 must not reach the file either.
            mm.mapSlots[1].Descriptions[0] = new string('x', 129);
            Assert.Throws<ArgumentException>(() => mm.SaveAllChanges());
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void DuplicatesASlot()
        {
            TestMap.Load(path, 0).DuplicateMapSlot(0);
            MainMenu mm = TestMap.Load(path, 0);
            Assert.Equal(3, mm.Slots);
            AssertSlot(mm.mapSlots[1], 1);
            // The copy of slot 0 comes after the existing slots.
            AssertSlot(mm.mapSlots[2], 0);
            AssertMultiplayerAndSizes();
        }

        [Fact]
        public void DeletesASlot()
        {
            TestMap.Load(path, 0).DeleteMapSlot(0);
            MainMenu mm = TestMap.Load(path, 0);
            Assert.Equal(1, mm.Slots);
            // Slot 1 moves to index 0.
            AssertSlot(mm.mapSlots[0], 1);
            AssertMultiplayerAndSizes();
        }

        [Fact]
        public void LeavesAMenuAddressOutsideTheFileUnloaded()
        {
            byte[] file = File.ReadAllBytes(path);
            // TestMap writes the campaign slot address at menu block + 24; it is replaced by 0.
            BitConverter.GetBytes(0).CopyTo(file, new Map(path).tags.tagsList[0].MetaOffset + 15792 + 24);
            File.WriteAllBytes(path, file);
            MainMenu mm = TestMap.Load(path, 0);
            Assert.False(mm.Loaded);
            Assert.Null(mm.mapSlots);
        }
    }
}
