namespace MelbeMex.Transport.CE.Core.Security
{
  /// <summary>
  /// Immutable holder of the web service login details; every value is fixed by the constructor and
  /// only readable afterwards.
  /// </summary>
  public class WebServiceInfo
  {
    private string _username;
    private string _password;
    private string _url;
    private int _fleetId;
    private int _vehicleId;

    /// <summary>
    /// retreive the username for logging into the web service
    /// </summary>
    public string Username
    {
      get { return _username; }
    }
    /// <summary>
    /// retreive the password for logging into the web service
    /// </summary>
    public string Password
    {
      get { return _password; }
    }
    /// <summary>
    /// retreive the url for logging into the web service
    /// </summary>
    public string Url
    {
      get { return _url; }
    }
    /// <summary>
    /// retreive the fleet id for logging into the web service
    /// </summary>
    public int FleetId
    {
      get { return _fleetId; }
    }
    /// <summary>
    /// retreive the vehicle id for logging into the web service
    /// </summary>
    public int VehicleId
    {
      get { return _vehicleId; }
    }

    /// <summary>
    /// Arguments are stored as given with no checks, so null or empty strings pass straight through
    /// to the properties.
    /// </summary>
    public WebServiceInfo(string url, string username, string password, int fleetId, int vehicleId)
    {
      _url = url;
      _username = username;
      _password = password;
      _fleetId = fleetId;
      _vehicleId = vehicleId;
    }
  }
}
