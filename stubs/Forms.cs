/*
 * Stand-in for the host's image view (FVIL.Forms): a PictureBox that paints its CFviImage.
 */
using System.Windows.Forms;
using FVIL.Data;

namespace FVIL.Forms
{
    public class CFviImageView : PictureBox
    {
        private CFviImage _image;

        public new CFviImage Image
        {
            get { return _image; }
            set { _image = value; base.Image = value == null ? null : value.ToBitmap(); }
        }
    }
}
