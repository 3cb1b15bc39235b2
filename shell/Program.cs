using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using log4net;
using log4net.Config;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core;

namespace MelbeMex.Transport.CE.Shell
{
    /// <summary>
    /// Starts the terminal: loads the services file, initialises each service and its providers in
    /// file order, runs the runnable ones and shows the main window until it is closed.
    /// </summary>
    public static class Program
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Program));

        [STAThread]
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure(new FileInfo(Assembly.GetExecutingAssembly().Location + ".config"));
            // The Windows CE stand-in seeds the registry keys that the device's OS holds.
            MelbeMex.Stubs.WinCe.WinCeRegistry.Seed();
            string servicesFile = args.Length > 0 ? args[0] : SatelliteFile.ResolveFileName("Services.xml");

            Form mainForm = new Form();
            mainForm.Text = "MelbeMex Shell";
            new UISafeInvoker(mainForm);

            List<IService> services = LoadServices(servicesFile);
            Application.Run(mainForm);

            for (int i = services.Count - 1; i >= 0; i--)
            {
                _log.InfoFormat("Disposing service {0}", services[i].Name);
                services[i].Dispose();
            }
        }

        private static List<IService> LoadServices(string servicesFile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(servicesFile);
            List<IService> services = new List<IService>();
            List<object> runnables = new List<object>();
            foreach (XmlElement serviceElement in document.DocumentElement.GetElementsByTagName("Service"))
            {
                string name = serviceElement.GetAttribute("Name");
                try
                {
                    IConfigSection section = new XmlConfigSection(serviceElement);
                    IService service = (IService)TypeHelper.CreateConfiguredInstance(section, "Class");
                    _log.InfoFormat("Initialising service {0}", name);
                    service.Initialise(name, section);
                    ServicesList.Instance.Add(name, service);
                    services.Add(service);
                    runnables.Add(service);
                    foreach (XmlElement providerElement in serviceElement.GetElementsByTagName("Provider"))
                    {
                        string providerName = providerElement.GetAttribute("Name");
                        IConfigSection providerSection = new XmlConfigSection(providerElement);
                        IProvider provider = (IProvider)TypeHelper.CreateConfiguredInstance(providerSection, "Class");
                        _log.InfoFormat("Initialising provider {0} of {1}", providerName, name);
                        provider.Initialise(providerName, providerSection);
                        service.AddProvider(provider);
                        runnables.Add(provider);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Unable to load service {0}", name), ex);
                }
            }
            foreach (object item in runnables)
            {
                IRunnable runnable = item as IRunnable;
                if (runnable != null)
                {
                    _log.InfoFormat("Running {0}", item is IService ? ((IService)item).Name : ((IProvider)item).Name);
                    try
                    {
                        runnable.Run();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error running " + item, ex);
                    }
                }
            }
            return services;
        }
    }
}
