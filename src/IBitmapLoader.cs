/*
 * Declares bitmap operations: opening a file as a stream, drawing a stream into a bitmap
 * rectangle, and two alpha blends.
 */
using System.Drawing;
using System.IO;

namespace MelbeMex.Transport.CE.Core
{
    public interface IBitmapLoader
    {
        Stream LoadFromFile(string fileName);

        void Render(Stream reference, Bitmap destBitmap, Rectangle destRect);

        Bitmap AlphaBlend(Bitmap original, byte alpha, Color color);

        void AlphaBlend(Bitmap target, byte alpha, Bitmap alphaBitmap);
    }
}
