using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// The jobs and lists the MCC has sent the driver.
    /// </summary>
    public interface IJobsModel : IModel
    {
        /// <summary>
        /// The predefined-message list last received.
        /// </summary>
        List PredefinedMessages { get; }
        /// <summary>
        /// The text of the predefined message with that item id, or null when the list has none.
        /// </summary>
        string PredefinedMessageText(int id);
    }
}
