using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    /// <summary>The DownloadUpdates service loaded from a services-file element, served by a stand-in MCC.</summary>
    public class DownloadUpdateTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dltests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// "123456789" in 4-byte segments; a failing segment 2 when asked; the verify with the file's
        /// length, byte sum 477 and the given CRC-32 (0xCBF43926 is the file's).
        /// </summary>
        [Theory]
        [InlineData(false, 0xCBF43926u, true, "1,2,3,v")]
        [InlineData(true, 0xCBF43926u, true, "1,2,2,3,v")]
        [InlineData(false, 0xCBF43927u, false, "1,2,3,v")]
        public void DownloadKeepsOnlyVerifiedFile(bool failSegment2, uint crc32, bool kept, string asked)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Service Name='DownloadUpdates' Class='MelbeMex.Services.DownloadUpdates.DownloadUpdateService, MelbeMex.Transport.CE.Core'>"
                + "<Provider Name='WinCE' Class='MelbeMex.Services.DownloadUpdates.DownloadUpdateProvider, MelbeMex.Transport.CE.Core' DownloadFolder='" + _folder + "' FileName='ce.bin'/></Service>");
            IConfigSection section = new XmlConfigSection(doc.DocumentElement);
            IDownloadUpdateService service = (IDownloadUpdateService)TypeHelper.CreateConfiguredInstance(section, "Class");
            service.Initialise("DownloadUpdates", section);
            XmlConfigSection providerSection = new XmlConfigSection((XmlElement)doc.DocumentElement.FirstChild);
            IProvider added = (IProvider)TypeHelper.CreateConfiguredInstance(providerSection, "Class");
            added.Initialise("WinCE", providerSection);
            service.AddProvider(added);
            IDownloadUpdateProvider provider = service["WinCE"];

            byte[] file = Encoding.ASCII.GetBytes("123456789");
            List<string> requests = new List<string>();
            Queue<Action> mcc = new Queue<Action>();
            provider.OnDownloadSegment += (name, n) =>
            {
                requests.Add(n.ToString());
                if (failSegment2 && n == 2 && requests.Count == 2)
                    mcc.Enqueue(() => { provider.RequestSegmentFailed(); provider.RequestNextSegment(); });
                else
                    mcc.Enqueue(() => provider.SegmentsDownloaded(7, 3, 3, new[] { new SegmentData(n, file.Skip((n - 1) * 4).Take(4).ToArray()) }));
            };
            provider.OnRetrieveVerify += name =>
            {
                requests.Add("v");
                Assert.Equal(DownloadUpdateState.Verifying, provider.State);
                mcc.Enqueue(() => provider.VerifyDownload(9, crc32, 477));
            };

            provider.NewUpdateToDownload(7, 3, 3, 9);
            Assert.Equal(DownloadUpdateState.Downloading, provider.State);
            while (mcc.Count > 0)
                mcc.Dequeue()();

            Assert.Equal(asked, string.Join(",", requests));
            Assert.Equal(DownloadUpdateState.Waiting, provider.State);
            Assert.Equal(kept ? new[] { Path.Combine(_folder, "ce.bin") } : new string[0], Directory.GetFiles(_folder));
            if (kept)
                Assert.Equal(file, File.ReadAllBytes(Path.Combine(_folder, "ce.bin")));
        }
    }
}
