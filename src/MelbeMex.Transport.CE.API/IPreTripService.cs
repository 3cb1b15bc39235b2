using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// The "PreTrip" service: the pre-trip questions the driver answers.
    /// </summary>
    public interface IPreTripService : IService
    {
        /// <summary>
        /// Id of the question list held, sent with each login so the MCC knows whether to send a
        /// new one.
        /// </summary>
        int QuestionsId { get; }
    }
}
