using System.Text;

namespace MelbeMex.Sys
{
    public class StringHelper
    {
        /// <summary>
        /// The bytes as hex text, e.g. "01 AC 04" when spaced, "01ac04" in lower case unspaced.
        /// </summary>
        public static string GetBufferHexString(byte[] buffer, bool spaced, bool lowerCase)
        {
            if (buffer == null)
                return string.Empty;
            StringBuilder text = new StringBuilder();
            foreach (byte b in buffer)
            {
                if (spaced && text.Length > 0)
                    text.Append(' ');
                text.Append(b.ToString(lowerCase ? "x2" : "X2"));
            }
            return text.ToString();
        }
    }
}
