namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
    /// <summary>
    /// A job dispatched by the MCC.
    /// </summary>
    public interface IJob
    {
    }

    /// <summary>
    /// An action of a job.
    /// </summary>
    public interface IJobAction
    {
    }

    /// <summary>
    /// A job action the driver has completed.
    /// </summary>
    public interface ICompletedJobAction
    {
    }

    /// <summary>
    /// A leg of a job.
    /// </summary>
    public interface ILeg
    {
    }

    /// <summary>
    /// An action of a leg.
    /// </summary>
    public interface ILegAction
    {
    }

    /// <summary>
    /// A leg action the driver has completed.
    /// </summary>
    public interface ICompetedAction
    {
    }

    public enum EMailFlag
    {
    }

    public enum ArriveTypes
    {
    }

    public enum JobStatus
    {
    }

    public enum LegTypes
    {
    }

    /// <summary>
    /// The unit's request for a new job.
    /// </summary>
    public class UnitCreateJobSegment
    {
        /// <summary>
        /// A leg of the new job.
        /// </summary>
        public class NewLegInfo
        {
        }
    }
}
