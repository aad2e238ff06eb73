// Stand-in for System.Drawing's Graphics.DrawRectangle(Pen, RectangleF) overload, which .NET
// Framework 4.8 lacks.
namespace System.Drawing;

internal static class GraphicsRectangleFShims
{
    public static void DrawRectangle(this Graphics graphics, Pen pen, RectangleF rectangle) =>
        graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
}
