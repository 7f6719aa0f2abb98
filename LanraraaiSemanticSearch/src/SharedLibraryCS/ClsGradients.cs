/*
 * Paints a control's background as a vertical gradient between two colours, redrawn whenever the
 * control is resized.
 */
using System.Drawing.Drawing2D;

namespace SharedLibraryCS
{
    public static class ClsGradients
    {
        /// <summary>
        /// Paints the gradient now and again after every resize, so the stretched bitmap always has
        /// the control's current size. Each call adds another Resize handler.
        /// </summary>
        public static void PaintControl(Control control, Color color1, Color color2)
        {
            void Apply()
            {
                // A collapsed or minimized control can have zero width or height, and a zero-sized
                // Bitmap throws, so the current image stays.
                if (control.Width <= 0 || control.Height <= 0)
                    return;
                var bitmap = new Bitmap(control.Width, control.Height);
                using (var g = Graphics.FromImage(bitmap))
                using (var brush = new LinearGradientBrush(new Rectangle(0, 0, control.Width, control.Height), color1, color2, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush, 0, 0, control.Width, control.Height);
                }
                // The old bitmap is disposed only after the new one is assigned, so the control
                // never shows a disposed image.
                var old = control.BackgroundImage;
                control.BackgroundImageLayout = ImageLayout.Stretch;
                control.BackgroundImage = bitmap;
                old?.Dispose();
            }

            Apply();
            control.Resize += (sender, e) => Apply();
        }
    }
}
