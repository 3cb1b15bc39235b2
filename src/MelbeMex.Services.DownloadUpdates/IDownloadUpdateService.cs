using MelbeMex.Sys.Services;

namespace MelbeMex.Services.DownloadUpdates
{
    public enum DownloadUpdateState
    {
        Waiting,
        Downloading,
        Verifying
    }

    /// <summary>
    /// Asks the MCC for a segment of the named download.
    /// </summary>
    public delegate void DownloadSegment(string name, int segmentNumber);

    /// <summary>
    /// Asks the MCC for the verify data of the named download.
    /// </summary>
    public delegate void VerifyDownload(string name);

    public class SegmentData
    {
        private readonly int _segmentNumber;
        private readonly byte[] _data;

        public SegmentData(int segmentNumber, byte[] data)
        {
            _segmentNumber = segmentNumber;
            _data = data;
        }

        public int SegmentNumber
        {
            get { return _segmentNumber; }
        }

        public byte[] Data
        {
            get { return _data; }
        }
    }

    /// <summary>
    /// One file downloaded from the MCC in segments.
    /// </summary>
    public interface IDownloadUpdateProvider : IProvider
    {
        DownloadUpdateState State { get; }
        event DownloadSegment OnDownloadSegment;
        event VerifyDownload OnRetrieveVerify;
        void NewUpdateToDownload(int fileNo, int revision, int totalSegments, uint fileLength);
        void SegmentsDownloaded(int fileNo, int revision, int totalSegments, SegmentData[] segments);
        void VerifyDownload(uint fileLength, uint crc32, int checksum);
        void RequestSegmentFailed();
        void RequestNextSegment();
    }

    /// <summary>
    /// The download providers, found by name ("WinCE", "NEC", "ShellConfig").
    /// </summary>
    public interface IDownloadUpdateService : IService
    {
        IDownloadUpdateProvider this[string name] { get; }
    }
}
