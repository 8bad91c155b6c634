/*
 * Stand-in for the image library fvalgcli: a small working replacement written from the calls in
 * src/. Images are byte planes held by managed handles; fnFIE_allinfocus does the real computation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FVIL;

namespace fvalgcli
{
    public enum f_err { F_ERR_NONE = 0, F_ERR_INVALID_IMAGE, F_ERR_INVALID_PARAM }
    public enum f_allinfocus_mode { F_ALLINFOCUS_LOG, F_ALLINFOCUS_DOA }
    public enum f_imgstack_add_img_mode { F_IS_OP_GETHANDLE }

    /// <summary>
    /// 画像またはスタックを指すハンドル。IntPtr は GCHandle の値で、IntPtr.Zero は空のハンドルです。
    /// </summary>
    public class FHANDLE : IDisposable
    {
        internal object Target;
        internal FHANDLE(object target) { Target = target; }

        public static explicit operator FHANDLE(IntPtr ptr) { return new FHANDLE(ptr == IntPtr.Zero ? null : GCHandle.FromIntPtr(ptr).Target); }
        public static bool operator ==(IntPtr ptr, FHANDLE h) { return (ptr == IntPtr.Zero ? null : GCHandle.FromIntPtr(ptr).Target) == h.Target; }
        public static bool operator !=(IntPtr ptr, FHANDLE h) { return !(ptr == h); }

        // スタックを破棄すると登録された画像の参照も手放します
        public void Dispose()
        {
            (Target as List<FieImage>)?.Clear();
            Target = null;
        }
    }

    /// <summary>画素の平面。Planes[ch] の (Offset + y * Stride + x) * Bpp 番目から 1 画素です。</summary>
    internal class FieImage
    {
        internal int Width, Height, Offset, Stride, Bpp;
        internal ImageType Type;
        internal byte[][] Planes;

        internal FieImage(int width, int height, ImageType type, int channels)
        {
            Width = Stride = width;
            Height = height;
            Type = type;
            Bpp = type == ImageType.FVI_IMAGE_TYPE_RGBQUAD ? 4 : type == ImageType.FVI_IMAGE_TYPE_RGBTRIPLE ? 3 : 1;
            Planes = new byte[channels][];
            for (int c = 0; c < channels; c++) Planes[c] = new byte[width * height * Bpp];
        }

        internal int Index(int x, int y) { return (Offset + y * Stride + x) * Bpp; }

        // 合焦判定に使う成分の数（パックドカラーは B, G, R の 3 成分）
        internal int Components { get { return Math.Min(Bpp, 3); } }

        internal bool SameLayout(FieImage other)
        {
            return Width == other.Width && Height == other.Height && Type == other.Type && Planes.Length == other.Planes.Length;
        }
    }

    public static class api
    {
        public static FHANDLE fnFIE_imgstack_alloc(f_imgstack_add_img_mode mode, bool option)
        {
            return new FHANDLE(new List<FieImage>());
        }

        // F_IS_OP_GETHANDLE: 画像は複製せず、ハンドルの指す画像をそのまま登録します
        public static int fnFIE_imgstack_push_back(FHANDLE hstack, FHANDLE himg)
        {
            List<FieImage> stack = hstack.Target as List<FieImage>;
            FieImage img = himg.Target as FieImage;
            if (stack == null || img == null) return (int)f_err.F_ERR_INVALID_PARAM;
            stack.Add(img);
            return FVILstd.FVI_SUCCESS;
        }

        // 親画像の 1 チャネルの矩形を指す子画像。画素は親と共有します。
        public static FHANDLE fnFIE_img_child_alloc_single_ch(FHANDLE hparent, int ch, int x, int y, int width, int height)
        {
            FieImage parent = hparent.Target as FieImage;
            if (parent == null || ch < 0 || ch >= parent.Planes.Length || x < 0 || y < 0 || x + width > parent.Width || y + height > parent.Height)
                return (FHANDLE)IntPtr.Zero;
            return new FHANDLE(new FieImage(0, 0, parent.Type, 0)
            {
                Width = width, Height = height, Stride = parent.Stride, Offset = parent.Offset + y * parent.Stride + x, Planes = new[] { parent.Planes[ch] }
            });
        }

        // パックドカラー (B, G, R の順) を unsigned char 3ch の R, G, B 平面に分解します
        public static int fnFIE_unpacking_rgb(FHANDLE hsrc, FHANDLE hdst)
        {
            FieImage src = hsrc.Target as FieImage;
            FieImage dst = hdst.Target as FieImage;
            if (src == null || dst == null || src.Bpp < 3 || dst.Bpp != 1 || dst.Planes.Length != 3 || src.Width != dst.Width || src.Height != dst.Height)
                return (int)f_err.F_ERR_INVALID_IMAGE;
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    for (int c = 0; c < 3; c++)
                        dst.Planes[c][dst.Index(x, y)] = src.Planes[0][src.Index(x, y) + 2 - c];
            return FVILstd.FVI_SUCCESS;
        }

        /// <summary>
        /// 画素ごとに合焦度（LoG または DoA の応答の絶対値を全成分で合計したもの）が最大のフレームを選び、
        /// その画素を dst に、フレーム番号（登録順、0 から）を index に書きます。
        /// </summary>
        public static int fnFIE_allinfocus(FHANDLE hstack, FHANDLE hdst, FHANDLE hindex, f_allinfocus_mode mode, double param1, double param2)
        {
            List<FieImage> stack = hstack.Target as List<FieImage>;
            FieImage dst = hdst.Target as FieImage;
            FieImage index = hindex.Target as FieImage;
            if (stack == null || stack.Count == 0 || dst == null || index == null) return (int)f_err.F_ERR_INVALID_PARAM;
            if (index.Type != ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR || index.Planes.Length != 1 || index.Width != dst.Width || index.Height != dst.Height)
                return (int)f_err.F_ERR_INVALID_IMAGE;
            foreach (FieImage frame in stack)
                if (!frame.SameLayout(dst)) return (int)f_err.F_ERR_INVALID_IMAGE;

            double[,] kernel = mode == f_allinfocus_mode.F_ALLINFOCUS_LOG ? LoGKernel(param1) : DoAKernel((int)param1, (int)param2);
            double[,] best = new double[dst.Width, dst.Height];
            for (int f = 0; f < stack.Count; f++)
            {
                double[,] measure = Measure(stack[f], kernel);
                for (int y = 0; y < dst.Height; y++)
                    for (int x = 0; x < dst.Width; x++)
                    {
                        if (f > 0 && measure[x, y] <= best[x, y]) continue;
                        best[x, y] = measure[x, y];
                        index.Planes[0][index.Index(x, y)] = (byte)f;
                        for (int c = 0; c < dst.Planes.Length; c++)
                            Array.Copy(stack[f].Planes[c], stack[f].Index(x, y), dst.Planes[c], dst.Index(x, y), dst.Bpp);
                    }
            }
            return FVILstd.FVI_SUCCESS;
        }

        // 全チャネル・全成分についてフィルタ応答の絶対値を合計します（端は最も近い画素で補います）
        private static double[,] Measure(FieImage img, double[,] kernel)
        {
            int r = kernel.GetLength(0) / 2;
            double[,] sum = new double[img.Width, img.Height];
            foreach (byte[] plane in img.Planes)
                for (int k = 0; k < img.Components; k++)
                    for (int y = 0; y < img.Height; y++)
                        for (int x = 0; x < img.Width; x++)
                        {
                            double v = 0;
                            for (int j = -r; j <= r; j++)
                                for (int i = -r; i <= r; i++)
                                    v += kernel[i + r, j + r] * plane[img.Index(Math.Min(Math.Max(x + i, 0), img.Width - 1), Math.Min(Math.Max(y + j, 0), img.Height - 1)) + k];
                            sum[x, y] += Math.Abs(v);
                        }
            return sum;
        }

        // LoG(dsigma)。平坦な領域で 0 になるよう総和を 0 にそろえます
        private static double[,] LoGKernel(double sigma)
        {
            int r = (int)Math.Ceiling(3 * sigma), n = 2 * r + 1;
            double[,] kernel = new double[n, n];
            double mean = 0;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    double q = ((i - r) * (i - r) + (j - r) * (j - r)) / (2 * sigma * sigma);
                    kernel[i, j] = -(1 - q) * Math.Exp(-q) / (Math.PI * Math.Pow(sigma, 4));
                    mean += kernel[i, j] / (n * n);
                }
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    kernel[i, j] -= mean;
            return kernel;
        }

        // DoA: size0 × size0 の平均 − size1 × size1 の平均
        private static double[,] DoAKernel(int size0, int size1)
        {
            int n = Math.Max(size0, size1);
            double[,] kernel = new double[n, n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    if (Math.Abs(i - n / 2) <= size0 / 2 && Math.Abs(j - n / 2) <= size0 / 2) kernel[i, j] += 1.0 / (size0 * size0);
                    if (Math.Abs(i - n / 2) <= size1 / 2 && Math.Abs(j - n / 2) <= size1 / 2) kernel[i, j] -= 1.0 / (size1 * size1);
                }
            return kernel;
        }
    }
}
