using MelbeMex.Sys.Services;

namespace MelbeMex.Services.Phone
{
    public delegate void PhoneEvent(IPhoneProvider phone);

    /// <summary>
    /// The phone modem: whether its GPRS data link is up.
    /// </summary>
    public interface IPhoneProvider : IProvider
    {
        bool GprsActive { get; }
        event PhoneEvent GprsActiveChanged;
    }

    public interface IPhoneService : IService
    {
        IPhoneProvider Provider { get; }
    }
}
