/*
 * Opens a TestMap file with Map and checks the tag count, the tag types in order, the secondary
 * magic, where meta starts, tag 1's meta offset after tag 0's meta, and FindTagIndexByID,
 * including -1 for an unknown ID.
 */
using Xunit;

namespace Menu_Menu_Menu.Tests
{
    public class MapTests
    {
        [Fact]
        public void OpensHeaderIndexAndTags()
        {
            string path = TestMap.Write();
            Map map = new Map(path);
            System.IO.File.Delete(path);
            Assert.Equal(6, map.index.objectCount);
            Assert.Equal(new[] { "matg", "bitm", "bitm", "sbsp", "bitm", "bitm" }, System.Array.ConvertAll(map.tags.tagsList, t => t.Type));
            Assert.Equal(TestMap.Magic, map.index.secondaryMagic);
            // index at 2560 + 164 bytes, then tag 0's 27964 bytes of meta
            Assert.Equal(2724, map.header.metaStart);
            Assert.Equal(2724 + 27964, map.tags.tagsList[1].MetaOffset);
            Assert.Equal(4, map.tags.FindTagIndexByID(1004));
            Assert.Equal(-1, map.tags.FindTagIndexByID(999));
        }
    }
}
