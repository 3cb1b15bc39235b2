using System;
using System.Windows.Forms;

namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// Helper class to invoke methods on the main thread *BUT OUTSIDE THE MESSAGE LOOP*
    /// This allows the main thread handle any Windows messages
    /// 
    /// This class assumes that this object procures a handle for the control passed into the 
    /// constructor (i.e. the handle is valid AFTER the constructor is called).
    /// </summary>
    public class UISafeInvoker
    {
        private delegate void SafeMethodCallInvoker(MethodCallInvoker call, object[] realArgs);

        /// <summary>
        /// uses a singleton pattern
        /// </summary>
        private static UISafeInvoker _instance;

        /// <summary>
        /// Used to invoke all calls on a main thread
        /// </summary>
        private Control _mainThreadControl;

        /// <summary>
        /// Handle to the main thread control. We use this to check that we're calling a common
        /// control that can be called (since we are only using a singleton pattern here we need
        /// to make sure that we're calling UISafeInvoker with the same control too)
        /// </summary>
        private IntPtr _mainThreadControlHandle;

        /// <summary>
        /// Occurs when an exception is thrown in any method called by ourselves.
        /// This provides some sort of error checking for cases (like in WinCE) where
        /// debugging is not possible or extremely difficult.
        /// </summary>
        public static event MethodCallException InvokedMethodException;
        

        /// <summary>
        /// Creates the invoker for the given main thread control
        /// </summary>
        /// <param name="mainThreadControl"></param>
        public UISafeInvoker(Control mainThreadControl)
        {
            this._mainThreadControl = mainThreadControl;
            // Reading Handle creates the control's window handle now, on the constructing thread.
            // Invoke and BeginInvoke need that handle later.
            this._mainThreadControlHandle = this._mainThreadControl.Handle;
            // Only the first instance becomes Instance. Later instances work on their own control
            // but never replace it.
            if (_instance == null)
                _instance = this;
        }

        /// <summary>
        /// Returns an instance of this object
        /// </summary>
        public static UISafeInvoker Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Determines whether the caller must call Invoke when calling methods on the common control
        /// elements. 
        /// </summary>
        public bool InvokeRequired
        {
            get { return this._mainThreadControl.InvokeRequired; }
        }

        /// <summary>
        /// Invokes the MethodCallInvoker on the main thread. 
        /// This prevents the calling of any main-thread based UI elements except the
        /// UI element passed into the constructor.
        /// Note that this function forces a threadlock since it uses "Invoke" and not
        /// BeginInvoke" - which is different.
        /// </summary>
        /// <param name="eventHandler"></param>
        public void Invoke(MethodCallInvoker eventHandler)
        {
            // Blocks the caller until the call has run on the control's thread.
            this._mainThreadControl.Invoke(
                    new SafeMethodCallInvoker(this.SafeInvokedMethod),
                    new object[] { eventHandler, new object[] { } });
        }

        /// <summary>
        /// Invokes a method that we use. This function will invoke our function then 
        /// call the real function. If there is an exception, we will notify anyone
        /// interested in the
        /// </summary>
        /// <param name="call">Method that is passed in by the consumer.
        /// NOTE: We cannot address exceptions in here since we need to pass this real invocation 
        /// as an argument in an invocation. We need to address our exceptions separately</param>
        /// <param name="realArgs">Varties based on the invoker that the user passes in</param>
        private void SafeInvokedMethod(MethodCallInvoker call, object[] realArgs)
        {
            try
            {
                // Exceptions thrown here are caught. Without a subscriber to
                // InvokedMethodException they are lost, and Invoke returns normally.
                call(realArgs);
            }
            catch (Exception ex)
            {
                // If the event is not null...
                if (InvokedMethodException != null)
                    InvokedMethodException(realArgs, ex);                    
            }
        }

        /// <summary>
        /// Invokes the MethodCallInvoker on the main thread. 
        /// This prevents the calling of any main-thread based UI elements except the
        /// UI element passed into the constructor.
        /// Note that this function forces a threadlock since it uses "Invoke" and not
        /// BeginInvoke" - which is different.
        /// </summary>
        /// <param name="methodCallInvoker"></param>
        /// <param name="arguments">Any arguments that need to be passed into the function
        /// <example>
        /// Control.Invoke(new MethodCallInvoker(this.ControlInvoke),
        ///     new object[] { this, "Hello world" });
        /// 
        /// public void ControlInvoke(object Sender, String Message)
        /// { }
        /// </example>
        public void Invoke(MethodCallInvoker methodCallInvoker, params object[] arguments)
        {
            
            this._mainThreadControl.Invoke(
                    new SafeMethodCallInvoker(this.SafeInvokedMethod),
                    new object[] { methodCallInvoker, arguments });
        }

        /// <summary>
        /// Invokes the MethodCallInvoker on the main thread if required. 
        /// This prevents the calling of any main-thread based UI elements except the
        /// UI element passed into the constructor.
        /// </summary>
        /// <param name="methodCallInvoker"></param>
        /// <param name="arguments">Any arguments that need to be passed into the function
        /// <example>
        /// Control.Invoke(new MethodCallInvoker(this.ControlInvoke),
        ///     new object[] { this, "Hello world" });
        /// 
        /// public void ControlInvoke(object Sender, String Message)
        /// { }
        /// </example>
        public void BeginInvokeIfRequired(MethodCallInvoker methodCallInvoker, params object[] arguments)
        {
            if (this.InvokeRequired)
                this._mainThreadControl.BeginInvoke(
                        new SafeMethodCallInvoker(this.SafeInvokedMethod),
                        new object[] { methodCallInvoker, arguments });
            else
                methodCallInvoker(arguments);
        }

        /// <summary>
        /// Invokes the MethodCallInvoker on the main thread if required. 
        /// This prevents the calling of any main-thread based UI elements except the
        /// UI element passed into the constructor.
        /// </summary>
        /// <param name="methodCallInvoker"></param>
        /// <param name="arguments">Any arguments that need to be passed into the function
        /// <example>
        /// Control.Invoke(new MethodCallInvoker(this.ControlInvoke),
        ///     new object[] { this, "Hello world" });
        /// 
        /// public void ControlInvoke(object Sender, String Message)
        /// { }
        /// </example>
        public void InvokeIfRequired(MethodCallInvoker methodCallInvoker, params object[] arguments)
        {
            if (this.InvokeRequired)
                this._mainThreadControl.Invoke(
                        new SafeMethodCallInvoker(this.SafeInvokedMethod),
                        new object[] { methodCallInvoker, arguments });
            else
                methodCallInvoker(arguments);
        }

        /// <summary>
        /// Invokes the MethodCallInvoker on the main thread
        /// </summary>
        /// <param name="methodCallInvoker"></param>
        public IAsyncResult BeginInvoke(MethodCallInvoker methodCallInvoker)
        {
            // Returns at once. The call runs later on the control's thread, and any exception goes
            // only to InvokedMethodException.
            return this._mainThreadControl.BeginInvoke(
                        new SafeMethodCallInvoker(this.SafeInvokedMethod),
                        new object[] { methodCallInvoker, new object[] { } });
        }

        /// <summary>
        /// Begin Invoke a method call - asynchornously invokes.
        /// </summary>
        /// <param name="methodCallInvoker"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public IAsyncResult BeginInvoke(MethodCallInvoker methodCallInvoker, params object[] arguments)
        {
            return this._mainThreadControl.BeginInvoke(
                        new SafeMethodCallInvoker(this.SafeInvokedMethod),
                        new object[] { methodCallInvoker, arguments });
        }
    }
}
