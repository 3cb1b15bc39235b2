using System;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// The logged-in driver.
    /// </summary>
    public interface IDriverInfo
    {
        int DriverId { get; }
        int LoginId { get; }
        int PinNumber { get; }
        DateTime LastLogin { get; }
        string DriverName { get; }
    }

    /// <summary>
    /// A login provider that can tell who is logged in.
    /// </summary>
    public interface IDriverInfoProvider
    {
        /// <summary>
        /// The logged-in driver, or null when nobody is logged in.
        /// </summary>
        IDriverInfo GetDriverInfo();
    }
}
