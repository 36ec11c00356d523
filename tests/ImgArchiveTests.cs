using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BranoZa
{
    public sealed class ImgArchiveTests
    {
        [Fact]
        public void AWrittenArchiveReadsBack()
        {
            using (TestGame game = new TestGame())
            {
                ImgArchive archive = ImgArchive.Read(game.Samp("custom.img"));
                archive.Upsert("a.dff", TestGame.Chunk(0x10));
                archive.Upsert("b.txd", new byte[3000]);
                archive.WriteAtomic(game.Samp("custom.img"));

                ImgArchive read = ImgArchive.Read(game.Samp("custom.img"));
                Assert.Equal(new[] { "a.dff", "b.txd" }, read.Entries.Select(e => e.Name).ToArray());
                Assert.Equal(new[] { 2048, 4096 }, read.Entries.Select(e => e.Data.Length).ToArray());
                Assert.Equal(TestGame.Chunk(0x10), read.Entries[0].Data.Take(20).ToArray());
            }
        }

        [Fact]
        public void OtherVersionsAndLongNamesAreRefused()
        {
            using (TestGame game = new TestGame())
            {
                string old = game.Write("old.img", Encoding.ASCII.GetBytes("VER1\0\0\0\0"));
                Assert.Throws<InvalidDataException>(() => ImgArchive.Read(old));
                ImgArchive archive = ImgArchive.Read(game.Samp("custom.img"));
                Assert.Throws<InvalidDataException>(() => archive.Upsert("a_name_of_twenty_four.df", new byte[1]));
            }
        }
    }
}
