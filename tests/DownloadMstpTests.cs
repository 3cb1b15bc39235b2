using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Core.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    /// <summary>Update downloads through MstpDataHandler into the DownloadUpdates service.</summary>
    public class DownloadMstpTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dlmstp-" + Guid.NewGuid().ToString("N"));

        /// <summary>The "Models" service and its Status model: WinCE 3.1, NEC 1.4.</summary>
        private class Models : ServiceBase, IModelList, IStatusModel
        {
            public IModel GetModel(string name) => this;
            public BuildInfo CustomerBuild => new BuildInfo(3, 1, "");
            public BuildInfo MapDllBuild => null;
            public BuildInfo MapDataBuild => null;
            public float Battery => 0;
            public int NecVersionMajor => 1;
            public int NecVersionMinor => 4;
            public int ShellConfigVersionMajor => 0;
            public int ShellConfigVersionMinor => 0;
            public string SerialNumber => "";
            public TriStateStatus Ignition => 0;
        }

        public void Dispose()
        {
            ServicesList.Instance.Remove("DownloadUpdates");
            ServicesList.Instance.Remove("Models");
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// 'V' gives WinCE and NEC versions; the MCC serves "123456789" in 4-byte segments (the first answer
        /// for badSegment with a wrong checksum) and repeats the 'V' after the header: a busy provider is not asked.
        /// </summary>
        [Theory]
        [InlineData("030200010400", 0, "dd,dr1,dr2,dr3,dv", "WinCE.bin")]
        [InlineData("030100010500", 2, "cd,cr1,cr2,cr2,cr3,cv", "NEC.bin")]
        [InlineData("030100010400", 0, "", null)]
        public void VersionsReplyDownloadsTheNewerFile(string versions, int badSegment, string requests, string kept)
        {
            UiThread.Use();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Provider DownloadFolder='" + _folder + "'/>");
            DownloadUpdateService service = new DownloadUpdateService();
            foreach (string name in new[] { "WinCE", "NEC" })
            {
                DownloadUpdateProvider provider = new DownloadUpdateProvider();
                provider.Initialise(name, new XmlConfigSection(doc.DocumentElement));
                service.AddProvider(provider);
            }
            ServicesList.Instance.Add("DownloadUpdates", service);
            ServicesList.Instance.Add("Models", new Models());

            byte[] versionsReply = Hex("56000000000000" + versions);
            byte[] file = Hex("313233343536373839");
            List<string> asked = new List<string>();
            Queue<byte[]> replies = new Queue<byte[]>();
            MstpDataHandler handler = new MstpDataHandler();
            handler.Initialise("MccDataHandler", new XmlConfigSection(doc.DocumentElement));
            handler.OnSendMessageToMcc += (request, channel, type, old) =>
            {
                int n = request.Length > 3 ? request[3] : 0;
                asked.Add((char)request[0] + "" + (char)request[1] + (n > 0 ? n.ToString() : ""));
                byte[] segment = file.Skip(n * 4 - 4).Take(4).ToArray();
                bool spoil = n == badSegment && asked.Count(a => a.EndsWith("r" + n)) == 1;
                // 'H' file, revision, segments, length; 'V' file, length, checksum, CRC-32; 'D' file, revision, segments, number, length, data, checksum
                string reply = request[1] == 'd' ? "480703000300000009" : request[1] == 'v' ? "56070000000901DDCBF43926"
                    : string.Format("4407030003{0:X4}{1:X4}{2}{3:X4}", n, segment.Length, new SoapHexBinary(segment), segment.Sum(b => b) + (spoil ? 1 : 0));
                replies.Enqueue(request.Take(1).Concat(Hex(reply)).ToArray());
                if (request[1] == 'd')
                    replies.Enqueue(versionsReply);
            };
            handler.Run();

            handler.ParseDataPacket(versionsReply);
            while (replies.Count > 0 && asked.Count < 9)
                Assert.True(handler.ParseDataPacket(replies.Dequeue()));

            Assert.Equal(requests, string.Join(",", asked));
            Assert.Equal(kept == null ? "" : kept + " 123456789", string.Join(",", Directory.GetFiles(_folder).Select(f => Path.GetFileName(f) + " " + File.ReadAllText(f))));
        }

        private static byte[] Hex(string text) => SoapHexBinary.Parse(text).Value;
    }
}
