using System;
using System.Collections;
using System.IO;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.M16;

namespace MelbeMex.Transport.CE.Core.Security
{
	public class LoginService: IService, IRunnable
	{
		private static readonly string DEFAULT_SERVICE_NAME = "Login";

		string _name;
		ProviderCollection _providers;

		public LoginService()
		{
			_name = DEFAULT_SERVICE_NAME;
			_providers = new ProviderCollection();
		}
	
		/// <summary>
		/// called by a controller, passing request to the provider service
		/// </summary>
		/// <param name="provider"></param>
		/// <param name="username"></param>
		/// <param name="password"></param>
		public void Login(string provider, string username, string password)
		{
			ILoginProvider p = this.Provider(provider);
			p.Login(username, password);
		}

		/// <summary>
		/// check if a User is logged into a Login Provider, by extracting the specified provider and
		/// the calling its IsLoggedIn method
		/// </summary>
		/// <param name="provider"></param>
		/// <param name="username"></param>
		/// <returns></returns>
		public IUser IsLoggedIn(string provider, string username)
		{
			ILoginProvider p = this.Provider(provider);
			return p.IsLoggedIn(username);
		}

		/// <summary>
		/// Get a list of all logged in users from a Login Provider, by extracting the specified provider and
		/// then calling its UsersLoggedIn method
		/// </summary>
		/// <param name="provider"></param>
		/// <returns></returns>
		public IUser[] UsersLoggedIn(string provider)
		{
			ILoginProvider p = this.Provider(provider);
			return p.UsersLoggedIn();
		}
		
		/// <summary>
		/// Logoff user, by extracting the specified provider and then calling its Logoff method
		/// </summary>
		/// <param name="provider"></param>
		/// <param name="username"></param>
		public void Logout(string provider, string username)
		{
			ILoginProvider p = this.Provider(provider);
			p.Logout(username);
		}

		public void LogoutAllUsersAllProviders()
		{
			foreach(ILoginProvider p in _providers)
			{
				p.LogoutAllUsers();
			}
		}

		/// <summary>
		/// check whether there is a Login in progress (i.e. request has been sent, response not yet received) by extracting the specified provider and by then calling its IsLoginInProcess method
		/// </summary>
		/// <param name="provider"></param>
		/// <returns></returns>
		public bool IsLoginInProcess(string provider)
		{
			ILoginProvider p = this.Provider(provider);
			return p.IsLoginInProcess;
		}

		/// <summary>
		/// check whether the LoginState is required to be maintained between reboots
		/// </summary>
		/// <param name="provider"></param>
		/// <returns></returns>
		public bool SaveLoginStateBetweenReboots(string provider)
		{
			ILoginProvider p = this.Provider(provider);
			return p.SaveLoginStateBetweenReboots;
		}

		/// <summary>
		/// check whether the Timesync is required to be performed before Login is attempted
		/// </summary>
		/// <param name="provider"></param>
		/// <returns></returns>
		public bool EnforceTimeSyncBeforeLogin(string provider)
		{
			ILoginProvider p = this.Provider(provider);
			return p.EnforceTimeSyncBeforeLogin;
		}
		

		/// <summary>
		/// Sets whether it should round back logoffs
		/// It's for fatigue. RoundBack taken from config file and this value 
		/// is set during login.
		/// </summary>
		/// <param name="provider"></param>
		public void RoundBackLogoffTime(string provider, int intType, bool roundBackLogoffTime)
		{
			ILoginProvider p = this.Provider(provider);
			p.SetFatigueInfo(intType, roundBackLogoffTime);
		}
		
		#region implementation of IService

		/// <summary>
		/// implementation of property
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// implementation of method
		/// </summary>
		/// <param name="provider"></param>
		public void AddProvider(IProvider provider)
		{
			ILoginProvider lp = provider as ILoginProvider;
			if(lp != null)
			{
				// If it is a login provider add it and add to event
				_providers.Add(provider);
				lp.OnLoginStatusChanged += new LoginStatusChanged(this.OnProviderLoginStatusChanged);
			}
		}

		/// <summary>
		/// implementation of method
		/// </summary>
		/// <param name="name"></param>
		/// <param name="section"></param>
		public void Initialise(string name, IConfigSection section)
		{
			_name = name;
		}
		
		/// <summary>
		/// implementation of method
		/// </summary>
		public void Dispose()
		{
			// loop through all our providers
			if(_providers != null)
			{
				foreach(IProvider p in _providers)
				{
					// and dispose of all the providers
					if(p != null)
					{
						p.Dispose();
					}
				}
			}
			_providers = null;
		}
		#endregion

		/// <summary>
		/// Helper to get provider (sanity check for each command before passing on login request)
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public ILoginProvider Provider(string name)
		{
			ILoginProvider p;

			// ok now get hold of the login provider
			try
			{
				p = _providers[name] as ILoginProvider;
				if(p == null)
				{
					throw new Exception("Provider " + name + " does not implement the ILoginProvider interface");
				}
			}
			catch(Exception)
			{
				throw new Exception("Provider " + name + " not registered with the LoginService");
			}

			return p;
		}

		#region implementation of Event Handler

		/// <summary>
		/// handle LoginStatusChanged events from our child login services and instrument
		/// </summary>
		/// <param name="name"></param>
		/// <param name="result"></param>
		private void OnProviderLoginStatusChanged(String name, LoginResult result)
		{
			// call through the LoginStatusChanged Event processed by the Login Service
			if(OnLoginStatusChanged != null)
				OnLoginStatusChanged(name, result);
		}
		#endregion

		public string VersionNumber 
		{
			get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
		}

		public int MajorNumber
		{
			get { return GetType().Assembly.GetName().Version.Major; }
		}

		public int MinorNumber
		{
			get { return GetType().Assembly.GetName().Version.Minor; }
		}
	
		public DateTime Date
		{
			get 
			{
				string fullPath = GetType().Assembly.ManifestModule.FullyQualifiedName;
				FileInfo f = new FileInfo(fullPath);
				return f.CreationTime;
			}
		}

		#region Implementation of IEnumerable

		public IEnumerator GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

		#endregion

		// This is the connector for the processed Provider LoginStatusChanged event
		public event LoginStatusChanged OnLoginStatusChanged;

		#region Implementation of IRunnable

		public void Run()
		{
			// hook m16 to watching the login state
			IM16Service m16Service = ServicesList.Instance["M16"] as IM16Service;
			if(m16Service!=null)
			{
				m16Service.OnWatchListChanged +=new WatchListChanged(M16WatchListChanged);
			}
		}

		private void M16WatchListChanged(WatchListStatus status)
		{
			if(status==WatchListStatus.Yes)
				LogoutAllUsersAllProviders();
		}

		#endregion
	}
}
