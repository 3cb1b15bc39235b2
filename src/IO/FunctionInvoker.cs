/*
 * Declares a generic delegate that takes no arguments and returns a value of type A.
 */
using MelbeMex.Transport.CE.Core;

namespace MelbeMex.Transport.CE.Core.IO
{
    public delegate A FunctionInvoker<A>();
}
