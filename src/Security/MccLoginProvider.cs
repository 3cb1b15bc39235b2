using System;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.Services;

namespace MelbeMex.Transport.CE.Core.Security
{
	/// <summary>
	/// The login provider of the MCC ("MccLoginProvider" of the login service): it passes logins
	/// and logouts to the data handler of the "Mcc" service and its login replies on as
	/// OnLoginStatusChanged. A driver is logged in while the handler's status is LoggedIn with its
	/// login data. Settings: SaveLoginStateBetweenReboots, EnforceTimeSyncBeforeLogin (both false).
	/// </summary>
	public class MccLoginProvider : ProviderBase, ILoginProvider, IDriverInfoProvider, IRunnable
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(MccLoginProvider));

		private IMccDataHandler _handler;
		private bool _saveLoginState;
		private bool _enforceTimeSync;
		private bool _loginInProcess;
		private string _username;
		private string _password;
		private DateTime _lastLogin;

		public event LoginStatusChanged OnLoginStatusChanged;

		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
			_saveLoginState = configSection["SaveLoginStateBetweenReboots", false];
			_enforceTimeSync = configSection["EnforceTimeSyncBeforeLogin", false];
		}

		public void Run()
		{
			_handler = ((InterfaceCommsService)ServicesList.Instance["Mcc"]).DataHandler;
			_handler.OnMccLoginStatus += new MccLogin(MccLoginStatus);
		}

		/// <summary>
		/// A login typed at the terminal; the reply comes as OnLoginStatusChanged.
		/// </summary>
		public void Login(string username, string password)
		{
			_log.InfoFormat("Login of {0}", username);
			_username = username;
			_password = password;
			_loginInProcess = true;
			_handler.Login(username, password, 0, true);
		}

		public IUser IsLoggedIn(string username)
		{
			Driver driver = GetDriver();
			return driver != null && driver.LoginName == username ? driver : null;
		}

		public IUser[] UsersLoggedIn()
		{
			Driver driver = GetDriver();
			return driver == null ? new IUser[0] : new IUser[] { driver };
		}

		public IDriverInfo GetDriverInfo()
		{
			return GetDriver();
		}

		public void Logout(string username)
		{
			if (IsLoggedIn(username) != null)
			{
				LogoutAllUsers();
			}
		}

		public void LogoutAllUsers()
		{
			_log.Info("Logout");
			_handler.Logout(0);
		}

		public bool IsLoginInProcess
		{
			get { return _loginInProcess; }
		}

		public bool SaveLoginStateBetweenReboots
		{
			get { return _saveLoginState; }
		}

		public bool EnforceTimeSyncBeforeLogin
		{
			get { return _enforceTimeSync; }
		}

		/// <summary>
		/// The MCC's login has no fatigue rules.
		/// </summary>
		public void SetFatigueInfo(int intType, bool roundBackLogoffTime)
		{
		}

		private void MccLoginStatus(bool success, string message)
		{
			_loginInProcess = false;
			if (_handler.Status == LoginStatus.LoggedIn)
			{
				_lastLogin = DateTime.Now;
			}
			if (OnLoginStatusChanged != null)
			{
				OnLoginStatusChanged(Name, new LoginResult(success, message));
			}
		}

		private Driver GetDriver()
		{
			LoginResponseData data = _handler.LoginData;
			if (_handler.Status != LoginStatus.LoggedIn || data == null)
			{
				return null;
			}
			return new Driver(_username, _password, data, _lastLogin);
		}

		/// <summary>
		/// The logged-in driver: login id and PIN are the numbers typed at login (0 when not
		/// numbers), id and name those of the MCC's reply.
		/// </summary>
		private class Driver : IUser, IDriverInfo
		{
			private readonly string _loginName;
			private readonly int _loginId;
			private readonly int _pinNumber;
			private readonly LoginResponseData _data;
			private readonly DateTime _lastLogin;

			public Driver(string loginName, string pin, LoginResponseData data, DateTime lastLogin)
			{
				_loginName = loginName;
				int.TryParse(loginName, out _loginId);
				int.TryParse(pin, out _pinNumber);
				_data = data;
				_lastLogin = lastLogin;
			}

			public string LoginName { get { return _loginName; } }
			public int DriverId { get { return _data.DriverId; } }
			public int LoginId { get { return _loginId; } }
			public int PinNumber { get { return _pinNumber; } }
			public DateTime LastLogin { get { return _lastLogin; } }
			public string DriverName { get { return _data.DriverName; } }
		}
	}
}
