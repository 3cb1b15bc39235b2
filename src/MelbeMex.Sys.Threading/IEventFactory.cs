using System.Threading;

namespace MelbeMex.Sys.Threading
{
    /// <summary>
    /// Makes the events that the framework's threads wait on.
    /// </summary>
    public interface IEventFactory
    {
        EventWaitHandle CreateAutoResetEvent();
    }

    public class EventFactory : IEventFactory
    {
        public EventWaitHandle CreateAutoResetEvent()
        {
            return new AutoResetEvent(false);
        }
    }
}
