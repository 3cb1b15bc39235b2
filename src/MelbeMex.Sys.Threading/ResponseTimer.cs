using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using log4net;

namespace MelbeMex.Sys.Threading
{
    /// <summary>
    /// One-shot timers keyed by a cookie, shared by several users; each user picks its own cookies
    /// out of ResponseTimedOut, which is raised on the timer's thread.
    /// </summary>
    public class ResponseTimer : IDisposable
    {
        public delegate void ResponseTimerEvent(object cookie, object data);

        public event ResponseTimerEvent ResponseTimedOut;

        private static readonly ILog _log = LogManager.GetLogger(typeof(ResponseTimer));

        private class Entry
        {
            public object Data;
            public long Due;
        }

        private readonly Dictionary<object, Entry> _timers = new Dictionary<object, Entry>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly EventWaitHandle _wake;
        private volatile bool _stop;

        /// <summary>
        /// A null factory uses the framework's EventFactory.
        /// </summary>
        public ResponseTimer(IEventFactory eventFactory)
        {
            _wake = (eventFactory == null ? new EventFactory() : eventFactory).CreateAutoResetEvent();
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "ResponseTimer";
            thread.Start();
        }

        /// <summary>
        /// Starts, or restarts, the timer of the cookie.
        /// </summary>
        public void SetTimer(object cookie, object data, int milliseconds)
        {
            lock (_timers)
            {
                Entry entry = new Entry();
                entry.Data = data;
                entry.Due = _clock.ElapsedMilliseconds + milliseconds;
                _timers[cookie] = entry;
            }
            _wake.Set();
        }

        public void ClearTimer(object cookie)
        {
            lock (_timers)
            {
                _timers.Remove(cookie);
            }
            _wake.Set();
        }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
        }

        private void Run()
        {
            while (!_stop)
            {
                List<KeyValuePair<object, Entry>> due = new List<KeyValuePair<object, Entry>>();
                long wait = Timeout.Infinite;
                lock (_timers)
                {
                    long now = _clock.ElapsedMilliseconds;
                    foreach (KeyValuePair<object, Entry> pair in _timers)
                    {
                        if (pair.Value.Due <= now)
                            due.Add(pair);
                        else if (wait == Timeout.Infinite || pair.Value.Due - now < wait)
                            wait = pair.Value.Due - now;
                    }
                    foreach (KeyValuePair<object, Entry> pair in due)
                        _timers.Remove(pair.Key);
                }
                foreach (KeyValuePair<object, Entry> pair in due)
                {
                    // an entry set again by an earlier handler of this batch waits for its new time
                    lock (_timers)
                    {
                        if (_timers.ContainsKey(pair.Key))
                            continue;
                    }
                    try
                    {
                        ResponseTimerEvent handler = ResponseTimedOut;
                        if (handler != null)
                            handler(pair.Key, pair.Value.Data);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error handling timer " + pair.Key, ex);
                    }
                }
                if (due.Count == 0)
                    _wake.WaitOne((int)wait, false);
            }
        }
    }
}
