/*
 * Plain container with no behaviour: it groups a data object, a double array of stripe values with
 * its flag, and four block lists.
 */
using System;
using System.Collections.Generic;
using static ml_classes.Blocks;

namespace ml_classes
{
    public class raw
    {
        public data data { get; set; }
        public double[] verticalStripes { get; set; }
        public Boolean verticalBandingNeeded { get; set; }

        public List<mlvBlock> MLVBlocks { get; set; }
        /// <summary>
        /// Unlike the other three lists, this one holds rawBlock items rather than mlvBlock items.
        /// </summary>
        public List<rawBlock> RAWBlocks { get; set; }
        public List<mlvBlock> VIDFBlocks { get; set; }
        public List<mlvBlock> AUDFBlocks { get; set; }
    }
}
