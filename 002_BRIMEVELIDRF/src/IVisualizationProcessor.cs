/*
 * Contract for rendering pages to bitmap bytes at a scale, measuring text in pixels, painting the
 * full canvas and reporting mouse-over elements through an event.
 */
using System.Windows.Forms;
using System.Drawing;
using BRIMEVEL.General;
using SDMS.Silverlight.Drawing;

namespace BRIMEVEL.IDRF
{
    public interface IVisualizationProcessor
    {
        byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy);
        /// <summary>
        /// Fullest overload, adding ScreenshotOptions, ObjectsCanvasPaint and a TLocation to the
        /// page index and scale.
        /// </summary>
        byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy, ScreenshotOptions so, ObjectsCanvasPaint ocp, TLocation Location);
        byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy, ScreenshotOptions so, ObjectsCanvasPaint ocp);
        SDMS.Silverlight.Drawing.RectangleF MeasureStringInPixels(System.Drawing.Graphics g, string text, System.Drawing.Font f);
        event VisualizationProcessor.MouseHandelerList MouseOverElement;
        void MouseOverRequested(TLocation location, MouseEventArgs me);
        void PaintFullCanvas(VisualizationProcessor.CanvasPaintEventArgs e);

        
    }
}
