using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// A user logged in through a login provider.
    /// </summary>
    public interface IUser
    {
    }

    /// <summary>
    /// The outcome of a login or logout: whether it succeeded and the message to show (may be
    /// null).
    /// </summary>
    public class LoginResult
    {
        public LoginResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// name is the login provider's name.
    /// </summary>
    public delegate void LoginStatusChanged(string name, LoginResult result);

    /// <summary>
    /// Logs users in and out of one system; a provider of the login service.
    /// </summary>
    public interface ILoginProvider : IProvider
    {
        void Login(string username, string password);
        /// <summary>
        /// The logged-in user of that name, or null.
        /// </summary>
        IUser IsLoggedIn(string username);
        IUser[] UsersLoggedIn();
        void Logout(string username);
        void LogoutAllUsers();
        /// <summary>
        /// True from the login request until its reply.
        /// </summary>
        bool IsLoginInProcess { get; }
        bool SaveLoginStateBetweenReboots { get; }
        bool EnforceTimeSyncBeforeLogin { get; }
        /// <summary>
        /// The fatigue rule type and whether logoff times are rounded back, set at login.
        /// </summary>
        void SetFatigueInfo(int intType, bool roundBackLogoffTime);
        event LoginStatusChanged OnLoginStatusChanged;
    }
}
