/*
 * Reads a text log whose records look like "time,key.message" and shows the records whose message
 * contains either search term. buttonOpen_Click groups consecutive matching records by key: each
 * group gets a label in column 0 of BigGrid and a 24-hour bar in column 1, with one tick per
 * matching record. LogAsText_Click lists each matching record on its own row instead. Both
 * handlers first blank rows 3 and up through Cleargridrows, then read the chosen file into a fixed
 * buffer and run the same three-state byte scanner over it. The bar is one shared WriteableBitmap.
 * GetNewBlankBar creates it, WipeBar repaints it, DrawBlackLine and DrawVioletLine stamp ticks
 * into it, and ConvertWriteableBitmapToBitmapImage freezes a copy for each grid row. ClearCell
 * removes one child from a grid cell before another element is placed there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows.Interop;
using System.ServiceModel.Channels;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Diagnostics;
using System.Xml.Linq;
using System.Drawing.Imaging;

namespace WpfHubLog
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The shared bar, 1008 × 83 in Bgra32, created once by GetNewBlankBar. WipeBar and both
        /// tick drawers write into this same object, never replacing it, so imgDynamic, which the
        /// constructor points at it, always shows its current pixels. Grid rows get frozen copies
        /// instead.
        /// </summary>
        private WriteableBitmap myBitmapImage;
        public ObservableCollection<TestItem> Items = new ObservableCollection<TestItem>();
        public ObservableCollection<TestItem> Items2 = new ObservableCollection<TestItem>();
        public ObservableCollection<ImageItem> Images = new ObservableCollection<ImageItem>();
        /// <summary>
        /// A 1000 × 82 Bgra32 bitmap. pixels1 has exactly 1000 × 82 = 82000 entries, one per pixel
        /// at that size, laid out row by row.
        /// </summary>
        WriteableBitmap bar = new WriteableBitmap(1000, 82, 96, 96, PixelFormats.Bgra32, null);
        uint[] pixels1 = new uint[82000];
        /// <summary>
        /// GetNewBlankBar and WipeBar each declare a local array with this same name, so they fill
        /// their own 83664-entry arrays and never this 328-entry field.
        /// </summary>
        uint[] pixels2 = new uint[328];
        /// <summary>
        /// Both click handlers reset this to empty before they scan.
        /// </summary>
        string Tmpstr = "";

        // Keep track of each file put in the temp directory
        static List<string> tmpFiles = new List<string>();

        /// <summary>
        /// The order matters. InitializeComponent creates imgDynamic and BigGrid from the XAML.
        /// GetNewBlankBar must run before the Source assignment, or imgDynamic would receive null
        /// and the tick drawers would have no bitmap to write into.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // MainWindow_Closed has an empty body, so closing the window runs no cleanup of its
            // own.
            Closed += MainWindow_Closed;
            GetNewBlankBar();
            imgDynamic.Source = myBitmapImage;

        }
        /// <summary>
        /// Fills pixels1 with one colour for a 1000 × 82 area, indexing row by row with offset = y
        /// × 1000 + x. The last pixel is therefore 81 × 1000 + 999 = 81999, the final entry. Only
        /// the array is filled; no bitmap is written here.
        /// </summary>
        public void Drawbar()
        {
            for (int x = 0; x < 1000; x++)
            {
                for (int y = 0; y < 82; y++)
                {
                    var pOffset = y * 1000 + x;
                    pixels1[pOffset] = 0xFF98FB98; // pale green
                }

            }
        }
        /// <summary>
        /// Scans the chosen log byte by byte with a three-state parser. State 0 collects the time
        /// up to a comma, state 1 collects the group key up to a full stop, and state 2 collects
        /// the message up to a line feed. Lines whose message contains either search term get a
        /// tick on the current group's bar. When the group key changes, or the data ends, the
        /// finished bar is frozen into column 1 of the next grid row, with its key in column 0.
        /// </summary>
        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            // Fixed 2,000,000-byte buffer. A longer file is cut at this size. L is then capped at
            // the buffer length, so no line feed can be appended below, and a record still open at
            // the cut is never completed or shown.
            byte[] Filebytes = new byte[2000000];
            string Time = "empty";
            string Key = "empty";
            // OldKey keeps "empty" past the first pass, but the first matching record sets it from
            // Key before any comparison uses it. The key-change test is skipped while First is 1.
            string OldKey = "empty";

            string Message = "empty";

            // Str1 and Str2 only decide whether a record matches at all. The raw Search1.Text and
            // Search2.Text are read again further down to pick the tick colour.
            var Str1 = Search1.Text;
            var Str2 = Search2.Text;
            // An empty box takes the other box's term, so that it does not match every line. With
            // both boxes empty, every line still matches.
            if (Str1 == "")
                Str1 = Str2;
            if (Str2 == "")
                Str2 = Str1;

            long L;
            long i = 0;

            int state = 0;
            // First stays 1 until the first matching record has placed its label. Only after that
            // can a key change close a group.
            int First = 1;
            // Grid row for the next group. Rows 0 to 2 are never written, so output starts at row
            // 3 and stops after row 40, allowing at most 38 groups.
            int Row = 3;
            // Blank is 0 only on the first pass of the loop. That pass clears the fields and wipes
            // the bar; from then on Blank stays 1.
            int Blank = 0;
            // A value of 1 draws a black tick. Any other value falls to the violet branch.
            int linetocolor = 0;
            bool gridFull = false;
            // clear the screen
            Tmpstr = "";
            Row = 3;
            // Cleargridrows runs before the dialog opens, so the grid is blanked even when the
            // user cancels.
            Cleargridrows();
            Row = 3;
            var dlg = new Microsoft.Win32.OpenFileDialog();
            // ShowDialog returns true only when a file was chosen. Otherwise the handler ends with
            // the grid already blanked.
            if (dlg.ShowDialog() == true)
            {
                // The using block disposes the stream once parsing and grid updates are done.
                using (Stream stream = dlg.OpenFile())
                {
                    // Seek to the beginning of the stream
                    stream.Seek(0, SeekOrigin.Begin);
                    // Read from the stream
                    stream.Read(Filebytes, 0, Filebytes.Length);

                    // Get length of stream
                    L = Math.Min(stream.Length, Filebytes.Length);
                    // A line feed is added after the data, so that a last line without one is
                    // read too.
                    if (L < Filebytes.Length)
                    {
                        // L points one past the data here, so the line feed goes into the first
                        // unused byte. The check just above keeps this write inside the buffer.
                        Filebytes[L] = 10;
                        L = L + 1;
                    }

                    // The loop stops at the end of the data, or once gridFull is set when the
                    // rows run out.
                    while (i < L && !gridFull)
                    {
                        // Runs once, on the first pass. It replaces the "empty" placeholders with
                        // "" and repaints the shared bar, so ticks left from an earlier scan don't
                        // carry into this one.
                        if (Blank == 0)
                        {
                            Key = "";
                            Time = "";
                            Message = "";
                            WipeBar();
                            Blank = 1;
                        }

                        switch (state)
                        {
                            case 0:
                                {
                                    // Read the time
                                    int ByteVal = Filebytes[i];
                                    i++;
                                    // Byte 44 (comma) ends the time. Only bytes 48 to 58, the ten
                                    // digits and the colon, are kept; spaces, letters and any
                                    // other byte are dropped, so "T13:45:07" becomes "13:45:07". A
                                    // line feed here is skipped as well, so a line with no comma
                                    // runs into the next one and its digits join that line's time.
                                    if (ByteVal == 44)
                                    {
                                        state = 1;
                                    }
                                    else if (ByteVal > 47 && ByteVal < 59)
                                    {
                                        char ch = (char)ByteVal;
                                        Time = Time + ch;
                                    }

                                    break;
                                }
                            case 1:
                                {
                                    int ByteVal = Filebytes[i];
                                    i++;
                                    // Byte 46, the first full stop, ends the key. Every other byte
                                    // joins the key, spaces and line feeds included, so "Pump 2"
                                    // and "Pump 2 " are different keys. A line with no full stop
                                    // merges with the next line until one appears. Later full
                                    // stops belong to the message.
                                    if (ByteVal == 46)
                                    {
                                        state = 2;
                                    }
                                    else
                                    {
                                        char ch = (char)ByteVal;
                                        Key = Key + ch;
                                    }

                                    break;
                                }
                            case 2:
                                {
                                    // Read value
                                    int ByteVal = Filebytes[i];
                                    i++;
                                    // 10 is a line feed, which ends a record. A carriage return
                                    // before it stays at the end of Message.
                                    if (ByteVal == 10)
                                    {
                                        // Only matching records take part in grouping. A record
                                        // that fails this test changes neither OldKey nor the bar.
                                        // So a key with no matching records gets no row, and a key
                                        // that returns after another key starts a new row each
                                        // time: matching keys A, B, A give three rows.
                                        if (Message.Contains(Str1) || Message.Contains(Str2))
                                        {
                                            if (Message.Contains(Search1.Text))
                                                linetocolor = 1; // black
                                            // Tested after Search1, so a line matching both terms
                                            // is coloured by Search2 (violet). An empty Search2
                                            // colours a line only when Search1 is empty too.
                                            // linetocolor keeps its value from the previous match
                                            // when neither test assigns it.
                                            if (Message.Contains(Search2.Text) && (Search2.Text != "" || Search1.Text == ""))
                                                linetocolor = 2; // violet
                                            // A new group key closes the previous group. Its label
                                            // is OldKey, the key the bar was built under, not the
                                            // new Key.
                                            if (String.Compare(Key, OldKey) != 0 && First == 0)
                                            {
                                                // Label for the group that just ended, placed in
                                                // column 0 of the current row. ClearCell first
                                                // removes one child already in that cell, such as a
                                                // blank left there by Cleargridrows.
                                                TextBlock txtblk = new TextBlock();
                                                txtblk.Text = OldKey;
                                                txtblk.FontSize = 14;
                                                txtblk.FontWeight = FontWeights.Bold;
                                                txtblk.Foreground = new SolidColorBrush(Colors.Black);
                                                txtblk.VerticalAlignment = VerticalAlignment.Center;
                                                txtblk.HorizontalAlignment = HorizontalAlignment.Center;
                                                Grid.SetRow(txtblk, Row);
                                                Grid.SetColumn(txtblk, 0);

                                                ClearCell(0, Row);
                                                BigGrid.Children.Add(txtblk);

                                                // OldKey is assigned again after the bar block. Both
                                                // assignments use the same Key, so the next
                                                // comparison is against the group now starting.
                                                OldKey = Key;

                                                // Blank is always 1 at this point, because the first
                                                // pass sets it and it is restored straight after
                                                // WipeBar below. So every key change freezes a bar.
                                                if (Blank == 1)
                                                {
                                                    // Any column-1 child already in this row is removed
                                                    // first, so the bar doesn't sit on top of it. The
                                                    // XAML supplies one for rows 3 to 26, and
                                                    // Cleargridrows refills those it finds.
                                                    foreach (UIElement child in BigGrid.Children)
                                                    {
                                                        if (Grid.GetRow(child) == Row && Grid.GetColumn(child) == 1)
                                                        {
                                                            // Modifying Children while enumerating it would make
                                                            // the next MoveNext throw. The break straight after
                                                            // the Remove keeps this safe.
                                                            BigGrid.Children.Remove(child);
                                                            break;
                                                        }
                                                    }
                                                    Image image1 = new Image();
                                                    // The 1008-pixel bar is shown 1000 units wide, so
                                                    // the Image scales it down slightly (Image stretches
                                                    // uniformly by default).
                                                    image1.Width = 1000;
                                                    // A frozen copy is placed because the shared bitmap
                                                    // is wiped right after this. Adding myBitmapImage
                                                    // itself would make every row show the same, most
                                                    // recent bar.
                                                    image1.Source = ConvertWriteableBitmapToBitmapImage(myBitmapImage);
                                                    Grid.SetRow(image1, Row);
                                                    Grid.SetColumn(image1, 1);
                                                    BigGrid.Children.Add(image1);
                                                    Blank = 0;
                                                    // Wiping after the copy gives the new group an empty
                                                    // bar. The tick for the record that caused the key
                                                    // change is drawn further down, onto this fresh bar,
                                                    // so it belongs to the new group.
                                                    WipeBar();
                                                    Blank = 1;
                                                    Row = Row + 1;
                                                    Message = "";
                                                    // When this triggers, the group whose key caused the
                                                    // change never gets a row. The loop ends before its
                                                    // tick is drawn, and the block after the loop is
                                                    // skipped because gridFull is set.
                                                    if (Row > 40)
                                                    {
                                                        gridFull = true;
                                                        // This break leaves only the foreach-free block and
                                                        // the switch case. gridFull is what actually ends
                                                        // the while loop.
                                                        break;
                                                    }
                                                }
                                                OldKey = Key;
                                            }
                                            // First matching record. There is no earlier group to
                                            // close, so only its label goes into row 3. Its bar is
                                            // placed later, on the next key change or after the
                                            // loop.
                                            if (First == 1)
                                            {
                                                First = 0;
                                                TextBlock txtblk = new TextBlock();
                                                txtblk.Text = Key;
                                                txtblk.FontSize = 14;
                                                txtblk.FontWeight = FontWeights.Bold;
                                                txtblk.Foreground = new SolidColorBrush(Colors.Black);
                                                txtblk.VerticalAlignment = VerticalAlignment.Center;
                                                txtblk.HorizontalAlignment = HorizontalAlignment.Center;
                                                Grid.SetRow(txtblk, Row);
                                                Grid.SetColumn(txtblk, 0);
                                                ClearCell(0, Row);
                                                BigGrid.Children.Add(txtblk);
                                                OldKey = Key;
                                            }
                                            First = 0;
                                            // Time must look like "H:M" or "H". A line whose
                                            // time has no usable hour or minute gets no tick.
                                            if (linetocolor == 1)
                                                DrawBlackLine(Time);
                                            else
                                                DrawVioletLine(Time);
                                            Time = "";
                                            Key = "";


                                        }



                                        // Every line feed resets the fields and returns to state
                                        // 0, whether or not the record matched.
                                        Key = "";
                                        Time = "";
                                        Message = "";
                                        state = 0;
                                    }
                                    else
                                    {
                                        // Each byte becomes one char in the range U+0000 to
                                        // U+00FF. A multi-byte UTF-8 character therefore turns
                                        // into several characters here and won't equal the same
                                        // character typed into a search box.
                                        char ch = (char)ByteVal;
                                        Message = Message + ch;
                                    }

                                    break;
                                }
                        }

                    }
                    // No new key follows the last group, so its label and bar are placed once the
                    // data ends.
                    if (First == 0 && !gridFull)
                    {
                        // OldKey holds the key of the last matching record here, because a key
                        // change sets it before that record's tick is drawn. The bar shown is the
                        // live one, including that group's last tick.
                        TextBlock txtblk = new TextBlock();
                        txtblk.Text = OldKey;
                        txtblk.FontSize = 14;
                        txtblk.FontWeight = FontWeights.Bold;
                        txtblk.Foreground = new SolidColorBrush(Colors.Black);
                        txtblk.VerticalAlignment = VerticalAlignment.Center;
                        txtblk.HorizontalAlignment = HorizontalAlignment.Center;
                        Grid.SetRow(txtblk, Row);
                        Grid.SetColumn(txtblk, 0);
                        ClearCell(0, Row);
                        BigGrid.Children.Add(txtblk);
                        Image image1 = new Image();
                        image1.Width = 1000;
                        image1.Source = ConvertWriteableBitmapToBitmapImage(myBitmapImage);
                        Grid.SetRow(image1, Row);
                        Grid.SetColumn(image1, 1);
                        // Removes one existing child from the bar cell, the same job the foreach
                        // loop does for rows filled during the scan.
                        ClearCell(1, Row);
                        BigGrid.Children.Add(image1);
                    }
                }
            }
        }
        /// <summary>
        /// Blanks columns 0 and 1 of every row from 3 upward before a new scan. Each element found
        /// there is replaced by a single-space TextBlock in the same cell. Matching children are
        /// first gathered into e1 to e27, and any further ones into extra, and only then replaced,
        /// because the Children collection can't be modified while it is being enumerated.
        /// </summary>
        public void Cleargridrows()
        {
            // Row and Col are overwritten with each collected element's own cell before they are
            // used.
            int Row = 0;
            int Col = 0;
            TextBlock txtblk = new TextBlock();
            txtblk.Text = " ";
            txtblk.FontSize = 14;
            txtblk.FontWeight = FontWeights.Bold;
            txtblk.Foreground = new SolidColorBrush(Colors.Black);
            txtblk.VerticalAlignment = VerticalAlignment.Center;
            txtblk.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(txtblk, Row);
            Grid.SetColumn(txtblk, 1);
            // e0 holds the element being replaced in each pass of the two replacement loops.
            UIElement e0 = null;
            UIElement e1 = null;
            UIElement e2 = null;
            UIElement e3 = null;
            UIElement e4 = null;
            UIElement e5 = null;
            UIElement e6 = null;
            UIElement e7 = null;
            UIElement e8 = null;
            UIElement e9 = null;
            UIElement e10 = null;
            UIElement e11 = null;
            UIElement e12 = null;
            UIElement e13 = null;
            UIElement e14 = null;
            UIElement e15 = null;
            UIElement e16 = null;
            UIElement e17 = null;
            UIElement e18 = null;
            UIElement e19 = null;
            UIElement e20 = null;
            UIElement e21 = null;
            UIElement e22 = null;
            UIElement e23 = null;
            UIElement e24 = null;
            UIElement e25 = null;
            UIElement e26 = null;
            UIElement e27 = null;
            // Children past the 27th in a column go here. The replacement loops read them back as
            // extra[i - 27].
            List<UIElement> extra = new List<UIElement>();

            int Count = 0;

            foreach (UIElement child in BigGrid.Children)
            {
                // Only rows 3 and down in column 1 are collected; header rows 0 to 2 are kept. If
                // no such child exists, Count stays 0 and nothing is replaced.
                if (Grid.GetRow(child) > 2 && Grid.GetColumn(child) == 1)
                {
                    // Count chooses the slot: the match counted as 0 goes to e1, the one counted
                    // as 26 goes to e27, and later ones go to extra.
                    switch (Count)
                    {
                        case 0:
                            {
                                e1 = child;
                                break;
                            }
                        case 1:
                            {
                                e2 = child;
                                break;
                            }
                        case 2:
                            {
                                e3 = child;
                                break;
                            }
                        case 3:
                            {
                                e4 = child;
                                break;
                            }
                        case 4:
                            {
                                e5 = child;
                                break;
                            }
                        case 5:
                            {
                                e6 = child;
                                break;
                            }
                        case 6:
                            {
                                e7 = child;
                                break;
                            }
                        case 7:
                            {
                                e8 = child;
                                break;
                            }
                        case 8:
                            {
                                e9 = child;
                                break; 
                            }
                        case 9:
                            {
                                e10 = child;
                                break;
                            }
                        case 10:
                            {
                                e11 = child;
                                break;
                            }
                        case 11:
                            {
                                e12 = child;
                                break;
                            }
                        case 12:
                            {
                                e13 = child;
                                break;
                            }
                        case 13:
                            {
                                e14 = child;
                                break;
                            }
                        case 14:
                            {
                                e15 = child;
                                break;
                            }
                        case 15:
                            {
                                e16 = child;
                                break;
                            }
                        case 16:
                            {
                                e17 = child;
                                break;
                            }
                        case 17:
                            {
                                e18 = child;
                                break;
                            }
                        case 18:
                            {
                                e19 = child;
                                break;
                            }
                        case 19:
                            {
                                e20 = child;
                                break;
                            }
                        case 20:
                            {
                                e21 = child;
                                break;
                            }
                        case 21:
                            {
                                e22 = child;
                                break;
                            }
                        case 22:
                            {
                                e23 = child;
                                break;
                            }
                        case 23:
                            {
                                e24 = child;
                                break;
                            }
                        case 24:
                            {
                                e25 = child;
                                break;
                            }
                        case 25:
                            {
                                e26 = child;
                                break;
                            }
                        case 26:
                            {
                                e27 = child;
                                break;
                            }
                        default:
                            {
                                extra.Add(child);
                                break;
                            }
                    }
                    Count = Count + 1;
                }
            }

            // Children are replaced only after enumeration has finished, so adding and removing
            // here doesn't disturb the foreach above.
            for (int i = 0; i < Count; i++)
            {
                TextBlock txtblk1 = new TextBlock();
                txtblk1.Text = " ";
                txtblk1.FontSize = 14;
                txtblk1.FontWeight = FontWeights.Bold;
                txtblk1.Foreground = new SolidColorBrush(Colors.Black);
                txtblk1.VerticalAlignment = VerticalAlignment.Center;
                txtblk1.HorizontalAlignment = HorizontalAlignment.Center;
                // This row is overwritten below with e0's own row, so i + 3 never decides where
                // the blank goes.
                Grid.SetRow(txtblk1, i + 3);
                Grid.SetColumn(txtblk1, 1);

                // Maps i back to the slot filled in the collection pass: i = 0 reads e1, i = 26
                // reads e27, and i = 27 reads extra[0].
                switch (i)
                {
                    case 0:
                        {
                            e0 = e1;
                            break;
                        }
                    case 1:
                        {
                            e0 = e2;
                            break;
                        }
                    case 2:
                        {
                            e0 = e3;
                            break;
                        }
                    case 3:
                        {
                            e0 = e4;
                            break;
                        }
                    case 4:
                        {
                            e0 = e5;
                            break;
                        }
                    case 5:
                        {
                            e0 = e6;
                            break;
                        }
                    case 6:
                        {
                            e0 = e7;
                            break;
                        }
                    case 7:
                        {
                            e0 = e8;
                            break;
                        }
                    case 8:
                        {
                            e0 = e9;
                            break;
                        }
                    case 9:
                        {
                            e0 = e10;
                            break;
                        }
                    case 10:
                        {
                            e0 = e11;
                            break;
                        }
                    case 11:
                        {
                            e0 = e12;
                            break;
                        }
                    case 12:
                        {
                            e0 = e13;
                            break;
                        }
                    case 13:
                        {
                            e0 = e14;
                            break;
                        }
                    case 14:
                        {
                            e0 = e15;
                            break;
                        }
                    case 15:
                        {
                            e0 = e16;
                            break;
                        }
                    case 16:
                        {
                            e0 = e17;
                            break;
                        }
                    case 17:
                        {
                            e0 = e18;
                            break;
                        }
                    case 18:
                        {
                            e0 = e19;
                            break;
                        }
                    case 19:
                        {
                            e0 = e20;
                            break;
                        }
                    case 20:
                        {
                            e0 = e21;
                            break;
                        }
                    case 21:
                        {
                            e0 = e22;
                            break;
                        }
                    case 22:
                        {
                            e0 = e23;
                            break;
                        }
                    case 23:
                        {
                            e0 = e24;
                            break;
                        }
                    case 24:
                        {
                            e0 = e25;
                            break;
                        }
                    case 25:
                        {
                            e0 = e26;
                            break;
                        }
                    case 26:
                        {
                            e0 = e27;
                            break;
                        }
                    default:
                        {
                            e0 = extra[i - 27];
                            break;
                        }
                }
                Col = Grid.GetColumn(e0);
                Row = Grid.GetRow(e0);
                // ClearCell removes the first child in e0's cell in collection order, which is not
                // necessarily e0. Blanks are appended at the end, so while a cell still holds
                // collected elements, one of those is removed. After the loop every collected
                // element is gone, and each cell keeps the same number of children as before.
                ClearCell(Col, Row);
                Grid.SetRow(txtblk1, Row);
                Grid.SetColumn(txtblk1, Col);
                BigGrid.Children.Add(txtblk1);

            }

            // A second pass does the same for column 0, the group labels. It reuses e1 to e27,
            // which still hold the column-1 elements until they are reassigned here, and extra.
            Count = 0;
            // extra must be emptied before the second pass. Otherwise its indices would still
            // refer to column-1 elements already removed.
            extra.Clear();
            foreach (UIElement child in BigGrid.Children)
            {
                // Column 0 holds group labels from buttonOpen_Click, or key-and-time labels from
                // LogAsText_Click.
                if (Grid.GetRow(child) > 2 && Grid.GetColumn(child) == 0)
                {
                    switch (Count)
                    {
                        case 0:
                            {
                                e1 = child;
                                break;
                            }
                        case 1:
                            {
                                e2 = child;
                                break;
                            }
                        case 2:
                            {
                                e3 = child;
                                break;
                            }
                        case 3:
                            {
                                e4 = child;
                                break;
                            }
                        case 4:
                            {
                                e5 = child;
                                break;
                            }
                        case 5:
                            {
                                e6 = child;
                                break;
                            }
                        case 6:
                            {
                                e7 = child;
                                break;
                            }
                        case 7:
                            {
                                e8 = child;
                                break;
                            }
                        case 8:
                            {
                                e9 = child;
                                break;
                            }
                        case 9:
                            {
                                e10 = child;
                                break;
                            }
                        case 10:
                            {
                                e11 = child;
                                break;
                            }
                        case 11:
                            {
                                e12 = child;
                                break;
                            }
                        case 12:
                            {
                                e13 = child;
                                break;
                            }
                        case 13:
                            {
                                e14 = child;
                                break;
                            }
                        case 14:
                            {
                                e15 = child;
                                break;
                            }
                        case 15:
                            {
                                e16 = child;
                                break;
                            }
                        case 16:
                            {
                                e17 = child;
                                break;
                            }
                        case 17:
                            {
                                e18 = child;
                                break;
                            }
                        case 18:
                            {
                                e19 = child;
                                break;
                            }
                        case 19:
                            {
                                e20 = child;
                                break;
                            }
                        case 20:
                            {
                                e21 = child;
                                break;
                            }
                        case 21:
                            {
                                e22 = child;
                                break;
                            }
                        case 22:
                            {
                                e23 = child;
                                break;
                            }
                        case 23:
                            {
                                e24 = child;
                                break;
                            }
                        case 24:
                            {
                                e25 = child;
                                break;
                            }
                        case 25:
                            {
                                e26 = child;
                                break;
                            }
                        case 26:
                            {
                                e27 = child;
                                break;
                            }
                        default:
                            {
                                extra.Add(child);
                                break;
                            }
                    }
                    Count = Count + 1;
                }
            }

            for (int i = 0; i < Count; i++)
            {
                TextBlock txtblk1 = new TextBlock();
                txtblk1.Text = " ";
                txtblk1.FontSize = 14;
                txtblk1.FontWeight = FontWeights.Bold;
                txtblk1.Foreground = new SolidColorBrush(Colors.Black);
                txtblk1.VerticalAlignment = VerticalAlignment.Center;
                txtblk1.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetRow(txtblk1, i + 3);
                // The column is overwritten below with e0's column, which is 0 in this pass,
                // before the blank is added.
                Grid.SetColumn(txtblk1, 1);


                switch (i)
                {
                    case 0:
                        {
                            e0 = e1;
                            break;
                        }
                    case 1:
                        {
                            e0 = e2;
                            break;
                        }
                    case 2:
                        {
                            e0 = e3;
                            break;
                        }
                    case 3:
                        {
                            e0 = e4;
                            break;
                        }
                    case 4:
                        {
                            e0 = e5;
                            break;
                        }
                    case 5:
                        {
                            e0 = e6;
                            break;
                        }
                    case 6:
                        {
                            e0 = e7;
                            break;
                        }
                    case 7:
                        {
                            e0 = e8;
                            break;
                        }
                    case 8:
                        {
                            e0 = e9;
                            break;
                        }
                    case 9:
                        {
                            e0 = e10;
                            break;
                        }
                    case 10:
                        {
                            e0 = e11;
                            break;
                        }
                    case 11:
                        {
                            e0 = e12;
                            break;
                        }
                    case 12:
                        {
                            e0 = e13;
                            break;
                        }
                    case 13:
                        {
                            e0 = e14;
                            break;
                        }
                    case 14:
                        {
                            e0 = e15;
                            break;
                        }
                    case 15:
                        {
                            e0 = e16;
                            break;
                        }
                    case 16:
                        {
                            e0 = e17;
                            break;
                        }
                    case 17:
                        {
                            e0 = e18;
                            break;
                        }
                    case 18:
                        {
                            e0 = e19;
                            break;
                        }
                    case 19:
                        {
                            e0 = e20;
                            break;
                        }
                    case 20:
                        {
                            e0 = e21;
                            break;
                        }
                    case 21:
                        {
                            e0 = e22;
                            break;
                        }
                    case 22:
                        {
                            e0 = e23;
                            break;
                        }
                    case 23:
                        {
                            e0 = e24;
                            break;
                        }
                    case 24:
                        {
                            e0 = e25;
                            break;
                        }
                    case 25:
                        {
                            e0 = e26;
                            break;
                        }
                    case 26:
                        {
                            e0 = e27;
                            break;
                        }
                    default:
                        {
                            e0 = extra[i - 27];
                            break;
                        }
                }
                Col = Grid.GetColumn(e0);
                Row = Grid.GetRow(e0);
                // Same one-out, one-in replacement as the first pass, so each label cell ends with
                // a blank in place of every collected element.
                ClearCell(Col, Row);
                Grid.SetRow(txtblk1, Row);
                Grid.SetColumn(txtblk1, Col);
                BigGrid.Children.Add(txtblk1);

            }
        }


        /// <summary>
        /// Replaces only the first child found in row 3 of column 0, and then the first in row 3 of
        /// column 1, with blank TextBlocks. Each loop breaks at its first hit, so x is always 3
        /// when tested and no other row is touched.
        /// </summary>
        public void Cleargridrowsold()
        {
            int x = 3;
            TextBlock txtblk = new TextBlock();
            txtblk.Text = " ";
            txtblk.FontSize = 14;
            txtblk.FontWeight = FontWeights.Bold;
            txtblk.Foreground = new SolidColorBrush(Colors.Black);
            txtblk.VerticalAlignment = VerticalAlignment.Center;
            txtblk.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(txtblk, x);
            Grid.SetColumn(txtblk, 1);


            TextBlock txtblk1 = new TextBlock();
            txtblk1.Text = " ";
            txtblk1.FontSize = 14;
            txtblk1.FontWeight = FontWeights.Bold;
            txtblk1.Foreground = new SolidColorBrush(Colors.Black);
            txtblk1.VerticalAlignment = VerticalAlignment.Center;
            txtblk1.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(txtblk1, x);
            Grid.SetColumn(txtblk1, 1);


            foreach (UIElement child in BigGrid.Children)
            {
                // The break right after Children is changed ends the enumeration before it could
                // move on over the altered collection.
                if (Grid.GetRow(child) == x && Grid.GetColumn(child) == 0)
                {
                    ClearCell(0, x);
                    Grid.SetRow(txtblk, x);
                    Grid.SetColumn(txtblk, 0);
                    BigGrid.Children.Remove(child);
                    BigGrid.Children.Add(txtblk);
                    x = x + 1;
                    break;
                }
            }
            x = 3;
            foreach (UIElement child in BigGrid.Children)
            {
                if (Grid.GetRow(child) == x && Grid.GetColumn(child) == 1)
                {
                    ClearCell(1, x);
                    Grid.SetRow(txtblk1, x);
                    Grid.SetColumn(txtblk1, 1);
                    BigGrid.Children.Remove(child);
                    BigGrid.Children.Add(txtblk1);
                    x = x + 1;
                    break;
                }
            }

        }


        /// <summary>
        /// Makes an independent, frozen copy of a bitmap by encoding it as BMP in memory and
        /// decoding it again. Later writes to wbm, such as WipeBar, leave the copy unchanged, which
        /// is what lets each grid row keep its own bar.
        /// </summary>
        public BitmapImage ConvertWriteableBitmapToBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage bmImage = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                BmpBitmapEncoder bm = new BmpBitmapEncoder
                {
                    Frames = { BitmapFrame.Create(wbm) }
                };
                // Save leaves the stream positioned at its end, so the bytes are read back through
                // a fresh stream built from ToArray rather than from this one.
                bm.Save(stream);
                bmImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image doesn't depend on the
                // stream once the using block disposes the outer one.
                bmImage.CacheOption = BitmapCacheOption.OnLoad;
                // Asks the decoder to keep the stored pixel format rather than convert it.
                bmImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmImage.StreamSource = new MemoryStream(stream.ToArray());
                bmImage.EndInit();
                // Freeze makes the copy read-only, which also lets it be shared across threads.
                bmImage.Freeze();
            }
            return bmImage;

        }
        /// <summary>
        /// Creates the 1008 × 83 bar that the tick drawers write into. The constructor calls this
        /// before any drawing, because DrawVioletLine and DrawBlackLine assume myBitmapImage exists.
        /// The width gives 42 px per hour (24 × 42 = 1008).
        /// </summary>
        public void GetNewBlankBar()
        {
            // 83664 = 1008 × 83, one uint per pixel, row by row. The fill loops stop at y = 81, so
            // row 82 stays 0, which in Bgra32 is a fully transparent pixel.
            uint[] pixels2 = new uint[83664];
            myBitmapImage = new WriteableBitmap(1008, 83, 96, 96, PixelFormats.Bgra32, null);
            for (int x = 0; x < 1008; x++)
            {
                for (int y = 0; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFF87CEEB; // sky blue
                }

            }
            // Hour marks at x = 0, 42, …, 966, 24 in all, filling rows 60 to 81 at the bottom of
            // the bar.
            for (int x = 0; x < 1008; x = x + 42)
            {
                for (int y = 60; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFFFFFF00; // yellow

                }
            }
            // Every 168 px, which is four hours at 42 px each, a taller mark fills rows 50 to 81
            // at x = 0, 168, 336, 504, 672 and 840, painting over the yellow mark at the same x.
            for (int x = 0; x < 1008; x = x + 168)
            {
                for (int y = 50; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFF005800; // dark green

                }
            }
            // The stride is 1008 × 4 bytes, one Bgra32 row, and the rect covers the whole bitmap,
            // so every pixel is replaced.
            myBitmapImage.WritePixels(new Int32Rect(0, 0, 1008, 83), pixels2, 1008 * 4, 0);

        }
        /// <summary>
        /// Repaints the whole shared bar with the same pattern as GetNewBlankBar, but writes into
        /// the existing object instead of creating a new one. imgDynamic therefore keeps showing
        /// the same bitmap. It needs GetNewBlankBar to have run first, and both methods must change
        /// together if the pattern changes.
        /// </summary>
        public void WipeBar()
        {
            uint[] pixels2 = new uint[83664];
            for (int x = 0; x < 1008; x++)
            {
                for (int y = 0; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFF87CEEB; // sky blue
                }

            }
            for (int x = 0; x < 1008; x = x + 42)
            {
                for (int y = 60; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFFFFFF00; // yellow

                }
            }
            for (int x = 0; x < 1008; x = x + 168)
            {
                for (int y = 50; y < 82; y++)
                {
                    var pOffset = y * 1008 + x;
                    pixels2[pOffset] = 0xFF005800; // dark green

                }
            }
            myBitmapImage.WritePixels(new Int32Rect(0, 0, 1008, 83), pixels2, 1008 * 4, 0);
        }
        /// <summary>
        /// Stamps a 4-pixel-wide, full-height tick onto the shared bar at the position of a time
        /// such as "13:45" or "7". Only the first two colon-separated parts are used, so "13:45:07"
        /// is read as 13:45 and seconds never move the tick.
        /// </summary>
        public void DrawVioletLine(string time)
        {
            int width = 4;
            int height = 82;
            int gridwidth = 1001; 
            // An empty time splits into one empty part, which fails to parse, so nothing is drawn.
            var times = time.Split(':');
            int count = 0;
            int minutes = 0;
            var xpos = 1;

            foreach (var tim in times)
            {
                if (count == 0)
                {
                    // A missing hour, or one past 23 as when a date runs into the time, gets no
                    // tick.
                    if (!int.TryParse(tim, out int hour) || hour > 23)
                        return;
                    // The hour is counted in minutes: an hour of 13 adds 780.
                    minutes = minutes + hour * 60;
                    count = count + 1;
                }
                else if (count == 1)
                {
                    // With just an hour, such as "7", the loop ends after one part and the tick is
                    // placed at 7 × 60 = 420 minutes.
                    if (!int.TryParse(tim, out int minute) || minute > 59)
                        return;
                    minutes = minutes + minute;
                    count = count + 1;
                    // Stops after the minute, so any further parts are ignored.
                    break;
                }
            }
            // The position is minutes-since-midnight mapped onto 1001 px with integer division.
            // For example, 13:45 gives 825 minutes, and 1001 × 825 / 1440 = 573. At 23:59 the
            // position is 1000, so the tick still fits in the 1008-px bitmap.
            xpos = gridwidth * minutes / 1440;
            // The buffer has (4 + 1) × (82 + 1) = 415 entries. Only the first 4 × 82 = 328 are
            // filled, packed as 4-pixel rows (offset = y × 4 + x).
            uint[] pixels = new uint[(width + 1) * (height + 1)];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    var pOffset = y * width + x;
                    pixels[pOffset] = 0xFF9400D3;
                }
            }
            // The rect is 83 rows tall with a 16-byte stride. Rows 0 to 81 come from the filled
            // entries, and row 82 from entries 328 to 331, which are zero, so the tick's bottom
            // row is written transparent, matching the bar's own row 82.
            myBitmapImage.WritePixels(new Int32Rect(xpos, 0, width, height + 1), pixels, width * 4, 0);

        }
        /// <summary>
        /// The same as DrawVioletLine, but in opaque black.
        /// </summary>
        public void DrawBlackLine(string time)
        {
            int width = 4;
            int height = 82;
            int gridwidth = 1001;
            // Parsing follows DrawVioletLine exactly: a missing or out-of-range hour or minute
            // returns without drawing.
            var times = time.Split(':');
            int count = 0;
            int minutes = 0;
            var xpos = 1;

            foreach (var tim in times)
            {
                if (count == 0)
                {
                    // A missing hour, or one past 23 as when a date runs into the time, gets no
                    // tick.
                    if (!int.TryParse(tim, out int hour) || hour > 23)
                        return;
                    minutes = minutes + hour * 60;
                    count = count + 1;
                }
                else if (count == 1)
                {
                    if (!int.TryParse(tim, out int minute) || minute > 59)
                        return;
                    minutes = minutes + minute;
                    count = count + 1;
                    break;
                }
            }
            // Same mapping as the violet tick. For example, 06:00 gives 360 minutes, and 1001 ×
            // 360 / 1440 = 250.
            xpos = gridwidth * minutes / 1440;
            uint[] pixels = new uint[(width + 1) * (height + 1)];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    var pOffset = y * width + x;
                    pixels[pOffset] = 0xff000000;
                }
            }
            // As with the violet tick, the tick's row 82 is written from zero entries, so it is
            // transparent.
            myBitmapImage.WritePixels(new Int32Rect(xpos, 0, width, height + 1), pixels, width * 4, 0);

        }

        /// <summary>
        /// Removes the first child of BigGrid whose Grid column is x and row is y; note that the
        /// column comes first. At most one child goes per call, so a cell holding two elements
        /// keeps one, and an empty cell is left as it is. The break after Remove stops enumeration
        /// of the changed collection.
        /// </summary>
        private void ClearCell(int x, int y)
        {
            foreach (UIElement child in BigGrid.Children)
            {
                if (Grid.GetRow(child) == y && Grid.GetColumn(child) == x)
                {
                    BigGrid.Children.Remove(child);
                    break;
                }
            }

        }
        /// <summary>
        /// Copies src into a new temp file and records the path in tmpFiles, which is static and so
        /// shared by every window. GetTempFileName already creates an empty file at that path,
        /// which is why Copy must be allowed to overwrite.
        /// </summary>
        static string GetTempCopy(string src)
        {
            var temp = System.IO.Path.GetTempFileName();
            System.IO.File.Copy(src, temp, true);
            tmpFiles.Add(temp);

            return temp;
        }

        /// <summary>
        /// Opens the help address through Process.Start and shows an exception's message in a
        /// message box when starting fails.
        /// </summary>
        public void OpenHelpPage()
        {
            var url = "https://site-owner.example/filecab/general-9";
            try
            {
                Process.Start(url);
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // A message is shown only for this one error code. Any other Win32Exception is
                // caught here and ignored, because the general catch below is never reached for
                // it.
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }

            catch (System.Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }

        /// <summary>
        /// Only opens the help page through OpenHelpPage; tmpFiles is not touched.
        /// </summary>
        private void buttonClrTmp_Click(object sender, RoutedEventArgs e)
        {
            OpenHelpPage();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Parses the same "time,key.message" records with the same scanner as buttonOpen_Click,
        /// but gives each matching record its own grid row instead of grouping. Column 0 shows the
        /// key and time, and column 1 shows the message. Rows run from 3 to 40, so at most 38
        /// records are shown. No bar is drawn, and the search boxes decide only whether a record
        /// matches.
        /// </summary>
        private void LogAsText_Click(object sender, RoutedEventArgs e)
        {
            // Same 2,000,000-byte limit as buttonOpen_Click. A longer file is cut there, and a
            // record still open at the cut is dropped.
            byte[] filebytes = new byte[2000000];
            string Time = "empty";
            string Key = "empty";
            string Message = "empty";
            var Str1 = Search1.Text;
            var Str2 = Search2.Text;
            // An empty box takes the other box's term, so that it does not match every line. With
            // both boxes empty, every line still matches.
            if (Str1 == "")
                Str1 = Str2;
            if (Str2 == "")
                Str2 = Str1;
  
            long L;
            long i = 0;

            int state = 0;
            int Row = 3;
            // Blank only clears the placeholders on the first pass. The shared bar is not wiped
            // here.
            int Blank = 0;
            bool gridFull = false;

            // clear the screen
            Tmpstr = "";
            Row = 3;
            Cleargridrows();
            Row = 3;
            var dlg = new Microsoft.Win32.OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                using (Stream stream = dlg.OpenFile())
                {
                    // Seek to the beginning of the stream
                    stream.Seek(0, SeekOrigin.Begin);
                    // Read from the stream
                    stream.Read(filebytes, 0, filebytes.Length);

                    // Get length of stream
                    L = Math.Min(stream.Length, filebytes.Length);
                    // A line feed is added after the data, so that a last line without one is
                    // read too.
                    if (L < filebytes.Length)
                    {
                        filebytes[L] = 10;
                        L = L + 1;
                    }
                    while (i < L && !gridFull)
                    {
                        if (Blank == 0)
                        {
                            Key = "";
                            Time = "";
                            Message = "";
                            Blank = 1;
                        }

                        switch (state)
                        {
                            case 0:
                                {
                                    // Read the time
                                    int ByteVal = filebytes[i];
                                    i++;
                                    // Same byte rules as the grouped view: the comma ends the
                                    // time, only digits and the colon are kept, and a line without
                                    // a comma runs into the next line.
                                    if (ByteVal == 44)
                                    {
                                        state = 1;
                                    }
                                    else if (ByteVal > 47 && ByteVal < 59)
                                    {
                                        char ch = (char)ByteVal;
                                        Time = Time + ch;
                                    }

                                    break;
                                }
                            case 1:
                                {
                                    int ByteVal = filebytes[i];
                                    i++;
                                    // The first full stop ends the key; every other byte, spaces
                                    // and line feeds included, becomes part of it.
                                    if (ByteVal == 46)
                                    {
                                        state = 2;
                                    }
                                    else
                                    {
                                        char ch = (char)ByteVal;
                                        Key = Key + ch;
                                    }

                                    break;
                                }
                            case 2:
                                {
                                    // Read value
                                    int ByteVal = filebytes[i];
                                    i++;
                                    if (ByteVal == 10)
                                    {
                                        // With both boxes empty, every record matches and the list
                                        // fills quickly, stopping at row 40.
                                        if (Message.Contains(Str1) || Message.Contains(Str2))
                                        {
                                            TextBlock txtblk = new TextBlock();
                                            // For example, key "Pump" and time "13:45" give the
                                            // label "Pump 13:45".
                                            txtblk.Text = Key + " " + Time;
                                            txtblk.FontSize = 14;
                                            txtblk.FontWeight = FontWeights.Bold;
                                            txtblk.Foreground = new SolidColorBrush(Colors.Black);
                                            txtblk.VerticalAlignment = VerticalAlignment.Center;
                                            txtblk.HorizontalAlignment = HorizontalAlignment.Center;
                                            Grid.SetRow(txtblk, Row);
                                            Grid.SetColumn(txtblk, 0);

                                            // Removes one existing child from the label cell
                                            // first, as in buttonOpen_Click.
                                            ClearCell(0, Row);
                                            BigGrid.Children.Add(txtblk);

                                            TextBlock txtblk1 = new TextBlock();
                                            // For CRLF files the message still ends with its
                                            // carriage return, since only the line feed ends a
                                            // record.
                                            txtblk1.Text = Message;
                                            txtblk1.FontSize = 14;
                                            txtblk1.FontWeight = FontWeights.Bold;
                                            txtblk1.Foreground = new SolidColorBrush(Colors.Black);
                                            txtblk1.VerticalAlignment = VerticalAlignment.Center;
                                            txtblk1.HorizontalAlignment = HorizontalAlignment.Center;
                                            Grid.SetRow(txtblk1, Row);
                                            Grid.SetColumn(txtblk1, 1);

                                            // The message replaces a column-1 child when one
                                            // already exists in this row, and is added either way.
                                            foreach (UIElement child in BigGrid.Children)
                                            {
                                                if (Grid.GetRow(child) == Row && Grid.GetColumn(child) == 1)
                                                {
                                                    ClearCell(1, Row);
                                                    BigGrid.Children.Remove(child);
                                                    Grid.SetRow(txtblk1, Row);
                                                    Grid.SetColumn(txtblk1, 1);
                                                    break;
                                                }
                                            }
                                            BigGrid.Children.Add(txtblk1);
                                            // Each matching record takes one row. The 38th match
                                            // fills row 40 and sets gridFull, so the rest of the
                                            // file is not read.
                                            Row = Row + 1;
                                            Message = "";
                                            if (Row > 40)
                                            {
                                                gridFull = true;
                                                // Leaves the switch case only; gridFull ends the
                                                // while loop. Time, Key, Message and state are left
                                                // as they were.
                                                break;
                                            }
                                            Time = "";
                                            Key = "";
                                        }
                                        // Runs for every line feed, matched or not, so the next
                                        // record starts with empty fields in state 0.
                                        Time = "";
                                        Key = "";
                                        Message = "";
                                        state = 0;
                                    }
                                    else
                                    {
                                        char ch = (char)ByteVal;
                                        // Bytes become chars one by one, as in the grouped view,
                                        // so non-ASCII text shows as one character per byte.
                                        Message = Message + ch;
                                    }

                                    break;
                                }
                        }

                    }
                }
            }
        }
    }
}
