// Stand-in for the phone modem, service "Phone": its GPRS data link is up while the small text file
// named by the service's GprsFile setting holds "1" (or is missing) and down while it holds "0". The
// file is read every half second; each change raises GprsActiveChanged.
//
//   echo 0 > /tmp/melbemex-gprs     GPRS down
//   echo 1 > /tmp/melbemex-gprs     GPRS up
using System.IO;
using System.Threading;
using log4net;
using MelbeMex.Services.Phone;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Stubs.Phone
{
    /// <summary>
    /// The phone service and its one provider, the modem whose GPRS state a tester sets.
    /// </summary>
    public class PhoneStandIn : ServiceBase, IPhoneService, IPhoneProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PhoneStandIn));
        private string _file;
        private bool _gprsActive;
        private Timer _poll;

        public event PhoneEvent GprsActiveChanged;

        public IPhoneProvider Provider
        {
            get { return this; }
        }

        public bool GprsActive
        {
            get { return _gprsActive; }
        }

        public string Description
        {
            get { return "phone modem stand-in, GPRS state from " + _file; }
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _file = SatelliteFile.ResolveFileName(configSection["GprsFile", "gprs"]);
            _gprsActive = ReadState();
            _log.InfoFormat("GPRS {0} ({1})", _gprsActive ? "up" : "down", _file);
            _poll = new Timer(Poll, null, 500, Timeout.Infinite);
        }

        private bool ReadState()
        {
            try
            {
                return File.ReadAllText(_file).Trim() != "0";
            }
            catch (IOException)
            {
                return true;
            }
        }

        private void Poll(object state)
        {
            bool active = ReadState();
            if (active != _gprsActive)
            {
                _gprsActive = active;
                _log.InfoFormat("GPRS {0}", active ? "up" : "down");
                PhoneEvent handler = GprsActiveChanged;
                if (handler != null)
                    handler(this);
            }
            lock (this)
            {
                if (_poll != null)
                    _poll.Change(500, Timeout.Infinite);
            }
        }

        public override void Dispose()
        {
            lock (this)
            {
                if (_poll != null)
                    _poll.Dispose();
                _poll = null;
            }
            base.Dispose();
        }
    }
}
