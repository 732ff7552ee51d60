/*
 * Tests io against MLV files built byte by byte in a temporary folder that each test instance
 * creates and deletes. Helpers assemble blocks from a tag, size, timestamp and patterned payload,
 * join them into a file, and run setFileinfoData, createMLVBlockList and getMLVAttributes in that
 * order. The tests check tags, sizes, offsets, timestamps and file numbers, check that a block
 * read is an independent copy, and check that non-MLV input or a broken block ends detection or
 * the walk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ml_classes.Tests
{
    public class ioTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps folders apart; xUnit builds a new instance for each test,
        /// so the constructor and Dispose run around every test.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), "mlvdiag-" + Guid.NewGuid().ToString("N"));

        public ioTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // One block: tag, size, then (all but MLVI) the timestamp, then a payload of distinct bytes.
        static byte[] block(string tag, UInt64 timestamp, int size)
        {
            byte[] b = new byte[size];
            // Filling every byte first gives the payload a varying pattern; the tag, size and
            // timestamp then overwrite the first 8 or 16 bytes.
            for (int i = 0; i < size; i++)
                b[i] = (byte)(i * 7 + tag[0]);
            Encoding.ASCII.GetBytes(tag).CopyTo(b, 0);
            BitConverter.GetBytes((UInt32)size).CopyTo(b, 4);
            if (tag != "MLVI")
                BitConverter.GetBytes(timestamp).CopyTo(b, 8);
            return b;
        }

        static byte[] header(UInt16 fileNum)
        {
            // 52 bytes leaves room for the uint16 at offset 24, which createMLVBlockList reads
            // only from headers of at least 26 bytes.
            byte[] b = block("MLVI", 0, 52);
            BitConverter.GetBytes(fileNum).CopyTo(b, 24);
            return b;
        }

        string write(string name, params byte[][] blocks)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, blocks.SelectMany(x => x).ToArray());
            return path;
        }

        // The calls in the order of MainWindow.dragDropData.
        static raw load(string path)
        {
            raw importRaw = new raw { data = new data { fileData = new filedata() } };
            io.setFileinfoData(path, importRaw.data.fileData);
            // createMLVBlockList sets the static Blocks.mlvBlockList that the next call reads, so
            // this order is required.
            io.createMLVBlockList(path, importRaw);
            io.getMLVAttributes(path, Blocks.mlvBlockList, importRaw);
            return importRaw;
        }

        [Fact]
        public void listsEveryBlockOfAChunk()
        {
            string path = write("REC.M00", header(1), block("RAWI", 10, 180), block("WAVI", 11, 32),
                block("NULL", 0, 20), block("VIDF", 500, 100), block("AUDF", 501, 60), block("VIDF", 600, 100));

            Assert.True(io.isMLV(path));
            raw r = load(path);

            Assert.Equal(dir, r.data.fileData.sourcePath);
            Assert.Equal("REC", r.data.fileData.fileNameOnly);
            Assert.Equal(new[] { "MLVI", "RAWI", "WAVI", "NULL", "VIDF", "AUDF", "VIDF" }, r.MLVBlocks.Select(x => x.blockTag));
            Assert.Equal(new UInt32[] { 52, 180, 32, 20, 100, 60, 100 }, r.MLVBlocks.Select(x => x.blockLength));
            // Offsets are running sums of sizes: 0, 52, 52+180=232, 232+32=264, 264+20=284,
            // 284+100=384, 384+60=444.
            Assert.Equal(new Int64[] { 0, 52, 232, 264, 284, 384, 444 }, r.MLVBlocks.Select(x => x.fileOffset));
            // MLVI gets no timestamp read and keeps 0, while the NULL block was written with 0.
            Assert.Equal(new UInt64[] { 0, 10, 11, 0, 500, 501, 600 }, r.MLVBlocks.Select(x => x.timestamp));
            // The header's file number 1 carries over to every block after it.
            Assert.All(r.MLVBlocks, x => Assert.Equal(1, x.fileNo));
            Assert.Equal(new Int64[] { 284, 444 }, r.VIDFBlocks.Select(x => x.fileOffset));
            Assert.Equal(new Int64[] { 384 }, r.AUDFBlocks.Select(x => x.fileOffset));
        }

        [Fact]
        public void readsABlocksOwnBytesIntoANewArray()
        {
            byte[] wavi = block("WAVI", 11, 32);
            string path = write("REC.MLV", header(0), block("RAWI", 10, 180), wavi, block("VIDF", 500, 100));
            raw r = load(path);

            // Index 2 is the WAVI block at offset 232.
            byte[] read = io.readMLVBlock(r.MLVBlocks[2], r);
            Assert.Equal(wavi, read);
            // Changing the returned array leaves a second read unchanged, since each call fills a
            // new array from the file.
            read[0] = 0x2e;
            Assert.Equal(wavi, io.readMLVBlock(r.MLVBlocks[2], r));
        }

        [Fact]
        public void skipsWhatIsNoMLVAndStopsAtABrokenBlock()
        {
            Assert.False(io.isMLV(write("notes.txt", Encoding.ASCII.GetBytes("MLV? no"))));
            // Two bytes are fewer than the four-byte magic.
            Assert.False(io.isMLV(write("short.MLV", Encoding.ASCII.GetBytes("ML"))));
            // A folder fails File.Exists, so no read is tried.
            Assert.False(io.isMLV(dir));
            Assert.False(io.isMLV(Path.Combine(dir, "missing.MLV")));

            // The file is 52+100+60=212 bytes; this block starts at 152 and claims 100 bytes, and
            // 252 > 212 stops the walk before it.
            byte[] cut = block("VIDF", 700, 100).Take(60).ToArray();
            raw r = load(write("CUT.M01", header(2), block("VIDF", 600, 100), cut));
            Assert.Equal(new[] { "MLVI", "VIDF" }, r.MLVBlocks.Select(x => x.blockTag));

            byte[] tooSmall = block("AUDF", 0, 16);
            // A size of 4 is below 8, so the walk stops here and the valid VIDF after it is never
            // listed.
            BitConverter.GetBytes((UInt32)4).CopyTo(tooSmall, 4);
            r = load(write("SMALL.MLV", header(0), tooSmall, block("VIDF", 600, 100)));
            Assert.Equal(new[] { "MLVI" }, r.MLVBlocks.Select(x => x.blockTag));
        }
    }
}
