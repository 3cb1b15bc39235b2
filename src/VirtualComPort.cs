using System;
using System.Runtime.InteropServices;

using log4net;

using Microsoft.Win32;

namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// This class encapsulates the methods of creating and destroying a
    /// virtual COM port on a Windows CE device.
    /// </summary>
    /// <remarks>
    /// The creation and destruction of the virtual COM port are managed
    /// by this class.  To start creating ports, instantiate the class with
    /// the desired port and friendly name.  To destroy the port, dispose
    /// the class when done.
    /// </remarks>
    public class VirtualComPort : IDisposable
    {
        #region External Functions
        [ DllImport( "coredll.dll" ) ]
        private static extern IntPtr ActivateDevice( string lpszDevKey, uint dwClientInfo );
        [ DllImport( "coredll.dll" ) ]
        private static extern bool DeactivateDevice( IntPtr hDevice );
        #endregion

        #region Class Variables

        RegistryKey _melbemexRegistryKey;
        string      _portKeyName;
        string      _portName;    // COM<n>:
        #endregion

        #region Class Constructors

        /// <summary>
        /// Creates a Virtual COM Port connection based on the given port
        /// number and friendly name.
        /// </summary>
        /// <param name="portNumber">The port number to assign to this port.</param>
        /// <param name="friendlyName">The friendly name to give to this port.</param>
        /// <exception cref="System.Exception">
        /// The Virtual COM Port driver did not load.
        /// </exception>
        public VirtualComPort( int portNumber, string friendlyName )
        {
            // Create (or open) the MelbeMex key in the drivers section
            // of the registry.
            _melbemexRegistryKey = Registry.LocalMachine.CreateSubKey( "Drivers\\MelbeMexVirtualCOMPorts" );

            _portKeyName = portNumber.ToString();
            _portName = String.Format( "COM{0}:", portNumber );
            string assemblyPath = GetType().Assembly.ManifestModule.FullyQualifiedName;
            System.IO.FileInfo info = new System.IO.FileInfo( assemblyPath );
            // The driver DLL is expected in the same folder as this assembly.
            string driverDllPath = String.Format( "{0}\\VirtualComPort.dll", info.DirectoryName );

            // Create (or open) the registry key for this port number.
            RegistryKey portKey = _melbemexRegistryKey.CreateSubKey( _portKeyName );
            // Add the settings we want.
            portKey.SetValue( "Dll",      driverDllPath, Microsoft.Win32.RegistryValueKind.String );
            portKey.SetValue( "Prefix",   "COM",         Microsoft.Win32.RegistryValueKind.String );
            portKey.SetValue( "FriendlyName", friendlyName, Microsoft.Win32.RegistryValueKind.String );
            // Flushed before activation so the device manager sees the new values.
            portKey.Flush();
            
            _log.InfoFormat( "subkeyName = {0}", portKey.Name.Remove( 0, portKey.Name.IndexOf( "\\" ) + 1 ) );

            // Now attempt to load the driver.  The string we are supplying must
            // be the registry name (without the HKEY_LOCAL_MACHINE bit).
            _deviceHandle = ActivateDevice( portKey.Name.Remove( 0, portKey.Name.IndexOf( "\\" ) + 1 ), 0 );
            _log.InfoFormat( "deviceHandle = {0}", _deviceHandle );
            portKey.Close();


            // A zero handle means the driver failed to load; the registry subkey is left behind,
            // because Dispose is never reached when the constructor throws.
            if ( _deviceHandle == IntPtr.Zero )
            {
                _log.ErrorFormat( "driver dll = {0}", driverDllPath );
                _log.ErrorFormat( "driver dll exists = {0}", System.IO.File.Exists( driverDllPath ) );

                // Something went wrong, throw and exception.
                throw new Exception( String.Format( "Virtual COM Port {0} Driver did not load", friendlyName ) );
            }
        }

        /// <summary>
        /// Destroys the Virtual COM Port connection, freeing the port.
        /// </summary>
        /// <remarks>
        /// This method destroys the virtual COM port connection, freeing
        /// it for further use.  Don't use this port object after disposal.
        /// </remarks>
        public void Dispose()
        {
            // Unload the device driver.
            if ( _deviceHandle != IntPtr.Zero )
            {
                // Deactivation happens before the registry subkey is deleted, since the device was
                // loaded from that key.
                DeactivateDevice( _deviceHandle );
            }

            // Remove the settings in the registry.
            _melbemexRegistryKey.DeleteSubKey( _portKeyName );
            _melbemexRegistryKey.Flush();
        }
        #endregion

        #region Class Methods

        /// <summary>
        /// True if the Virtual Com Port driver is running.
        /// </summary>
        public bool DriverLoaded
        {
            get
            {
                if ( _deviceHandle == IntPtr.Zero )
                {
                    return false;
                }

                return true;
            }
        }
        #endregion
        public string PortName
        {
            get
            {
                return _portName;
            }
        }

        #region Private Variables
        private IntPtr _deviceHandle = IntPtr.Zero;
        private static ILog _log = LogManager.GetLogger( typeof( VirtualComPort ) );
        #endregion

    }
}
