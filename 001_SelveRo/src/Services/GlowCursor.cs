using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelveRo.Services;

/// <summary>
/// A 48px glowing gold arrow cursor, rendered once and packed as a .cur stream
/// with its hotspot at the arrow tip.
/// </summary>
public static class GlowCursor
{
    private static MemoryStream? _keepAlive;

    public static Cursor Create()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var center = new Point(17, 18);
            // Smooth translucent gold, strongest just outside the shaft.
            for (var r = 17; r >= 4; r--)
            {
                var t = (17 - r) / 13f;
                var a = (byte)(14 + 26 * t);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a, 212, 177, 90)), null, center, r + 1.5, r + 2.5);
            }

            var fill = new SolidColorBrush(Color.FromRgb(246, 239, 216));
            var stroke = new Pen(new SolidColorBrush(Color.FromRgb(138, 112, 40)), 1.35)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                gc.BeginFigure(new Point(11, 8), true, true);
                gc.LineTo(new Point(11, 34), true, false);
                gc.LineTo(new Point(17, 28), true, false);
                gc.LineTo(new Point(25, 40), true, false);
                gc.LineTo(new Point(29, 37), true, false);
                gc.LineTo(new Point(19, 24), true, false);
                gc.LineTo(new Point(27, 24), true, false);
            }

            g.Freeze();
            dc.DrawGeometry(fill, stroke, g);
        }

        const int size = 48;
        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        var bgra = new byte[size * size * 4];
        // The render is premultiplied; a .cur's 32-bit pixels carry straight alpha.
        new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0).CopyPixels(bgra, stride: size * 4, offset: 0);
        _keepAlive = PackCur(bgra, size, hotX: 11, hotY: 8);
        return new Cursor(_keepAlive);
    }

    /// <summary>
    /// Classic .cur: a 32-bit DIB with a 1-bpp AND mask whose rows are padded to 4 bytes.
    /// </summary>
    private static MemoryStream PackCur(byte[] topDownBgra, int size, int hotX, int hotY)
    {
        var xorStride = size * 4;
        var maskStride = ((size + 31) / 32) * 4; // 1bpp rows pad to DWORD
        var xor = xorStride * size;
        var maskLen = maskStride * size;
        var dataLen = 40 + xor + maskLen;

        var ms = new MemoryStream(checked(22 + dataLen));
        using (var bw = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            bw.Write((ushort)0);
            bw.Write((ushort)2);
            bw.Write((ushort)1);
            bw.Write((byte)size);
            bw.Write((byte)size);
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((ushort)hotX);
            bw.Write((ushort)hotY);
            bw.Write(dataLen);
            bw.Write(22);

            // BITMAPINFOHEADER — height is doubled (XOR + AND)
            bw.Write(40);
            bw.Write(size);
            bw.Write(size * 2);
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            bw.Write(0); // BI_RGB
            bw.Write(xor + maskLen);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);

            // XOR: bottom-up BGRA rows.
            for (var y = size - 1; y >= 0; y--)
                bw.Write(topDownBgra, y * xorStride, xorStride);

            // AND mask: bottom-up, 1 bit per pixel, MSB first, padded to 4 bytes;
            // 1 = transparent on bitmap cursors.
            for (var y = size - 1; y >= 0; y--)
            {
                var row = new byte[maskStride];
                for (var x = 0; x < size; x++)
                {
                    if (topDownBgra[(y * size + x) * 4 + 3] < 16)
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                }

                bw.Write(row);
            }

            bw.Flush();
            ms.Position = 0;
            return ms;
        }
    }
}
