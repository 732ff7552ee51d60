/*
 * Loads dropped MLV files on a background task, lists every block of each file in one ListView,
 * and shows a colored hex, decimal and text preview of a selected block using a per-tag table of
 * field widths. A drop starts a 20 ms timer that animates the progress bar, while a task parses
 * each file through the io helpers, adds its rows on the UI thread and appends the parsed file to
 * rawFiles. Rows and rawFiles share one order, so selection maps a row index back to a file and a
 * block. The minimal save reads only the first loaded file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using ml_classes;
using System.Windows.Threading;

namespace mlvdiag
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Publics 
        public class lvItem // Items in the block list
        {
            /// <summary>
            /// All values are preformatted strings filled in dragDropData: pos is a running row
            /// number, offset is the file offset as 8 hex digits and size is the block length in
            /// decimal.
            /// </summary>
            public string pos { get; set; }
            public string type { get; set; }
            public string timestamp { get; set; }
            public string file { get; set; }
            public string offset { get; set; }
            public string size { get; set; }
        }

        /// <summary>
        /// order lists the byte widths of consecutive fields from the start of a block; the
        /// previews read only desc and order, coloring one field per width.
        /// </summary>
        public class mlvBlockDesc   
        {
            public string type { get; set; }
            public byte[] order { get; set; }
            public string desc { get; set; }
            public string[] chunkDesc { get; set; }
        }

        // Privates
        string version;

        /// <summary>
        /// Drives the looping progress bar while dropped files are parsed; started in
        /// _blockList_Drop and stopped at the end of dragDropData.
        /// </summary>
        DispatcherTimer progressDragDrop = new DispatcherTimer();

        /// <summary>
        /// Field colors are chosen by field index modulo 15, so the 16th field of a block reuses
        /// the color of the first.
        /// </summary>
        System.Windows.Media.SolidColorBrush[] markColors;

        /// <summary>
        /// Looked up by the 4-character block tag when a row is selected; a tag with no entry here
        /// makes that lookup throw.
        /// </summary>
        List<mlvBlockDesc> typeDesc = new List<mlvBlockDesc>();

        /// <summary>
        /// One parsed file per loaded MLV, in load order, which is also the order of its rows in
        /// _blockList.
        /// </summary>
        List<raw> rawFiles = new List<raw>();

        public MainWindow() // Initialize
        {
            InitializeComponent();   // init the Form   

            // Copied into each file's metadata in dragDropData as well as shown in the title.
            version = "1.0.0";
            _title.Text = "mlvdiag " + version;

            progressDragDrop.Tick += new EventHandler(progressDragDrop_Tick);
            // Each tick raises the bar by 1 modulo 100, so at 20 ms a full sweep takes about 2
            // seconds.
            progressDragDrop.Interval = new TimeSpan(0, 0, 0, 0, 20);

            // A zero size hides the bar until a drop shows it at 200 by 12.
            _dragDropProgressBar.Height = 0;
            _dragDropProgressBar.Width = 0;

            markColors = new System.Windows.Media.SolidColorBrush[]{
                                Brushes.White, 
                                Brushes.Yellow, 
                                Brushes.LightCoral, 
                                Brushes.Aquamarine, 
                                Brushes.LightPink,
                                Brushes.LightGray,
                                Brushes.LightGoldenrodYellow,
                                Brushes.LightGreen,
                                Brushes.AntiqueWhite,
                                Brushes.PowderBlue,
                                Brushes.Pink,
                                Brushes.Khaki,
                                Brushes.PaleGoldenrod,
                                Brushes.Linen,
                                Brushes.White,
                                Brushes.BurlyWood,
                                Brushes.LightGray
                                };
           
            // Widths add up to 52 bytes here; bytes of the block past the summed widths are shown
            // uncolored in the hex and text previews.
            typeDesc.Add(new mlvBlockDesc { type = "MLVI",
                  order = new byte[] { 4, 4, 8, 8, 2, 2, 4, 2, 2, 4, 4, 4, 4 },
                  desc = "MLV Header",
                  chunkDesc = new string[] { "filemagic", "blockSize", "versionString", "fileGUID", "fileNum", "fileCount", "fileFlags", "videoClass", "audioClass", "videoFrameCount", "audioFrameCount", "sourceFPSnom", "sourceFPSdenom" } });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "RAWI",
                    order = new byte[] { 4, 4, 8,   2,       2 },
                    desc = "old RAW Header",
                    chunkDesc = new string[] { "filemagic", "blockSize", "versionString", "fileGUID", "fileNum", "fileCount", "fileFlags", "videoClass", "audioClass", "videoFrameCount", "audioFrameCount", "sourceFPSnom", "sourceFPSdenom" } });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "WAVI",
                    order = new byte[] { 4,   4, 8,     2,    2,           4,              4,          2,          2 },
                    desc = "Audio Header",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "format", "channels", "samplingrate", "bytes/second", "blockAlign", "bits/sample" } });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "EXPO",
                    order = new byte[] { 4,   4, 8,     4,      4,          4,                  4,          8},
                    desc = "Exposure Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "isomode", "isovalue",  "isoanalog", "digitalGain", "shutterValue" } });
            // The two 32-byte widths show lens name and serial each as one colored run rather than
            // splitting them.
            typeDesc.Add(new mlvBlockDesc { 
                    type = "LENS",
                    order = new byte[] { 4,   4, 8,        2,        2,           2,          1,              1,                  4,          4,            32,       32  },
                    desc = "Lens Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "focalLength", "focalDist", "aperture", "stabilizerMode", "autofocusMode", "flags", "lensID", "lensName", "lensSerial" } });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "RTCI",
                    order = new byte[] { 4,   4, 8 ,      2,     2,        2,       2,      2 ,          2,         2,        2,          2,          2,          2,          8},
                    desc = "Clockdata",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp2", "tm_sec", "tm_min", "tm_hour", "tm_mday", "tm_mon", "tm_year", "tm_wday", "tm_yday", "tm_isdst", "tm_gmtoff", "tm_zone"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "IDNT",
                    order = new byte[] { 4,   4, 8 ,    32,       4,              32 },
                    desc = "Identification Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "cameraName", "cameraModel", "cameraSerial"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type="INFO",
                    order = new byte[] { 4,   4, 8},
                    desc = "User definable Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "data"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "NULL",
                    order = new byte[] { 4,   4, 8},
                    desc = "Alignment Fill",
                    chunkDesc = new string[] { "blocktype", "blockSize"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "ELVL",
                    order = new byte[] { 4,   4, 8,     4,      4 },
                    desc = "Electronic Level Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "roll", "pitch"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "WBAL",
                    order = new byte[] { 4,   4, 8,   4,        4,      4,           4,           4,       4,         4 },
                    desc = "White Balance Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "wb_mode", "kelvin", "wbgain_r", "wbgain_g", "wbgain_b", "wbs_gm", "wbs_ga"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "STYL",
                    order = new byte[] { 4,   4, 8,     4,        4,       4,         4,          4,          16 },
                    desc = "Picturestyle Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "picStyleId", "contrast", "sharpness", "saturation", "colortone", "picStyle"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type = "MARK",
                    order = new byte[] { 4,   4, 8 ,    4 },
                    desc = "Marker Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "type"} });
            // Widths sum to 32 bytes, so in a 256-byte preview the remaining 224 bytes of frame
            // data appear as one white trailing run.
            typeDesc.Add(new mlvBlockDesc { 
                    type = "VIDF",
                    order = new byte[] { 4,   4, 8 ,     4,       2,      2,      2,      2 ,     4 },
                    desc = "Videoframe",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "framenumber", "cropPosX", "cropPosY", "panPosX", "panPosY", "frameSpace", "frameData"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type="AUDF",
                    order = new byte[] { 4,   4, 8 ,     4 ,      4 },
                    desc = "Audiochunk",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "framenumber", "frameSpace", "frameData"} });
            typeDesc.Add(new mlvBlockDesc { 
                    type="DISO",
                    order = new byte[] { 4,   4, 8 ,     4 ,      4 },
                    desc = "Dual ISO Data",
                    chunkDesc = new string[] { "blocktype", "blockSize", "timestamp", "dualMode", "isoValue"} });
        }

        /// <summary>
        /// Only file drops are handled; the parse runs on a pool task so the window keeps
        /// repainting the progress bar meanwhile.
        /// </summary>
        private void _blockList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                _dragDropProgressBar.Height = 12;
                _dragDropProgressBar.Width = 200;
                progressDragDrop.Start();

                String[] files = (String[])(e.Data.GetData(DataFormats.FileDrop));

                Task.Factory.StartNew(() => dragDropData(files));
            }
        }
        private void dragDropData(string[] files)
        {
            // The block rows and rawFiles follow this sorted order, which the row-to-file mapping
            // in _blockList_SelectionChanged relies on.
            Array.Sort(files);             // Just to get the right blocklist output

            // Starts at 0 on each call, so rows from a later drop are numbered from 0 again while
            // rawFiles keeps growing.
            int pos = 0;

            foreach (String element in files)
                try
                {
                    // Paths that io.isMLV rejects are skipped without a message.
                    if (io.isMLV(element) == true)
                    {
                        raw importRaw = new raw();
                        data fileData = new data();

                        // All sub-objects are created before the io calls below, which fill them
                        // in.
                        fileData.metaData = new metadata();
                        fileData.fileData = new filedata();
                        fileData.threadData = new threaddata();
                        fileData.lensData = new lensdata();
                        fileData.audioData = new audiodata();

                        fileData.metaData.version = version;

                        importRaw.data = fileData;
                        importRaw.data.metaData.isMLV = true;

                        // These three io calls run in this order on the same importRaw; the rows
                        // are built from importRaw.MLVBlocks only after they finish.
                        io.setFileinfoData(element, importRaw.data.fileData);
                        io.createMLVBlockList(element, importRaw);
                        io.getMLVAttributes(element, Blocks.mlvBlockList, importRaw);

                        // Invoke blocks until the UI thread has added the rows, so pos is updated
                        // before the next file is parsed and ListView items are only touched on
                        // their own thread.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            foreach (var item in importRaw.MLVBlocks)
                            {
                                var it = new lvItem();
                                it.pos = (pos++).ToString();
                                it.type = item.blockTag;
                                it.file = item.fileNo.ToString();
                                it.timestamp = item.timestamp.ToString();
                                // Formatted as 8 uppercase hex digits, e.g. an offset of 4096
                                // shows as 00001000.
                                it.offset = item.fileOffset.ToString("X8");
                                it.size = item.blockLength.ToString();
                                _blockList.Items.Add(it);
                            }
                        }));

                        // rawFiles is only added to here. The minimal save uses its first entry; a
                        // preview uses the entry that holds the selected row.
                        rawFiles.Add(importRaw);

                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be read is reported and skipped, so the timer still stops
                    // and the remaining files are still loaded.
                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(this, element + ": " + ex.Message, "mlvdiag")));
                }

            // Runs after every path has been tried, including ones whose parse failed in the catch
            // above.
            progressDragDrop.Stop();
            this.Dispatcher.Invoke(new Action(() =>
                {
                    _dragDropProgressBar.Height = 0;
                    _dragDropProgressBar.Width = 0;
                    // The save button stays disabled when no dropped file produced any rows.
                    if (_blockList.Items.Count > 0)
                        _saveMinimal.IsEnabled = true;
                }));
        }

        /// <summary>
        /// No handling is attached to this click.
        /// </summary>
        private void _blockList_Click(object sender, RoutedEventArgs e)
        {
        }

        private void _exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Lets the window be moved by dragging it with the left mouse button.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// The task only dispatches back to the UI thread, so the bar update itself runs there.
        /// </summary>
        private void progressDragDrop_Tick(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() => draggedProgress());
        }
        public void draggedProgress()
        {
            int value = 0;
            this.Dispatcher.Invoke(new Action(() =>
                {
                    value = (int)_dragDropProgressBar.Value;
                    // Wraps around, e.g. 99 becomes 0, so the bar loops instead of stopping at
                    // full.
                    value = (value+1) % 100;
                    _dragDropProgressBar.Value = value;
                    _dragDropProgressBar.InvalidateVisual();
                }));
        }


        private void _blockList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rows are listed in the order of rawFiles, so each file's block count is taken off
            // the row index until it falls inside file f's blocks.
            int pos = (sender as ListView).Items.IndexOf((sender as ListView).SelectedItems[0]);
            int f = 0;
            // With files of 10 and 5 blocks, row 12 becomes block 2 of file 1: 12 >= 10, so pos =
            // 2 and f = 1, then 2 < 5 ends the loop.
            while (pos >= rawFiles[f].MLVBlocks.Count)
                pos -= rawFiles[f++].MLVBlocks.Count;
            // Reading the selected block
            String type = rawFiles[f].MLVBlocks[pos].blockTag;
            Byte[] buffer;
            Byte[] buffer2;
       
            string b = "", s = "", d = "";
            // Reads the whole selected block from its file, headers included; only up to the first
            // 256 bytes are previewed.
            buffer = io.readMLVBlock(rawFiles[f].MLVBlocks[pos], rawFiles[f]);
            // Blocks longer than 256 bytes are cut to a 256-byte preview buffer.
            if (buffer.Length <= 256)
                buffer2 = buffer;
            else
            {
                buffer2 = new byte[256];
                Array.Copy(buffer, 0, buffer2, 0, 256);
            }

            // First throws InvalidOperationException when no typeDesc entry has this tag.
            mlvBlockDesc blockstructure = typeDesc.Where(x => x.type == type).First();

            _typeDesc.Text = blockstructure.desc;
            byte[] widths = blockstructure.order;

            _prevHex.Document.Blocks.Clear();
            _prevStr.Document.Blocks.Clear();
            _prevDec.Document.Blocks.Clear();
            Paragraph p = new Paragraph();
            Paragraph sp = new Paragraph();
            Paragraph dp = new Paragraph();

            // Split Previews
            // HEX Preview
            b = ""; s = ""; d = "";
            // j is the byte offset of the current field in buffer2 and l its field index, which
            // picks the color.
            int j = 0;
            int l = 0;
            foreach (byte len in widths)
            {
                // Skip and Take yield fewer bytes, or none, when a field runs past the end of
                // buffer2, so short blocks give short or empty runs.
                b = BitConverter.ToString(buffer2.Skip(j).Take(len).ToArray()).Replace("-", " ");
                p.Inlines.Add(new Run(b + " ") { Background = markColors[l++ % 15], ToolTip = "" });
                j += len;
            }
            // Bytes past the described fields are shown in one white run; 256 - j works because
            // buffer2 never exceeds 256 bytes.
            if (buffer2.Length > j)
            {
                b = BitConverter.ToString(buffer2.Skip(j).Take(256 - j).ToArray()).Replace("-", " ");
                p.Inlines.Add(new Run(b + " ") { Background = Brushes.White, ToolTip = "" });
            }
            
                _prevHex.Document.Blocks.Add(p);

            // Dec Preview
            j = 0;
            l = 0;
          
            foreach (byte len in widths)
            {
                // The first field, the 4-byte tag, is left out of the decimal view, but l still
                // advances so colors stay matched with the hex view.
                if (j > 0) // don't show the block descriptor
                {
                    if (len == 1)
                    {
                        d = buffer2[j].ToString();
                    }
                    if (len == 2)
                    {
                        // BitConverter reads in the machine's byte order, which gives
                        // little-endian values on little-endian hosts.
                        d = BitConverter.ToUInt16(buffer2.Skip(j).Take(len).ToArray(), 0).ToString();
                    }
                    if (len == 4)
                    {
                        d = BitConverter.ToUInt32(buffer2.Skip(j).Take(len).ToArray(), 0).ToString();
                    }
                    if (len == 8)
                    {
                        d = BitConverter.ToUInt64(buffer2.Skip(j).Take(len).ToArray(), 0).ToString();
                    }
                    // Only one zero is added: "5" becomes "05" and "42" becomes "042", while
                    // longer values are unchanged.
                    if (d.Length < 3)
                        d = "0" + d;
                    // Each value goes on its own line with the same color index as its hex field,
                    // so the two views match by color.
                    dp.Inlines.Add(new Run(d + '\r') { Background = markColors[l % 15], ToolTip = "" });
                }
                l++;
                j += len;
            }
            _prevDec.Document.Blocks.Add(dp);
            // Str Preview
           
            j = 0;
            l = 0;
            // This overwrites buffer2 in place, and buffer2 can be the same array that
            // readMLVBlock returned. It must stay after the hex and decimal previews, or they
            // would show the substituted dots. Bytes outside printable ASCII (0x20 to 0x7e)
            // become '.'.
            for (int i = 0; i < buffer2.Length; i++)  // sanitize
            {
                if (buffer2[i] < 0x20 || buffer2[i] > 0x7e)
                    buffer2[i] = 0x2e;
            }
            // After sanitizing, each byte is ASCII and decodes to one character, so the text runs
            // line up byte for byte with the hex runs.
            foreach (byte len in widths)
            {
                 s = Encoding.UTF8.GetString(buffer2.Skip(j).Take(len).ToArray());
                 sp.Inlines.Add(new Run(s) { Background = markColors[l++ % 15], ToolTip = "" });
                 j += len;
            }
            // Same trailing white run as in the hex preview, here with the substituted dots.
            if (buffer2.Length > j)
            {
                    s = Encoding.UTF8.GetString(buffer2.Skip(j).Take(256-j).ToArray());
                    sp.Inlines.Add(new Run(s) { Background = Brushes.White});
            }
        
            _prevStr.Document.Blocks.Add(sp);

        }

        /// <summary>
        /// Builds a small MLV from the first loaded file only: every block except VIDF, AUDF and
        /// NULL is kept in its order, plus the first VIDF and the first AUDF.
        /// </summary>
        private void _saveMinimal_Click(object sender, RoutedEventArgs e)
        {
            bool foundVideo = false;
            bool foundAudio = false;

            // Written next to the source, e.g. a file named clip in folder C:\v gives
            // C:\v\clip.MIN.MLV.
            string filename = rawFiles[0].data.fileData.sourcePath + System.IO.Path.DirectorySeparatorChar + rawFiles[0].data.fileData.fileNameOnly + ".MIN.MLV";
            // Deleting first makes FileMode.Append start from an empty file instead of adding to
            // an earlier save.
            File.Delete(filename);
            FileStream o= new FileStream(filename, FileMode.Append);

            Byte[] buffer;
                foreach (Blocks.mlvBlock b in rawFiles[0].MLVBlocks)
                {
                    if (b.blockTag != "VIDF"
                     && b.blockTag != "AUDF"
                     && b.blockTag != "NULL")
                    {
                        buffer = io.readMLVBlock(b, rawFiles[0]);
                        o.Write(buffer, 0, buffer.Length);
                        
                    }
                    // Only the first video frame is copied; later VIDF blocks are skipped.
                    if (b.blockTag == "VIDF"
                        && foundVideo == false)
                    {
                        foundVideo = true;
                        buffer = io.readMLVBlock(b, rawFiles[0]);
                        o.Write(buffer, 0, buffer.Length);
                    }

                    // Only the first audio chunk is copied; later AUDF blocks are skipped.
                    if (b.blockTag == "AUDF"
                        && foundAudio == false)
                    {
                        foundAudio = true;
                        buffer = io.readMLVBlock(b, rawFiles[0]);
                        o.Write(buffer, 0, buffer.Length);
                    }
                    buffer = null;
                }
                o.Close();
    }

        /// <summary>
        /// No handling is attached to mouse-up in the hex preview.
        /// </summary>
        private void _prevHex_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Moves forward one symbol at a time and counts only positions preceded by text or by
        /// nothing, so pos counts characters and steps over element boundaries.
        /// </summary>
        private static TextPointer GetTextPointAt(TextPointer from, int pos)
        {
            TextPointer ret = from;

            for (int i = 0; i < pos && ret != null; ret = ret.GetPositionAtOffset(1, LogicalDirection.Forward))
            {
                if (ret.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.Text
                 || ret.GetPointerContext(LogicalDirection.Backward) ==
                    TextPointerContext.None)
                    i++;
                // At the end of the document the last valid pointer is returned instead of
                // stepping to null.
                if (ret.GetPositionAtOffset(1, LogicalDirection.Forward) == null)
                    return ret;
            }

            return ret;
        }
        /// <summary>
        /// Highlights the characters from offset to offset + length with the given color and
        /// returns the selected text; both ends come from GetTextPointAt, so offsets are counted in
        /// characters.
        /// </summary>
        internal string Select(RichTextBox rtb, int offset, int length, Color color)
        {
            var selection = rtb.Selection;
            TextPointer start = rtb.Document.ContentStart;
            TextPointer select_start = GetTextPointAt(start, offset);
            TextPointer select_end = GetTextPointAt(start, offset + length);
            selection.Select(select_start, select_end);
            selection.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(color));
            return rtb.Selection.Text;
        }
    }
}
