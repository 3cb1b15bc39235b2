/*
 * Computes an integer luminance from RGB using 30, 59 and 11 percent weights, so white gives 254.
 */
using System.Drawing;

namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// Summary description for ColorHelper.
    /// </summary>
    public class ColorHelper
    {
        public static int GetLuminance(Color color)
        {
            return color.R * 30 / 100 + color.G * 59 / 100 + color.B * 11 / 100;
        }
    }
}
