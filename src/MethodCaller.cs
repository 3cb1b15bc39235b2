/*
 * Declares generic delegate types: ones returning a result for zero to three arguments, void ones
 * for one to three, and two taking an object array, one also given an exception.
 */
using System;

namespace MelbeMex.Transport.CE.Core
{
    public delegate TR InvokedMethodWithResult<TR>();
    public delegate TR InvokedMethodWithResult<TR, TA>(TA a);
    public delegate TR InvokedMethodWithResult<TR, TA, TB>(TA a, TB b);
    public delegate TR InvokedMethodWithResult<TR, TA, TB, TC>(TA a, TB b, TC c);
    public delegate void InvokedMethod<TA>(TA a);
    public delegate void InvokedMethod<TA, TB>(TA a, TB b);
    public delegate void InvokedMethod<TA, TB, TC>(TA a, TB b, TC c);

    public delegate void MethodCallInvoker(object[] arguments);
    public delegate void MethodCallException(object[] arguments, Exception ex);
}
