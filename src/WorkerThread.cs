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
                // An exception from the method ends the worker thread before the event is set, so
                // a waiter blocks forever.
                Method();
                WaitEvent.Set();
            }
        }
    }
}
