using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MelbeMex.Transport.CE.Core.Tests
{
    /// <summary>
    /// UISafeInvoker.Instance raises the code's events; other tests leave theirs on ended loops or
    /// closed windows, so it is set to this one, on a UI thread living for the run. Mono posts
    /// other threads' ExitThread to the first UI thread, so the loop starts again.
    /// </summary>
    internal static class UiThread
    {
        private static readonly UISafeInvoker Invoker = Start();

        private static UISafeInvoker Start()
        {
            UISafeInvoker invoker = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() => { invoker = new UISafeInvoker(new Control()); ready.Set(); while (true) Application.Run(); });
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
            return invoker;
        }

        public static void Use()
        {
            typeof(UISafeInvoker).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Invoker);
        }

        /// <summary>Returns once the calls queued so far have run.</summary>
        public static void Flush()
        {
            Invoker.Invoke(_ => { });
        }
    }
}
