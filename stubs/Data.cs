/*
 * Stand-in for the host's image types (FVIL, FVIL.Data), written from the calls in src/: an image
 * is a handle to the library's byte planes; ToBitmap and the Bitmap constructor convert it.
 */
using System;
using System.Drawing;
using fvalgcli;

namespace FVIL
{
    public enum ImageType { FVI_IMAGE_TYPE_UNSIGNED_CHAR, FVI_IMAGE_TYPE_RGBTRIPLE, FVI_IMAGE_TYPE_RGBQUAD }

    public static class FVILstd
    {
        public const int FVI_SUCCESS = 0;
    }

    public class FvException : Exception
    {
        public FvException(f_err error, string message) : base(message) { }
        public FvException(int error, string message) : base(message) { }
    }
}

namespace FVIL.Data
{
    public class CFviImage : IDisposable
    {
        private readonly FHANDLE _root;

        public CFviImage() : this(0, 0, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 1, 1) { }

        public CFviImage(int width, int height, ImageType type, int channel, int unit)
        {
            _root = new FHANDLE(new FieImage(width, height, type, channel));
        }

        /// <summary>
        /// Bitmap の画素を type, channel の画像に写します。unsigned char 1ch は R, G, B の平均、
        /// 3ch は R, G, B 平面、パックドカラーは B, G, R (RGBQUAD は 4 バイト目に A) です。
        /// </summary>
        public CFviImage(Bitmap bitmap, ImageType type, int channel) : this(bitmap.Width, bitmap.Height, type, channel, 1)
        {
            FieImage img = Root;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    byte[] px = img.Bpp == 1 ? new[] { c.R, c.G, c.B } : new[] { c.B, c.G, c.R, c.A };
                    if (img.Bpp == 1 && channel == 1) px[0] = (byte)((c.R + c.G + c.B) / 3);
                    for (int k = 0; k < channel * img.Bpp; k++)
                        img.Planes[k / img.Bpp][img.Index(x, y) + k % img.Bpp] = px[k];
                }
        }

        private FieImage Root { get { return (FieImage)_root.Target; } }

        public int HorzSize { get { return Root.Width; } }
        public int VertSize { get { return Root.Height; } }
        public ImageType ImageType { get { return Root.Type; } }
        public int Channel { get { return Root.Planes.Length; } }

        public FHANDLE GetFIERoot() { return _root; }

        /// <summary>コンストラクタの逆の変換です（1ch の unsigned char は灰色）。</summary>
        public Bitmap ToBitmap()
        {
            FieImage img = Root;
            Bitmap bitmap = new Bitmap(Math.Max(1, img.Width), Math.Max(1, img.Height));
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = img.Index(x, y);
                    byte[][] p = img.Planes;
                    bitmap.SetPixel(x, y, img.Bpp > 1 ? Color.FromArgb(img.Bpp == 4 ? p[0][i + 3] : 255, p[0][i + 2], p[0][i + 1], p[0][i])
                        : p.Length >= 3 ? Color.FromArgb(p[0][i], p[1][i], p[2][i]) : Color.FromArgb(p[0][i], p[0][i], p[0][i]));
                }
            return bitmap;
        }

        public void Dispose()
        {
            _root.Dispose();
        }
    }
}
