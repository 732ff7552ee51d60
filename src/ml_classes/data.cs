/*
 * Holds settable references to metadata, file, thread, lens and audio objects; each starts null.
 */
namespace ml_classes
{
    public class data
    {
        public metadata metaData { get; set; }
        public filedata fileData { get; set; }
        public threaddata threadData { get; set; }
        public lensdata lensData { get; set; }
        public audiodata audioData { get; set; }
    }
}
