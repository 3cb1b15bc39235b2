using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.CE.API
{
    public delegate void IPhoneModelEvent(IPhoneModel phoneModel);

    /// <summary>
    /// The phone modem's state: the fleet phone book held, GPRS, calls and SMS messages.
    /// </summary>
    public interface IPhoneModel : IModel
    {
        ListId FleetPhoneBookId { get; }
        bool GprsStatus { get; }
        bool IsOnCall { get; }
        /// <summary>
        /// True while an SMS message is unread.
        /// </summary>
        bool UnreadSmsMessages { get; }
        /// <summary>
        /// An SMS message was read or marked unread.
        /// </summary>
        event IPhoneModelEvent OnSmsReadChanged;
        /// <summary>
        /// An SMS message arrived or was deleted.
        /// </summary>
        event IPhoneModelEvent OnSmsUpdated;
    }
}
