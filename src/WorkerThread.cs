using System.Threading;

namespace MelbeMex.Transport.CE.Core
{
    public delegate void InvokedMethod();

    public class WorkerThread
    {
        /// <summary>
        /// The returned event is set when the method finishes.
        /// </summary>
        public static AutoResetEvent Call( InvokedMethod method )
        {
            TaskedMethodCall t = new TaskedMethodCall( method );
            Thread workerThread = new Thread( t.Run );
            workerThread.Start();
            return t.WaitEvent;
        }

        private class TaskedMethodCall
        {
            public InvokedMethod Method;
            public AutoResetEvent WaitEvent = new AutoResetEvent( false );

            public TaskedMethodCall( InvokedMethod method )
            {
                Method = method;
            }

            public void Run()
            {
                // The event is set even when the method throws, so a waiter is not left blocked.
                try
                {
                    Method();
                }
                finally
                {
                    WaitEvent.Set();
                }
            }
        }
    }
}
