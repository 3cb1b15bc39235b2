/*
 * Writes the .dat format that ReadDatFile reads. The constructor creates or overwrites the file
 * and writes the version number as its first line. Callers then add values, separators and line
 * breaks in order. Only strings are escaped: each kind of line break becomes the %NewLine%
 * placeholder, so a value stays on one line.
 */
using System;
using System.IO;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Class to help in writing a .dat file
    /// </summary>
    public class WriteDatFile : IDisposable
    {
        StreamWriter _writer;

        public WriteDatFile(string fileName, int versionNumber)
        {
            string filePath = SatelliteFile.ResolveFileName(fileName);

            try
            {
                _writer = File.CreateText(filePath);
                _writer.Write(versionNumber);
                _writer.WriteLine();
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception of the IOException.
                throw new IOException(string.Format("unable to write {0}", filePath), ex);
            }
        }

        public void Close()
        {
            // Setting the writer to null makes a second Close or Dispose do nothing.
            if (_writer != null)
            {
                _writer.Flush();
                _writer.Close();
                _writer = null;
            }
        }

        public void WriteNewLine()
        {
            _writer.WriteLine();
        }

        public void WriteSplitChar(char splitChar)
        {
            _writer.Write(splitChar);
        }

        public void Write(string value)
        {
            _writer.Write(FormatNewLine(value));
        }

        public void Write(int value)
        {
            _writer.Write(value);
        }

        public void Write(bool value)
        {
            _writer.Write(value);
        }

        public void Write(double value)
        {
            _writer.Write(value);
        }

        public void Write(char value)
        {
            _writer.Write(value);
        }

        private string FormatNewLine(string text)
        {
            // replace any carriage return/line feed combination
            // with a placefolder to denote the \n on the phone.
            if (-1 != text.IndexOf('\r'))
                text = text.Replace(new string(new char[] { '\r', '\n' }), "\n").Replace('\r', '\n');
            // For example, "a\r\nb\rc" becomes "a\nb\nc" above and then "a%NewLine%b%NewLine%c"
            // here.
            if (-1 != text.IndexOf("\n"))
                text = text.Replace("\n", "%NewLine%");
            return text;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

    }
}
