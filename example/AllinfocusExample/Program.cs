/*
 * Does the host's part for the node: creates it, sets its properties, saves and reopens it, feeds it
 * a focus stack of image files, runs it, writes and counts its outputs and, with --show, shows it.
 *   AllinfocusExample OUT IMAGE1 IMAGE2 ... [Name=Value ...] [--planes] [--show]
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using FVIL;
using FVIL.Data;
using FVIL.Forms;
using Node = AllinfocusPlugin.AllinfocusPlugin;

namespace AllinfocusExample
{
    /// <summary>
    /// Runs the node once from the command line and, with --show, also in a window. Exit codes: 0
    /// on success, 2 for an unknown property name, 1 for any exception.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms, used by --show for the PropertyGrid and the form, expects a
        /// single-threaded apartment on the thread that runs it.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Any exception, for example from a call with no arguments, a failed image load or a
            // failed Execute, becomes its message on standard error and exit code 1.
            try
            {
                return Run(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static int Run(string[] args)
        {
            // Every written file name is this prefix plus a suffix, e.g. OUT gives OUT.node,
            // OUT-allinfocus.png and OUT-index.png.
            string output = args[0];
            // Contains matches whole arguments, so the flag may appear anywhere after OUT.
            bool planes = args.Contains("--planes");
            Node node = new Node();
            node.Setup();

            PropertyDescriptorCollection properties = TypeDescriptor.GetConverter(node).GetProperties(node);
            List<string> files = new List<string>();
            // Arguments starting with "--" are skipped here, so an image path beginning with "--"
            // would be dropped. Files keep their command-line order, and that order becomes the
            // frame numbers in the index image.
            foreach (string arg in args.Skip(1).Where(a => !a.StartsWith("--")))
            {
                // The split is at the first '=', so a value may itself contain '='. For example,
                // "LoGParam1=1.5" gives the name "LoGParam1" and the value "1.5".
                int eq = arg.IndexOf('=');
                if (eq < 0) { files.Add(arg); continue; }
                PropertyDescriptor property = properties[arg.Substring(0, eq)];
                if (property == null)
                {
                    Console.Error.WriteLine("不明なプロパティです: " + arg.Substring(0, eq));
                    return 2;
                }
                // The text is converted with the invariant culture, so "1.5" parses the same under
                // any locale. The setter may still change the value; the tests show LoGParam1=0.3
                // kept as 0.6.
                property.SetValue(node, property.Converter.ConvertFromInvariantString(arg.Substring(eq + 1)));
            }

            // ホストがパイプラインを保存して開き直すのと同じく、保存したノードを開き直して使う
            BinaryFormatter formatter = new BinaryFormatter();
            // OUT.node stays on disk. Assigning the deserialized object to node means everything
            // below works on the reopened copy. Command-line settings reach it only if
            // serialization carries them.
            using (FileStream stream = File.Create(output + ".node")) formatter.Serialize(stream, node);
            using (FileStream stream = File.OpenRead(output + ".node")) node = (Node)formatter.Deserialize(stream);
            // The reopened object gets Setup just as a new node did before its DataIn and DataOut
            // are used below.
            node.Setup();
            // These lines show the values as they came back from the reopened file, after any
            // clamping by the setters.
            Console.WriteLine(node.Name);
            foreach (PropertyDescriptor property in TypeDescriptor.GetConverter(node).GetProperties(node))
                Console.WriteLine("  {0} = {1}", property.Name, property.GetValue(node));

            // Each file is loaded in order, so list position k becomes frame number k in the index
            // output.
            node.DataIn[0].Data = files.Select(f => Load(f, planes)).ToList();
            // Bad input throws here, for example one image with a different size from the others,
            // and Main turns that into exit code 1.
            node.Execute(null, EventArgs.Empty);

            // Suffixes are paired by position with DataOut: 0 is the all-in-focus image and 1 is
            // the index image.
            string[] names = { "-allinfocus.png", "-index.png" };
            Bitmap[] bitmaps = new Bitmap[2];
            for (int o = 0; o < 2; o++)
            {
                CFviImage image = (CFviImage)node.DataOut[o].Data;
                // The bitmaps are kept because the counting loop below reads the index through
                // bitmaps[1] rather than through the image planes.
                bitmaps[o] = image.ToBitmap();
                bitmaps[o].Save(output + names[o], ImageFormat.Png);
                Console.WriteLine("{0}: {1}x{2} {3} {4}ch -> {5}", node.DataOut[o].Name, image.HorzSize, image.VertSize, image.ImageType, image.Channel, output + names[o]);
            }

            // インデックス画像のチャネルごとに、各フレーム番号を取った画素数
            CFviImage index = (CFviImage)node.DataOut[1].Data;
            // Channel c of the index is read as the R, G or B of the PNG's pixel, so a 1-channel
            // grey index uses R. With three files the output is a line like "ch0: 0:120 1:90
            // 2:90", frame:pixel count.
            for (int c = 0; c < index.Channel; c++)
            {
                int[] counts = new int[files.Count];
                for (int y = 0; y < index.VertSize; y++)
                    for (int x = 0; x < index.HorzSize; x++)
                    {
                        Color p = bitmaps[1].GetPixel(x, y);
                        counts[new[] { p.R, p.G, p.B }[c]]++;
                    }
                Console.WriteLine("  ch{0}: {1}", c, string.Join(" ", counts.Select((n, f) => f + ":" + n)));
            }

            // In the window, each edit made in the PropertyGrid recomputes the node through Update
            // and then redraws the view.
            if (args.Contains("--show"))
            {
                CFviImageView view = new CFviImageView { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
                PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Left, Width = 320, SelectedObject = node };
                grid.PropertyValueChanged += (s, e) => { node.Update(s, e); node.Draw(view); };
                Form form = new Form { Text = node.Name, Width = 960, Height = 540 };
                form.Controls.Add(view);
                // The Fill view is added before the Left grid, so the grid docks first and the
                // view fills the remaining space. Swapping the adds would let the view lie under
                // the grid.
                form.Controls.Add(grid);
                node.Draw(view);
                // Application.Run blocks until the form closes; only then does Run return 0.
                Application.Run(form);
            }
            return 0;
        }

        // 全画素が灰色なら unsigned char 1ch、それ以外はパックドカラー（アルファがあれば RGBQUAD）か、--planes で unsigned char 3ch
        static CFviImage Load(string file, bool planes)
        {
            using (Bitmap bitmap = new Bitmap(file))
            {
                // A single pixel whose R, G and B differ makes the file colour. Alpha is not
                // looked at in this test.
                bool grey = true;
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        Color c = bitmap.GetPixel(x, y);
                        grey &= c.R == c.G && c.G == c.B;
                    }
                // For example, a PNG that is all (10,10,10) and (200,200,200) loads as one
                // unsigned char channel even if it is stored as 32-bit colour.
                if (grey) return new CFviImage(bitmap, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 1);
                if (planes) return new CFviImage(bitmap, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 3);
                // The alpha flag comes from the pixel format, not the pixel values, so a 32bpp
                // ARGB file that is fully opaque still becomes RGBQUAD.
                bool alpha = (bitmap.PixelFormat & PixelFormat.Alpha) != 0;
                return new CFviImage(bitmap, alpha ? ImageType.FVI_IMAGE_TYPE_RGBQUAD : ImageType.FVI_IMAGE_TYPE_RGBTRIPLE, 1);
            }
        }
    }
}
