using System;
using System.Collections.Generic;

namespace ml_classes
{
    /// <summary>
    /// The blocks of an MLV file. mlvBlockList is the list that io.createMLVBlockList built last.
    /// </summary>
    public class Blocks
    {
        public class mlvBlock
        {
            public string blockTag { get; set; }
            public UInt32 blockLength { get; set; }
            public UInt64 timestamp { get; set; }
            public Int64 fileOffset { get; set; }
            public int fileNo { get; set; }
        }

        public class rawBlock
        {
        }

        public static List<mlvBlock> mlvBlockList { get; set; }
    }
}
