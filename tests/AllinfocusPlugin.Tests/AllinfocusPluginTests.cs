/*
 * Tests of what the node does, through the node as the host joins it: new, Setup, a list into
 * DataIn[0].Data, Execute or Update, DataOut.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using FVIL;
using FVIL.Data;
using FVIL.Forms;
using fvalgcli;
using Xunit;
using Node = AllinfocusPlugin.AllinfocusPlugin;

namespace AllinfocusPlugin.Tests
{
    /// <summary>
    /// Builds small synthetic stacks whose sharp frame is known in advance and checks the node's
    /// outputs against those expectations.
    /// </summary>
    public class AllinfocusPluginTests
    {
        private const ImageType UC = ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR;

        /// <summary>
        /// Every test image is 10 rows high; only the width varies. This lets a 30-wide and a
        /// 20-wide frame differ in size alone.
        /// </summary>
        private static CFviImage Image(int width, ImageType type, int channel, Func<int, int, Color> pixel)
        {
            using (Bitmap bitmap = new Bitmap(width, 10))
            {
                for (int y = 0; y < 10; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, pixel(x, y));
                return new CFviImage(bitmap, type, channel);
            }
        }

        // 100 を中心に、成分ごとの振幅で市松模様（振幅 0 は平坦）
        private static Color Checker(int x, int y, int r, int g, int b)
        {
            // s alternates by pixel parity: (0,0) gives +1 and (1,0) gives -1. So
            // Checker(x,y,80,80,80) alternates between 180 and 20, and amplitude 0 is flat 100.
            int s = (x + y) % 2 == 0 ? 1 : -1;
            return Color.FromArgb(100 + s * r, 100 + s * g, 100 + s * b);
        }

        // 幅 30 の 3 枚。フレーム k は列 10k..10k+9 だけが鮮明
        private static List<CFviImage> GreyStack()
        {
            // At column 15, for example, only frame 1 carries the pattern, so the expected index
            // there is 1.
            return Enumerable.Range(0, 3).Select(k => Image(30, UC, 1, (x, y) => x / 10 == k ? Checker(x, y, 80, 80, 80) : Checker(x, y, 0, 0, 0))).ToList();
        }

        // R と B はフレーム 0、G はフレーム 1 が鮮明。振幅の合計はフレーム 1、最大はフレーム 0 が大きい
        private static List<CFviImage> ColourStack(ImageType type, int channel)
        {
            // Frame 0 has amplitudes (50,0,35), total 85 and maximum 50. Frame 1 has (40,40,30),
            // total 110 and maximum 40. Judged per channel, R picks frame 0 (50 > 40), G picks
            // frame 1 (40 > 0) and B picks frame 0 (35 > 30).
            return new List<CFviImage> { Image(10, type, channel, (x, y) => Checker(x, y, 50, 0, 35)), Image(10, type, channel, (x, y) => Checker(x, y, 40, 40, 30)) };
        }

        /// <summary>
        /// The optional setter runs after Setup, so the property values it sets are the ones
        /// Execute uses.
        /// </summary>
        private static Node Run(List<CFviImage> frames, Action<Node> set = null)
        {
            Node node = new Node();
            node.Setup();
            set?.Invoke(node);
            node.DataIn[0].Data = frames;
            node.Execute(null, EventArgs.Empty);
            return node;
        }

        private static Bitmap Bmp(object image)
        {
            return ((CFviImage)image).ToBitmap();
        }

        private static void AssertLayout(object image, ImageType type, int channel)
        {
            Assert.Equal(type, ((CFviImage)image).ImageType);
            Assert.Equal(channel, ((CFviImage)image).Channel);
        }

        [Fact]
        public void SetupMakesOneInputAndTwoOutputs()
        {
            Node node = new Node();
            node.Setup();
            Assert.Equal("全焦点画像生成", node.Name);
            Assert.Equal("Image", node.ImageKey);
            Assert.Equal(new[] { "画像リスト" }, node.DataIn.Select(p => p.Name));
            // A fresh node's input is an empty list, not null.
            Assert.Empty((List<CFviImage>)node.DataIn[0].Data);
            Assert.Equal(new[] { "全焦点画像", "インデックス画像" }, node.DataOut.Select(p => p.Name));
        }

        [Theory]
        [InlineData(f_allinfocus_mode.F_ALLINFOCUS_LOG)]
        [InlineData(f_allinfocus_mode.F_ALLINFOCUS_DOA)]
        public void GreyStackTakesEachRegionFromItsSharpFrame(f_allinfocus_mode mode)
        {
            List<CFviImage> frames = GreyStack();
            Node node = Run(frames, n => n.Mode = mode);
            AssertLayout(node.DataOut[1].Data, UC, 1);
            Bitmap focus = Bmp(node.DataOut[0].Data), index = Bmp(node.DataOut[1].Data);
            for (int x = 0; x < 30; x++)
                for (int y = 0; y < 10 && x % 10 >= 3 && x % 10 <= 6; y++)
                {
                    // The frame number is stored directly as the grey level; for example, x = 25
                    // expects R = 2.
                    Assert.Equal(x / 10, index.GetPixel(x, y).R);
                    Assert.Equal(Bmp(frames[x / 10]).GetPixel(x, y), focus.GetPixel(x, y));
                }
        }

        [Theory]
        [InlineData(ImageType.FVI_IMAGE_TYPE_RGBTRIPLE, 1)]
        [InlineData(UC, 3)]
        public void SplitColourPicksEachChannelOnItsOwn(ImageType type, int channel)
        {
            List<CFviImage> frames = ColourStack(type, channel);
            Node node = Run(frames);
            // By default the node splits colour: both the packed RGBTRIPLE input and the 3-plane
            // input give unsigned char 3-channel outputs.
            AssertLayout(node.DataOut[0].Data, UC, 3);
            AssertLayout(node.DataOut[1].Data, UC, 3);
            Color first = Bmp(frames[0]).GetPixel(4, 4), second = Bmp(frames[1]).GetPixel(4, 4);
            // At (4,4) the parity is even, and the per-channel choices worked out for ColourStack
            // give index (0,1,0).
            Assert.Equal(Color.FromArgb(0, 1, 0), Bmp(node.DataOut[1].Data).GetPixel(4, 4));
            Assert.Equal(Color.FromArgb(first.R, second.G, first.B), Bmp(node.DataOut[0].Data).GetPixel(4, 4));
        }

        [Fact]
        public void UnsplitColourJudgesOnTheSumOverComponents()
        {
            List<CFviImage> frames = ColourStack(ImageType.FVI_IMAGE_TYPE_RGBTRIPLE, 1);
            // With splitting off, frame 1 wins on the total (110 > 85) even though frame 0 has the
            // largest single amplitude (50). The whole pixel therefore comes from frame 1, and the
            // RGBTRIPLE layout is kept.
            Node node = Run(frames, n => n.IsSplitIfColor = false);
            AssertLayout(node.DataOut[0].Data, ImageType.FVI_IMAGE_TYPE_RGBTRIPLE, 1);
            AssertLayout(node.DataOut[1].Data, UC, 1);
            Assert.Equal(1, Bmp(node.DataOut[1].Data).GetPixel(4, 4).R);
            Assert.Equal(Bmp(frames[1]).GetPixel(4, 4), Bmp(node.DataOut[0].Data).GetPixel(4, 4));
        }

        [Fact]
        public void BadInputIsRefusedAndOutputsKept()
        {
            Node node = Run(GreyStack());
            object[] before = { node.DataOut[0].Data, node.DataOut[1].Data };

            // Three failures are checked in turn: a null list, an empty list, and frames 30 and 20
            // pixels wide, where the library call fails and the node throws FvException. After
            // each failure, both outputs must still be the same objects as before.
            node.DataIn[0].Data = null;
            Assert.Equal("画像配列を入力してください", Assert.Throws<Exception>(() => node.Execute(null, EventArgs.Empty)).Message);
            node.DataIn[0].Data = new List<CFviImage>();
            Assert.Equal("画像配列が空です", Assert.Throws<Exception>(() => node.Execute(null, EventArgs.Empty)).Message);
            node.DataIn[0].Data = new List<CFviImage> { GreyStack()[0], Image(20, UC, 1, (x, y) => Color.Gray) };
            Assert.Equal("全焦点画像の計算に失敗しました", Assert.Throws<FvException>(() => node.Execute(null, EventArgs.Empty)).Message);

            Assert.Same(before[0], node.DataOut[0].Data);
            Assert.Same(before[1], node.DataOut[1].Data);
        }

        [Fact]
        public void SettersKeepParametersInRange()
        {
            Node node = new Node();
            // The observed rules: LoGParam1 below 0.6 becomes 0.6. An even DoAParam1 goes up to
            // odd (4 gives 5). An even DoAParam2 goes down (4 gives 3). Values below 1 become 1.
            node.LoGParam1 = 0.3;
            Assert.Equal(0.6, node.LoGParam1);
            node.LoGParam1 = 1.5;
            Assert.Equal(1.5, node.LoGParam1);
            node.DoAParam1 = 4;
            Assert.Equal(5, node.DoAParam1);
            node.DoAParam1 = 0;
            Assert.Equal(1, node.DoAParam1);
            node.DoAParam2 = 4;
            Assert.Equal(3, node.DoAParam2);
            node.DoAParam2 = -3;
            Assert.Equal(1, node.DoAParam2);
        }

        [Fact]
        public void PropertyGridListsParametersInDefinitionOrder()
        {
            Node node = new Node();
            PropertyDescriptorCollection properties = TypeDescriptor.GetConverter(node).GetProperties(node);
            // The expected order is the declaration order, not alphabetical. Name, ImageKey and
            // the data lists are absent because they are marked Browsable(false).
            Assert.Equal(new[] { "LoGParam1", "DoAParam1", "DoAParam2", "Mode", "IsSplitIfColor" }, properties.Cast<PropertyDescriptor>().Select(p => p.Name));
            Assert.Equal("パラメータ(DoA専用)", properties["DoAParam2"].Category);
            Assert.Equal("手法", properties["Mode"].DisplayName);
        }

        [Fact]
        public void SavedNodeReopensWithItsProperties()
        {
            Node node = new Node { LoGParam1 = 1.5, DoAParam1 = 7, DoAParam2 = 5, Mode = f_allinfocus_mode.F_ALLINFOCUS_DOA, IsSplitIfColor = false, Name = "別名" };
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, node);
            stream.Position = 0;
            Node back = (Node)formatter.Deserialize(stream);
            // The custom name "別名" does not survive the round trip: the reopened node has the
            // default Name and ImageKey, while all five parameters are kept.
            Assert.Equal(new object[] { 1.5, 7, 5, f_allinfocus_mode.F_ALLINFOCUS_DOA, false, "全焦点画像生成", "Image" },
                new object[] { back.LoGParam1, back.DoAParam1, back.DoAParam2, back.Mode, back.IsSplitIfColor, back.Name, back.ImageKey });
        }

        /// <summary>
        /// Records its own disposal so the test can see that Draw disposes the overlay figures.
        /// </summary>
        private class Figure : IDisposable
        {
            public bool Disposed;
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void DrawShowsOutputAndUpdateRecomputes()
        {
            List<CFviImage> frames = GreyStack();
            Node node = Run(frames);
            Figure figure = new Figure();
            node.OverlayOut.Figures.Add(figure);
            CFviImageView view = new CFviImageView();
            // Draw must dispose and remove any figures already in the overlay, and show the
            // all-in-focus output object itself in the view.
            node.Draw(view);
            Assert.True(figure.Disposed);
            Assert.Empty(node.OverlayOut.Figures);
            Assert.Same(node.DataOut[0].Data, view.Image);

            // The list is reversed in place, and DataIn[0].Data refers to that same list. The
            // frame that is sharp at column 4 therefore moves from position 0 to 2, and Update
            // must report 2.
            frames.Reverse();
            node.Update(null, EventArgs.Empty);
            Assert.Equal(2, Bmp(node.DataOut[1].Data).GetPixel(4, 4).R);
        }
    }
}
