using MelbeMex.Transport.CE.Core.IO;

namespace MelbeMex.Transport.CE.Core.M16
{
    /// <summary>
    /// An error occurred and should be displayed
    /// </summary>
    public delegate void Error(string msg);

    /// <summary>
    /// Event when a waypoint has been arrived and departed.
    /// </summary>
    /// <param name="arrived">Arrived or departed</param>
    /// <param name="id">Id of the waypoint.</param>
    /// <param name="flags">Waypoint arrived or departed flags</param>
    public delegate void ArrivedDepartWaypoint(bool arrived, int id, int flags);

    /// <summary>
    /// Define the fatigue commands that we can accept from the server and send
    /// to the server
    /// </summary>
    public enum FatigueSubCommnad
    {
        RequestFatigue = 0,
        DriverFatigued = 1,
        DriverNotFatigued = 2,
        DriverStartsBreak = 3,
        DriverEndsBreak = 4,
        DriverMissedBreakStart = 5,
        DriverFinishedBreakEarly = 6,
    }
}
