using log4net;

namespace MelbeMex.Transport.CE.Core.Security
{
	public class LoginResponseData
	{
		private bool _newPreTrip;
		private int _timeOffset;
		private string _driverName;
		private string _vehicleType;
		private WebServiceInfo _webServiceInfo;
		private string _loadType;
		private int _driverId;

		public bool NewPreTrip
		{
			get { return _newPreTrip; }
		}

		public int TimeOffset
		{
			get { return _timeOffset; }
		}

		public string DriverName
		{
			get { return _driverName; }
		}

		public string VehicleType
		{
			get { return _vehicleType; }
		}

		public WebServiceInfo WebService
		{
			get { return _webServiceInfo; }
		}

		public string LoadType
		{
			get { return _loadType; }
		}

		public int DriverId
		{
			get { return _driverId; }
		}

		public LoginResponseData(bool newPreTrip, int timeOffset,
			string driverName, string vehicleType, WebServiceInfo webService, string loadType, 
			int driverId)
		{
			_newPreTrip = newPreTrip;
			_timeOffset = timeOffset;
			_driverName = driverName;
			_vehicleType = vehicleType;
			_webServiceInfo = webService;
			_loadType = loadType;
			_driverId = driverId;
		}

	}
}
