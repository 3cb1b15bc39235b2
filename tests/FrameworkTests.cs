using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.CE.Core.Services;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    /// <summary>A caller's own service, as the services file names it.</summary>
    public class RecordingService : ServiceBase, IRunnable
    {
        public static readonly List<string> Calls = new List<string>();
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            Calls.Add("init " + name + " " + configSection["Setting", 0]);
        }
        public override void AddProvider(IProvider provider)
        {
            base.AddProvider(provider);
            Calls.Add("add " + provider.Name);
        }
        public void Run() { Calls.Add("run " + Name + " " + _providers.Count); }
        public override void Dispose() { Calls.Add("dispose " + Name); base.Dispose(); }
    }

    public class RecordingProvider : IProvider
    {
        private string _name;
        public string Name { get { return _name; } }
        public string Description { get { return "records"; } }
        public void Initialise(string name, IConfigSection configSection) { _name = name; RecordingService.Calls.Add("init " + name); }
        public void Dispose() { RecordingService.Calls.Add("dispose " + _name); }
        public string VersionNumber { get { return "1.0"; } }
        public int MajorNumber { get { return 1; } }
        public int MinorNumber { get { return 0; } }
        public DateTime Date { get { return DateTime.Now; } }
    }

    public class FrameworkTests
    {
        private static IConfigSection Section(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return new XmlConfigSection(document.DocumentElement);
        }

        [Fact]
        public void ConfigSectionReadsTypedSettingsSectionsAndCustomNode()
        {
            IConfigSection section = Section("<Service Port='861' Shared='true' Name='x'><Stream ClassName='a'/><Custom><T>Login</T></Custom></Service>");
            Assert.Equal(861, section["Port", 860]);
            Assert.Equal(7, section["Missing", 7]);
            Assert.True(section["Shared", false]);
            Assert.Equal("x", section["Name", "y"]);
            Assert.Equal("Stream", section.GetConfigSection("Stream").Key);
            IConfigSection missing = section.GetConfigSection("VirtualPort");
            Assert.Null(missing.Key);
            Assert.Equal(4, missing["PortNumber", 4]);
            Assert.Equal("Login", section.CustomNode.FirstChild.InnerText);
            Assert.Null(missing.CustomNode);
            Assert.Null(section.CreateInstance("EventFactoryType"));
        }

        [Fact]
        public void LoaderCreatesNamedClassAndReportsBadName()
        {
            IConfigSection section = Section("<S Good='MelbeMex.Sys.Threading.EventFactory, MelbeMex.Transport.CE.Core' Bad='No.Such.Class, Nowhere'/>");
            Assert.IsType<EventFactory>(section.CreateInstance("Good"));
            TypeLoadException ex = Assert.Throws<TypeLoadException>(() => TypeHelper.CreateConfiguredInstance(section, "Bad"));
            Assert.Contains("No.Such.Class", ex.Message);
        }

        [Fact]
        public void ResponseTimerFiresRestartsAndClears()
        {
            ResponseTimer timer = new ResponseTimer(null);
            List<string> fired = new List<string>();
            AutoResetEvent firedEvent = new AutoResetEvent(false);
            timer.ResponseTimedOut += delegate(object cookie, object data) { lock (fired) fired.Add(cookie + "=" + data); firedEvent.Set(); };
            DateTime start = DateTime.Now;
            timer.SetTimer("a", 1, 300);
            timer.SetTimer("cleared", 2, 100);
            timer.ClearTimer("cleared");
            Thread.Sleep(150);
            timer.SetTimer("a", 3, 300);
            Assert.True(firedEvent.WaitOne(2000));
            Assert.True((DateTime.Now - start).TotalMilliseconds >= 400);
            Thread.Sleep(300);
            timer.Dispose();
            Assert.Equal(new[] { "a=3" }, fired);
        }

        [Fact]
        public void ResponseTimerEntrySetAgainInItsBatchWaitsForItsNewTime()
        {
            ResponseTimer timer = new ResponseTimer(null);
            List<object> fired = new List<object>();
            timer.ResponseTimedOut += delegate(object cookie, object data)
            {
                lock (fired) fired.Add(cookie);
                if (cookie.Equals("busy"))
                    Thread.Sleep(200); // "a" and "b" fall due meanwhile and fire in one batch
                else if (fired.Count == 2)
                    timer.SetTimer(cookie.Equals("a") ? "b" : "a", null, 300);
            };
            timer.SetTimer("busy", null, 0);
            Thread.Sleep(50);
            timer.SetTimer("a", null, 10);
            timer.SetTimer("b", null, 10);
            Thread.Sleep(300);
            Assert.Equal(2, fired.Count);
            Thread.Sleep(300);
            timer.Dispose();
            Assert.Equal(3, fired.Count);
        }

        [Fact]
        public void ServiceBaseKeepsFirstProviderOfANameAndDisposesThem()
        {
            RecordingService service = new RecordingService();
            RecordingProvider first = new RecordingProvider();
            first.Initialise("p", null);
            RecordingProvider second = new RecordingProvider();
            second.Initialise("p", null);
            service.AddProvider(first);
            service.AddProvider(second);
            List<object> providers = new List<object>();
            foreach (object p in service) providers.Add(p);
            Assert.Same(first, Assert.Single(providers));
            service.Dispose();
            Assert.Empty(service);
        }

        [Fact]
        public void StartProgramInitialisesRunsAndDisposesServices()
        {
            string file = Path.Combine(Path.GetTempPath(), "framework-test-services.xml");
            File.WriteAllText(file, "<Services>" +
                "<Service Name='Broken' Class='No.Such.Service, Nowhere'/>" +
                "<Service Name='Rec' Setting='5' Class='MelbeMex.Transport.CE.Core.Tests.RecordingService, MelbeMex.Transport.CE.Core.Tests'>" +
                "<Provider Name='P1' Class='MelbeMex.Transport.CE.Core.Tests.RecordingProvider, MelbeMex.Transport.CE.Core.Tests'/></Service>" +
                "</Services>");
            RecordingService.Calls.Clear();
            Thread shell = new Thread(() => MelbeMex.Transport.CE.Shell.Program.Main(new[] { file }));
            shell.SetApartmentState(ApartmentState.STA);
            shell.Start();
            Form form = null;
            for (int i = 0; i < 100 && form == null; i++)
            {
                Thread.Sleep(100);
                foreach (Form f in Application.OpenForms) if (f.Text == "MelbeMex Shell") form = f;
            }
            Assert.NotNull(form);
            Assert.IsType<RecordingService>(ServicesList.Instance["Rec"]);
            Assert.Null(ServicesList.Instance["Broken"]);
            form.Invoke(new MethodInvoker(form.Close));
            Assert.True(shell.Join(5000));
            Assert.Equal(new[] { "init Rec 5", "init P1", "add P1", "run Rec 1", "dispose Rec", "dispose P1" }, RecordingService.Calls);
        }
    }
}
