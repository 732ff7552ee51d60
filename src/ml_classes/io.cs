using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ml_classes
{
    /// <summary>
    /// Reading of MLV files. Every block starts with a 4-byte tag and a little-endian uint32 with
    /// the whole block's size; every block but MLVI then has a uint64 timestamp.
    /// </summary>
    public static class io
    {
        public static Boolean isMLV(string path)
        {
            if (!File.Exists(path))
                return false;
            using (FileStream f = File.OpenRead(path))
            {
                byte[] magic = new byte[4];
                return f.Read(magic, 0, 4) == 4 && Encoding.ASCII.GetString(magic) == "MLVI";
            }
        }

        public static void setFileinfoData(string path, filedata fileData)
        {
            fileData.fileName = Path.GetFullPath(path);
            fileData.sourcePath = Path.GetDirectoryName(fileData.fileName);
            fileData.fileNameOnly = Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Lists the blocks of the file from offset 0. The walk ends at the end of the file, or at
        /// a block whose size is below 8 or runs past the end of the file (a cut-off recording).
        /// </summary>
        public static void createMLVBlockList(string path, raw raw)
        {
            List<Blocks.mlvBlock> list = new List<Blocks.mlvBlock>();
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                long length = r.BaseStream.Length;
                long offset = 0;
                int fileNo = 0;
                while (offset + 8 <= length)
                {
                    r.BaseStream.Position = offset;
                    string tag = Encoding.ASCII.GetString(r.ReadBytes(4));
                    UInt32 size = r.ReadUInt32();
                    if (size < 8 || offset + size > length)
                        break;

                    UInt64 timestamp = 0;
                    if (tag == "MLVI")
                    {
                        // fileNum of the header: 0 for NAME.MLV, 1 for NAME.M00, ...
                        if (size >= 26)
                        {
                            r.BaseStream.Position = offset + 24;
                            fileNo = r.ReadUInt16();
                        }
                    }
                    else if (size >= 16)
                        timestamp = r.ReadUInt64();

                    list.Add(new Blocks.mlvBlock { blockTag = tag, blockLength = size, timestamp = timestamp, fileOffset = offset, fileNo = fileNo });
                    offset += size;
                }
            }
            raw.MLVBlocks = list;
            Blocks.mlvBlockList = list;
        }

        public static void getMLVAttributes(string path, List<Blocks.mlvBlock> list, raw raw)
        {
            raw.VIDFBlocks = list.Where(x => x.blockTag == "VIDF").ToList();
            raw.AUDFBlocks = list.Where(x => x.blockTag == "AUDF").ToList();
        }

        /// <summary>
        /// Returns a new array with the block's bytes, read from its file.
        /// </summary>
        public static byte[] readMLVBlock(Blocks.mlvBlock block, raw raw)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(raw.data.fileData.fileName)))
            {
                r.BaseStream.Position = block.fileOffset;
                return r.ReadBytes((int)block.blockLength);
            }
        }
    }
}
