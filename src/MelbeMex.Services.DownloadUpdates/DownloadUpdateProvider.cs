using System;
using System.IO;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Services.DownloadUpdates
{
    /// <summary>
    /// Downloads one file from the MCC in segments, numbered 1 to the segment count like the MCC's
    /// split packets. The segments are appended in turn to "FileName.part" in the download folder,
    /// each next one asked for through OnDownloadSegment; once all are in the verify is asked for
    /// through OnRetrieveVerify, and the file is kept under FileName only when its length, additive
    /// checksum and CRC-32 match the verify. Settings: DownloadFolder (default "Downloads" beside
    /// the program) and FileName (default the provider name + ".bin").
    /// </summary>
    public class DownloadUpdateProvider : ProviderBase, IDownloadUpdateProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DownloadUpdateProvider));
        private static readonly uint[] _crcTable = CreateCrcTable();

        private readonly object _sync = new object();
        private string _fileName;
        private string _partFileName;
        private DownloadUpdateState _state = DownloadUpdateState.Waiting;
        private int _fileNo;
        private int _revision;
        private int _totalSegments;
        private int _nextSegment;

        public event DownloadSegment OnDownloadSegment;
        public event VerifyDownload OnRetrieveVerify;

        public override string Description
        {
            get { return "Download of " + _name; }
        }

        public DownloadUpdateState State
        {
            get { return _state; }
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            string folder = SatelliteFile.ResolveFileName(configSection["DownloadFolder", "Downloads"]);
            Directory.CreateDirectory(folder);
            _fileName = Path.Combine(folder, configSection["FileName", name + ".bin"]);
            _partFileName = _fileName + ".part";
            _log.InfoFormat("{0} downloads to {1}", _name, _fileName);
        }

        /// <summary>
        /// Starts the download the MCC's header describes, whatever the state, and asks for segment 1.
        /// </summary>
        public void NewUpdateToDownload(int fileNo, int revision, int totalSegments, uint fileLength)
        {
            lock (_sync)
            {
                _log.InfoFormat("{0} download of file {1} revision {2}: {3} segments, {4} bytes", _name, fileNo, revision, totalSegments, fileLength);
                _fileNo = fileNo;
                _revision = revision;
                _totalSegments = totalSegments;
                _nextSegment = 1;
                File.WriteAllBytes(_partFileName, new byte[0]);
                _state = DownloadUpdateState.Downloading;
                RequestNext();
            }
        }

        /// <summary>
        /// Appends the segment asked for; segments of another file or out of turn are ignored.
        /// </summary>
        public void SegmentsDownloaded(int fileNo, int revision, int totalSegments, SegmentData[] segments)
        {
            lock (_sync)
            {
                if (_state != DownloadUpdateState.Downloading || fileNo != _fileNo || revision != _revision || totalSegments != _totalSegments)
                {
                    _log.InfoFormat("{0} ignores segments of file {1} revision {2} while {3}", _name, fileNo, revision, _state);
                    return;
                }
                using (FileStream stream = new FileStream(_partFileName, FileMode.Append))
                {
                    foreach (SegmentData segment in segments)
                    {
                        if (segment.SegmentNumber != _nextSegment)
                        {
                            _log.InfoFormat("{0} ignores segment {1}, waiting for {2}", _name, segment.SegmentNumber, _nextSegment);
                            continue;
                        }
                        stream.Write(segment.Data, 0, segment.Data.Length);
                        _log.InfoFormat("{0} stored segment {1} of {2}", _name, _nextSegment, _totalSegments);
                        _nextSegment++;
                    }
                }
                RequestNext();
            }
        }

        /// <summary>
        /// Keeps the file when it matches the MCC's length, checksum (low 16 bits of the byte sum)
        /// and CRC-32, otherwise deletes it; then waits for the next download.
        /// </summary>
        public void VerifyDownload(uint fileLength, uint crc32, int checksum)
        {
            lock (_sync)
            {
                if (_state != DownloadUpdateState.Verifying)
                {
                    _log.InfoFormat("{0} ignores a verify while {1}", _name, _state);
                    return;
                }
                byte[] data = File.ReadAllBytes(_partFileName);
                uint sum = 0;
                uint crc = 0xFFFFFFFF;
                foreach (byte b in data)
                {
                    sum += b;
                    crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
                }
                crc ^= 0xFFFFFFFF;
                sum &= 0xFFFF;
                if (data.Length == fileLength && sum == checksum && crc == crc32)
                {
                    File.Delete(_fileName);
                    File.Move(_partFileName, _fileName);
                    _log.InfoFormat("{0} file {1} revision {2} verified, kept as {3}", _name, _fileNo, _revision, _fileName);
                }
                else
                {
                    File.Delete(_partFileName);
                    _log.InfoFormat("{0} file {1} revision {2} rejected: length {3}/{4}, checksum {5}/{6}, CRC-32 {7:X8}/{8:X8}",
                        _name, _fileNo, _revision, data.Length, fileLength, sum, checksum, crc, crc32);
                }
                _state = DownloadUpdateState.Waiting;
            }
        }

        public void RequestSegmentFailed()
        {
            _log.InfoFormat("{0} segment {1} failed", _name, _nextSegment);
        }

        /// <summary>
        /// Asks again for the segment still wanted (the failed one).
        /// </summary>
        public void RequestNextSegment()
        {
            lock (_sync)
            {
                if (_state == DownloadUpdateState.Downloading)
                {
                    RequestNext();
                }
            }
        }

        /// <summary>
        /// Asks for the next segment, or for the verify once all are in.
        /// </summary>
        private void RequestNext()
        {
            if (_nextSegment <= _totalSegments)
            {
                _log.InfoFormat("{0} asks for segment {1} of {2}", _name, _nextSegment, _totalSegments);
                DownloadSegment handler = OnDownloadSegment;
                if (handler != null)
                    handler(_name, _nextSegment);
            }
            else
            {
                _state = DownloadUpdateState.Verifying;
                _log.InfoFormat("{0} has all {1} segments, asks for the verify", _name, _totalSegments);
                VerifyDownload handler = OnRetrieveVerify;
                if (handler != null)
                    handler(_name);
            }
        }

        private static uint[] CreateCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
    }
}
