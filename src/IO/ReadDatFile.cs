/*
 * Reads a line-oriented .dat text file, where an optional first line holds an integer version.
 * Each later line is read whole or split on a separator, and its values are parsed into ints,
 * bools, doubles, chars or dates. Reading keeps state: ReadNextLine and SplitNextLine replace the
 * current line and reset a cursor, and the ReadNextSplitAs methods move that cursor across the
 * current line's fields. The %NewLine% placeholder is turned back into \n when a line is read.
 * Parse and range failures surface as IOException.
 */
using System;
using System.IO;
using System.Globalization;
using MelbeMex.Sys.IO;

namespace MelbeMex.Transport.CE.Core.IO
{
    /// <summary>
    /// Class to help in reading a .dat file
    /// </summary>
    public class ReadDatFile : IDisposable
    {
        StreamReader _reader;
        string _line;
        int _versionNumber;
        /// <summary>
        /// Holds the fields of the current line; it is empty after ReadNextLine and null after
        /// SplitNextLine meets a blank or missing line.
        /// </summary>
        string[] _splits;
        /// <summary>
        /// Index of the last field read; -1 means no field has been read yet, so the next read
        /// takes index 0.
        /// </summary>
        int _splitIndex;

        public int VersionNumber { get{ return _versionNumber;}}
        public string Line { get { return _line; } }
        public ReadDatFile(string fileName, bool readVersionNumber)
        {
            try
            {
                string filePath = SatelliteFile.ResolveFileName(fileName);

                if (File.Exists(filePath))
                {
                    _reader = new StreamReader(filePath);
                }
                else
                {
                    // A missing file throws here, and the catch below rethrows it as a new
                    // IOException with the same message.
                    throw new IOException(string.Format("File {0} does not exist", filePath));
                }
                // -1 marks that no version line was read; when readVersionNumber is set, the first
                // line must parse as an int or construction fails.
                _versionNumber = -1;
                if (readVersionNumber)
                    _versionNumber = ReadNextLineAsInt();
            }
            catch (System.Exception ex)
            {
                // If the version line fails to parse, the reader that is already open is closed
                // before the exception leaves the constructor.
                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
                }
                throw new IOException(ex.Message, ex.InnerException);
            }
        }

        public static bool FileExists(string fileName)
        {
            string filePath = SatelliteFile.ResolveFileName(fileName);
            return File.Exists(filePath);
        }
        public void Close()
        {
            if (_reader != null)
            {
                _reader.Close();
                _reader = null;
            }
        }

        public string ReadNextLine()
        {
            // At end of file _line becomes null and is returned as it is.
            _line = _reader.ReadLine();
            if ((_line != null) && (_line != string.Empty))
            {
                _line = UnformatNewLine(_line);
            }
            // Reading a whole line discards the previous line's fields, so any split read after
            // this throws until SplitNextLine is called.
            _splits = new string[0];
            _splitIndex = -1;
            return _line;
        }

        public string[] SplitNextLine(char splitChar, int expectedNumberOfSplits)
        {
            ReadNextLine(); // Increases line number
            if ((_line != null) && (_line != string.Empty))
            {
                _splits = _line.Split(splitChar);                       // Split it up
                _splitIndex = -1;
                // An expected count of 0 rejects every non-empty line, a positive count must equal
                // the field count exactly, and a negative count skips the check. For example,
                // "a,b,c" passes with 3 and throws with 2.
                if (((expectedNumberOfSplits == 0) && !_line.Equals(string.Empty)) 
                    || ((expectedNumberOfSplits > 0) && (expectedNumberOfSplits != _splits.Length)))
                                                    // Check it
                    throw new IOException(string.Format("Different number of splits in '{0}', expected: {1}, actual{2}", _line, expectedNumberOfSplits, _splits.Length));
            }
            else
            {
                _splits = null;
                _splitIndex = -1;
            }
            return _splits;
        }

        public bool HasAnotherSplit()
        {
            // True while at least one field lies past the cursor; false for null splits or once
            // the last field has been read.
            if ((_splits != null) && (_splitIndex < (_splits.Length - 1)))
                return true;
            return false;
        }

        // Some standard types
        public int ReadNextLineAsInt()
        {
            try
            {
                ReadNextLine();
                // A null line at end of file makes Parse throw, and that is reported the same way
                // as bad text.
                return Int32.Parse(_line);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to an int", _line), ex);
            }
        }

        public bool ReadNextLineAsBool()
        {
            try
            {
                ReadNextLine();
                return bool.Parse(_line);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to a bool", _line), ex);
            }
        }

        public double ReadNextLineAsDouble()
        {
            try
            {
                ReadNextLine();
                return Double.Parse(_line);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to a double", _line), ex);
            }
        }

        public char ReadNextLineAsChar()
        {
            try
            {
                ReadNextLine();
                // An empty or null line fails on indexing and is reported as a conversion error.
                return _line[0];
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to a char", _line), ex);
            }
        }

        public DateTime ReadNextLineAsDateTime()
        {
            try
            {
                ReadNextLine();
                // Parses with the current culture, whereas the overload below needs an exact
                // format under the invariant culture.
                return DateTime.Parse(_line);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to a dateTime", _line), ex);
            }
        }

        public DateTime ReadNextLineAsDateTime(string format)
        {
            try
            {
                ReadNextLine();
                return DateTime.ParseExact(_line, format, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next line '{0}' to a dateTime", _line), ex);
            }
        }


        // Reading split information.
        public string ReadNextSplitAsString()
        {
            IncreaseSplitIndex();
            return UnformatNewLine(_splits[_splitIndex]);
        }

        public int ReadNextSplitAsInt()
        {
            IncreaseSplitIndex();
            try
            {
                return Int32.Parse(_splits[_splitIndex]);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next split '{0}' to an int", _splits[_splitIndex]), ex);
            }
        }

        public bool ReadNextSplitAsBool()
        {
            IncreaseSplitIndex();
            try
            {
                return bool.Parse(_splits[_splitIndex]);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next split '{0}' to a bool", _splits[_splitIndex]), ex);
            }
        }

        public double ReadNextSplitAsDouble()
        {
            IncreaseSplitIndex();
            try
            {
                // Double.Parse follows the current culture, so the decimal separator in the file
                // must match it.
                return Double.Parse(_splits[_splitIndex]);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next split '{0}' to a double", _splits[_splitIndex]), ex);
            }
        }

        public DateTime ReadNextSplitAsDateTime()
        {
            IncreaseSplitIndex();
            try
            {
                return DateTime.Parse(_splits[_splitIndex]);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next split '{0}' to a dateTime", _splits[_splitIndex]), ex);
            }
        }

        public char ReadNextSplitAsChar()
        {
            IncreaseSplitIndex();
            try
            {
                // An empty field fails on indexing and is reported as a conversion error.
                return _splits[_splitIndex][0];
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Unable to convert next split '{0}' to a char", _splits[_splitIndex]), ex);
            }
        }

        private void IncreaseSplitIndex()
        {
            // The cursor moves first and is checked afterwards, so reading one field past the last
            // throws an IOException naming the line.
            _splitIndex++;
            if (_splitIndex >= _splits.Length)
                throw new IOException(string.Format("No more splits in line '{0}'", _line));
        }

        private string UnformatNewLine(string text)
        {
            // Reverses WriteDatFile's escaping.
            return text.Replace("%NewLine%", "\n");
        }

        #region IDisposable Members

        /// <summary>
        /// Calling this again does nothing, because Close clears the reader.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion
    }
}
