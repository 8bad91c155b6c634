/*
 * Defines a pipeline node that takes one list of images and fills two image outputs. Setup creates
 * the ports, and both Execute and Update call execute. execute reads the size, pixel type and
 * channel count from the first image and picks the filter parameters from Mode. It then takes one
 * of two paths. The single-stack path processes each image as it is. The per-channel path builds
 * one stack for each of the red, green and blue channels and runs the computation three times.
 * GetObjectData stores the public properties declared on this class, and Draw shows the first
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.Serialization;

using FVIL.Data;
using FVIL.Forms;
using FVIL.Parser;
using FVIL;

using fvalgcli;

namespace AllinfocusPlugin
{
    [Serializable()]
    [System.ComponentModel.TypeConverter(typeof(DefinitionOrderTypeConverter.DefinitionOrderTypeConverter))]
    public class AllinfocusPlugin : ParserNodeUnit
    {
        /// <summary>
        /// Assigned to Name by both constructors, so a deserialized node gets this name again
        /// instead of a stored one.
        /// </summary>
        private const string _pluginName = "全焦点画像生成";
        private const string _imageKeyName = "Image";

        // パラメータ1 (手法が F_ALLINFOCUS_LOG の時に参照されます)
        private double _logParam = 0.6;

        /// <summary>
        /// Read only when Mode is LOG, and only as the first parameter. The setter raises any value
        /// below 0.6 to 0.6, so entering 0.3 stores 0.6.
        /// </summary>
        [System.ComponentModel.Category("パラメータ(LoG専用)")]
        [System.ComponentModel.DisplayName("手法に関連するパラメータ1")]
        [System.ComponentModel.Description("F_ALLINFOCUS_LOG を選択した場合、内部で利用されるLoGフィルタ ( fnFIE_LoG_2Dfilter() ) の dsigma の値になります。dsigma が大きいほど平滑化の度合も大きくなります。 0.6 以上の数値を入力してください。")]
        public double LoGParam1 { get { return _logParam; } set { _logParam = (value < 0.6) ? 0.6 : value; } }

        // パラメータ2 (手法が F_ALLINFOCUS_DOA の時に参照されます)
        private int _doaParam1 = 5;
        private int _doaParam2 = 3;

        [System.ComponentModel.Category("パラメータ(DoA専用)")]
        [System.ComponentModel.DisplayName("手法に関連するパラメータ1")]
        [System.ComponentModel.Description("F_ALLINFOCUS_DOA を選択した場合、内部で利用されるDoAフィルタ(fnFIE_DoA_2Dfilter()) の size_m0 = size_n0 の値を決めるパラメータです。推奨値：5")]
        public int DoAParam1 
        {
            get { return _doaParam1; }
            set
            {
                // Keeps the value odd and at least 1 by rounding even values up. For example, 4
                // becomes 5, and 0 or -3 becomes 1.
                if (1 > value) _doaParam1 = 1; else if (value % 2 == 0) _doaParam1 = value + 1; else _doaParam1 = value;
            }
        }

        [System.ComponentModel.Category("パラメータ(DoA専用)")]
        [System.ComponentModel.DisplayName("手法に関連するパラメータ2")]
        [System.ComponentModel.Description("F_ALLINFOCUS_DOA を選択した場合、内部で利用されるDoAフィルタ(fnFIE_DoA_2Dfilter()) の size_m1 = size_n1 の値を決めるパラメータです。推奨値：3")]
        public int DoAParam2
        {
            get { return _doaParam2; }
            set
            {
                // Unlike DoAParam1, this setter rounds even values down, so 4 becomes 3 and 2
                // becomes 1, while values below 1 become 1.
                if (1 > value) _doaParam2 = 1; else if (value % 2 == 0) _doaParam2 = value - 1; else _doaParam2 = value;
            }
        }

        // 手法を表すパラメータ
        [System.ComponentModel.Category("パラメータ")]
        [System.ComponentModel.DisplayName("手法")]
        [System.ComponentModel.Description("全焦点画像を得る手法 ( 初期値: LoG )\r\n手法によってパラメータの意味と範囲が異なります")]
        public f_allinfocus_mode Mode { get; set; } = f_allinfocus_mode.F_ALLINFOCUS_LOG;

        // カラー処理方法のフラグ
        [System.ComponentModel.Category("パラメータ")]
        [System.ComponentModel.DisplayName("カラー画像の処理方法")]
        [System.ComponentModel.Description("true: カラー画像を3chに分解して各チャネルに対して処理を行います。index画像も3chで出力します。\r\nfalse: カラー画像をそのまま処理します。index画像は1chで出力します。LoGまたはDoAフィルタを適用後にRGBの値の総和で合焦判定を行います。")]
        public bool IsSplitIfColor { get; set; } = true;

        public AllinfocusPlugin() :base()
        {
            Name = _pluginName;
            ImageKey = _imageKeyName;
        }
        /// <summary>
        /// Name and ImageKey are set from the constants here, not read back from the serialized
        /// data.
        /// </summary>
        protected AllinfocusPlugin(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Name = _pluginName;
            ImageKey = _imageKeyName;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Writes only the properties declared directly on this class, each stored under its
            // own name. Inherited properties are left to base.GetObjectData.
            System.Reflection.PropertyInfo[] properties = GetType().GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                if (GetType() == properties[i].DeclaringType)
                    info.AddValue(properties[i].Name, properties[i].GetValue(this, null));
            }
        }

        public override void Setup()
        {
            base.Setup();

            // Sets up one input and two outputs. The input starts as an empty list, which execute
            // rejects until a real list is connected.
            Resize(DataIn, 1);
            Resize(DataOut, 2);

            DataIn[0] = new ParserProperty("画像リスト", new List<CFviImage>() { }, typeof(List<CFviImage>));

            DataOut[0] = new ParserProperty("全焦点画像", new CFviImage(), typeof(FVIL.Data.CFviImage));
            DataOut[1] = new ParserProperty("インデックス画像", new CFviImage(), typeof(FVIL.Data.CFviImage));
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override object CopyFrom(object src)
        {
            return base.CopyFrom(src);
        }

        public override void SetupOverlay(CFviImageView view)
        {
            base.SetupOverlay(view);
        }

        public override void DisposeOverlay(CFviImageView view)
        {
            base.DisposeOverlay(view);
        }

        // カラー処理方法をチェックせずに処理（モノクロ画像の場合はここを利用する）
        private void _executeSimple(List<CFviImage> imageList, int imageWidth, int imageHeight, ImageType imageType, int imageCh, double optionalParam1, double optionalParam2)
        {
            // Set to zero before the try block so that the finally block always has a handle to
            // dispose.
            FHANDLE hstack = (FHANDLE)System.IntPtr.Zero;

            // out_allinfocus matches the input's pixel type and channel count and becomes the first
            // output. out_index is always a single-channel unsigned char image, even for color
            // input.
            CFviImage out_allinfocus = new CFviImage(imageWidth, imageHeight, imageType, imageCh, 1);
            CFviImage out_index = new CFviImage(imageWidth, imageHeight, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 1, 1);

            int ret = 0;

            try
            {
                // 画像スタックの初期化（断片画像の自動開放 OFF）
                hstack = fvalgcli.api.fnFIE_imgstack_alloc(f_imgstack_add_img_mode.F_IS_OP_GETHANDLE, true);
                // A zero handle means the allocation failed. The -1 error code is used only to
                // build the exception.
                if (System.IntPtr.Zero == hstack)
                {
                    throw new FvException((f_err)(-1), "画像スタックの初期化に失敗しました");
                }

                // 画像配列から画像を1枚ずつ取り出し，スタッククラスインスタンスに追加
                foreach (var img in imageList)
                {
                    // 画像スタックの初期化（スタックへの登録）
                    ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack, img.GetFIERoot());
                    // Images go into the stack in list order, so the stack's frame order is the
                    // list order.
                    if (ret != FVILstd.FVI_SUCCESS)
                    {
                        throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                    }
                }

                // 全焦点画像の計算
                ret = fvalgcli.api.fnFIE_allinfocus(hstack, out_allinfocus.GetFIERoot(), out_index.GetFIERoot(), Mode, optionalParam1, optionalParam2);
                // A single call fills both out_allinfocus and out_index, using the mode and the
                // parameters that execute chose.
                if (ret != FVILstd.FVI_SUCCESS)
                {
                    throw new FvException(ret, "全焦点画像の計算に失敗しました");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs whether or not an exception was thrown, so the stack is freed on both
                // success and failure.
                hstack.Dispose(); // -> fnFIE_imgstack_free() (VS でデバッグ中で記号がなければ Stepover を推奨)
            }

            // The outputs are assigned only after the calls succeed. If an exception is thrown,
            // DataOut keeps its previous images.
            DataOut[0].Data = out_allinfocus;
            DataOut[1].Data = out_index;
        }

        // カラー処理用の別途の関数
        private void _execute3SplitStacks(
            List<CFviImage> imageList,
            Action<CFviImage, FHANDLE, FHANDLE, FHANDLE> stackPushBackAction,
            int imageWidth, int imageHeight, ImageType imageType, int imageCh, double param1, double param2)
        {
            // The stacks stay separate, so each channel's stack is computed independently and gets
            // its own index result.
            FHANDLE hstack_r = (FHANDLE)System.IntPtr.Zero;
            FHANDLE hstack_g = (FHANDLE)System.IntPtr.Zero;
            FHANDLE hstack_b = (FHANDLE)System.IntPtr.Zero;

            CFviImage out_allinfocus = new CFviImage(imageWidth, imageHeight, imageType, imageCh, 1);
            // Unlike _executeSimple, the index image here has imageCh channels, so that each
            // computed channel writes its index into its own plane.
            CFviImage out_index = new CFviImage(imageWidth, imageHeight, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, imageCh, 1);

            int ret = 0;

            try
            {
                // 画像スタックの初期化（断片画像の自動開放 OFF）
                hstack_r = fvalgcli.api.fnFIE_imgstack_alloc(f_imgstack_add_img_mode.F_IS_OP_GETHANDLE, true);
                hstack_g = fvalgcli.api.fnFIE_imgstack_alloc(f_imgstack_add_img_mode.F_IS_OP_GETHANDLE, true);
                hstack_b = fvalgcli.api.fnFIE_imgstack_alloc(f_imgstack_add_img_mode.F_IS_OP_GETHANDLE, true);

                // All three stacks are allocated before any is checked. If one of them is zero,
                // the exception still passes through the finally block, which disposes all three.
                if (System.IntPtr.Zero == hstack_r)
                {
                    throw new FvException((f_err)(-1), "画像スタックの初期化に失敗しました");
                }
                if (System.IntPtr.Zero == hstack_g)
                {
                    throw new FvException((f_err)(-1), "画像スタックの初期化に失敗しました");
                }
                if (System.IntPtr.Zero == hstack_b)
                {
                    throw new FvException((f_err)(-1), "画像スタックの初期化に失敗しました");
                }

                // 画像配列から画像を１枚ずつ取り出し，スタックに追加する
                foreach (var img in imageList)
                {
                    // The callback decides how each image is split across the three stacks. A null
                    // callback leaves every stack empty.
                    if (stackPushBackAction != null) stackPushBackAction(img, hstack_r, hstack_g, hstack_b);
                }

                // 全焦点画像の計算
                ret = fvalgcli.api.fnFIE_allinfocus(hstack_r, fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_allinfocus.GetFIERoot(), 0, 0, 0, imageWidth, imageHeight), fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_index.GetFIERoot(), 0, 0, 0, imageWidth, imageHeight), Mode, param1, param2);
                if (ret != FVILstd.FVI_SUCCESS)
                {
                    throw new FvException(ret, "全焦点画像の計算に失敗しました");
                }
                ret = fvalgcli.api.fnFIE_allinfocus(hstack_g, fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_allinfocus.GetFIERoot(), 1, 0, 0, imageWidth, imageHeight), fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_index.GetFIERoot(), 1, 0, 0, imageWidth, imageHeight), Mode, param1, param2);
                if (ret != FVILstd.FVI_SUCCESS)
                {
                    throw new FvException(ret, "全焦点画像の計算に失敗しました");
                }
                ret = fvalgcli.api.fnFIE_allinfocus(hstack_b, fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_allinfocus.GetFIERoot(), 2, 0, 0, imageWidth, imageHeight), fvalgcli.api.fnFIE_img_child_alloc_single_ch(out_index.GetFIERoot(), 2, 0, 0, imageWidth, imageHeight), Mode, param1, param2);
                if (ret != FVILstd.FVI_SUCCESS)
                {
                    throw new FvException(ret, "全焦点画像の計算に失敗しました");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Disposed in the same order they were allocated, after both success and failure.
                hstack_r.Dispose();
                hstack_g.Dispose();
                hstack_b.Dispose();
            }

            DataOut[0].Data = out_allinfocus;
            DataOut[1].Data = out_index;
        }

        internal void execute()
        {
            // The input must be a List<CFviImage>. Any other type yields null here and is reported
            // the same way as a missing list.
            List<CFviImage> imageList = DataIn[0].Data as List<CFviImage>;

            if (null == imageList)
            {
                throw new Exception("画像配列を入力してください");
            }
            if (0 >= imageList.Count)
            {
                throw new Exception("画像配列が空です");
            }

            // The first image sets the geometry and type for the whole run. The later images are
            // pushed without a size check.
            int imageWidth = imageList[0].HorzSize;
            int imageHeight = imageList[0].VertSize;
            ImageType imageType = imageList[0].ImageType;
            int imageCh = imageList[0].Channel;

            // Both parameters stay 0 for any mode other than LOG and DOA. LOG sets only p1. The
            // integer DoA values are widened to double.
            double p1 = 0.0;
            double p2 = 0.0;
            switch(Mode)
            {
                case f_allinfocus_mode.F_ALLINFOCUS_LOG:
                    p1 = LoGParam1;
                    break;
                case f_allinfocus_mode.F_ALLINFOCUS_DOA:
                    p1 = DoAParam1;
                    p2 = DoAParam2;
                    break;
            }

            // With splitting off, color images go to the single stack as they are and get a
            // single-channel index image.
            if (!IsSplitIfColor) // カラー画像をそのまま処理する場合
            {
                _executeSimple(imageList, imageWidth, imageHeight, imageType, imageCh, p1, p2);
            }
            else // カラー画像を3chに分けて処理する場合
            {
                Action<CFviImage, FHANDLE, FHANDLE, FHANDLE> stackPushBackAction;
                // A single-channel image is either grayscale or packed color, so the pixel type
                // decides which path it takes.
                if (1 == imageCh)  // モノクロ、もしくはカラー画像をコンバートしてから処理する場合
                {
                    // モノクロ画像の場合はそのまま処理
                    if (ImageType.FVI_IMAGE_TYPE_RGBQUAD != imageType && ImageType.FVI_IMAGE_TYPE_RGBTRIPLE != imageType)
                    {
                        _executeSimple(imageList, imageWidth, imageHeight, imageType, imageCh, p1, p2);
                        return;
                    }

                    // カラー画像をコンバートしてから処理
                    stackPushBackAction = (CFviImage img, FHANDLE hstack_r, FHANDLE hstack_g, FHANDLE hstack_b) => {
                        // Packed color is unpacked into a temporary three-plane unsigned char
                        // image. A child view of each plane is then pushed onto the matching
                        // stack.
                        using (CFviImage cimg = new CFviImage(imageWidth, imageHeight, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 3, 1))
                        {
                            int ret = 0;
                            ret = fvalgcli.api.fnFIE_unpacking_rgb(img.GetFIERoot(), cimg.GetFIERoot());
                            if (ret != FVILstd.FVI_SUCCESS)
                            {
                                throw new FvException(ret, "カラー画像のチャネル分解に失敗しました");
                            }
                            ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_r, fvalgcli.api.fnFIE_img_child_alloc_single_ch(cimg.GetFIERoot(), 0, 0, 0, imageWidth, imageHeight));
                            if (ret != FVILstd.FVI_SUCCESS)
                            {
                                throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                            }
                            ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_g, fvalgcli.api.fnFIE_img_child_alloc_single_ch(cimg.GetFIERoot(), 1, 0, 0, imageWidth, imageHeight));
                            if (ret != FVILstd.FVI_SUCCESS)
                            {
                                throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                            }
                            ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_b, fvalgcli.api.fnFIE_img_child_alloc_single_ch(cimg.GetFIERoot(), 2, 0, 0, imageWidth, imageHeight));
                            if (ret != FVILstd.FVI_SUCCESS)
                            {
                                throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                            }
                        }
                    };
                    // The outputs are built as unsigned char with 3 channels, matching the
                    // unpacked planes rather than the packed input type.
                    _execute3SplitStacks(imageList, stackPushBackAction, imageWidth, imageHeight, ImageType.FVI_IMAGE_TYPE_UNSIGNED_CHAR, 3, p1, p2);
                }
                else // マルチチャネル画像の場合はここに来ます．
                {
                    // Input that is already multi-channel needs no unpacking. Child views of
                    // channels 0 to 2 of the input image are pushed directly.
                    stackPushBackAction = (CFviImage img, FHANDLE hstack_r, FHANDLE hstack_g, FHANDLE hstack_b) => {
                        int ret = 0;
                        ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_r, fvalgcli.api.fnFIE_img_child_alloc_single_ch(img.GetFIERoot(), 0, 0, 0, imageWidth, imageHeight));
                        if (ret != FVILstd.FVI_SUCCESS)
                        {
                            throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                        }
                        ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_g, fvalgcli.api.fnFIE_img_child_alloc_single_ch(img.GetFIERoot(), 1, 0, 0, imageWidth, imageHeight));
                        if (ret != FVILstd.FVI_SUCCESS)
                        {
                            throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                        }
                        ret = fvalgcli.api.fnFIE_imgstack_push_back(hstack_b, fvalgcli.api.fnFIE_img_child_alloc_single_ch(img.GetFIERoot(), 2, 0, 0, imageWidth, imageHeight));
                        if (ret != FVILstd.FVI_SUCCESS)
                        {
                            throw new FvException(ret, "画像スタックへのデータ追加に失敗しました");
                        }
                    };
                    // The input's own type and channel count are passed through, so the outputs
                    // match the input's layout.
                    _execute3SplitStacks(imageList, stackPushBackAction, imageWidth, imageHeight, imageType, imageCh, p1, p2);
                }
            }
        }

        public override void Execute(object sender, EventArgs e)
        {
            // Execute and Update both rerun the whole computation from the current input.
            execute();
        }

        public override void Update(object sender, EventArgs e)
        {
            execute();
        }

        public override void Prepare(object sender, EventArgs e)
        {
        }

        public override void Restore(object sender, EventArgs e)
        {
        }

        public override void Reset(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The overlay figures are cleared first. Then the first output is shown, and any exception
        /// from the assignment is swallowed, leaving the view without a new image.
        /// </summary>
        public override void Draw(CFviImageView view)
        {
            Clear(view);
            try
            {
                view.Image = DataOut[0].Data as CFviImage;
            }
            catch { }
        }

        public override void Clear(CFviImageView view)
        {
            // Each figure is disposed before the list is emptied, so clearing releases the figures
            // and not only the references to them.
            for (int ff = 0; ff < OverlayOut.Figures.Count; ff++)
                OverlayOut.Figures[ff].Dispose();
            OverlayOut.Figures.Clear();
        }

        public override void ChangeVisibleLevel(VisibleLevel level)
        {
            base.ChangeVisibleLevel(level);
        }
    }
}
