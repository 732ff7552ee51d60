namespace ml_classes
{
    public class filedata
    {
        /// <summary>
        /// Full path of the file, from which io.readMLVBlock reads the blocks.
        /// </summary>
        public string fileName { get; set; }
        /// <summary>
        /// Folder of the file, without a trailing separator.
        /// </summary>
        public string sourcePath { get; set; }
        public string fileNameOnly { get; set; }
    }
}
