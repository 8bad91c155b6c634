/*
 * Tests of the jobs in ../shared/jobs.md, through the node as the host joins it: new, Setup, a list
 * into DataIn[0].Data, Execute or Update, DataOut.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FVIL;
using FVIL.Data;
using fvalgcli;
using Xunit;
using Node = AllinfocusPlugin.AllinfocusPlugin;

namespace AllinfocusPlugin.Tests
{
    public class AllinfocusPluginTests
    {
        private const ImageType UC = ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR;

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
            int s = (x + y) % 2 == 0 ? 1 : -1;
            return Color.FromArgb(100 + s * r, 100 + s * g, 100 + s * b);
        }

        // 幅 30 の 3 枚。フレーム k は列 10k..10k+9 だけが鮮明
        private static List<CFviImage> GreyStack()
        {
            return Enumerable.Range(0, 3).Select(k => Image(30, UC, 1, (x, y) => x / 10 == k ? Checker(x, y, 80, 80, 80) : Checker(x, y, 0, 0, 0))).ToList();
        }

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
                    Assert.Equal(x / 10, index.GetPixel(x, y).R);
                    Assert.Equal(Bmp(frames[x / 10]).GetPixel(x, y), focus.GetPixel(x, y));
                }
        }
    }
}
