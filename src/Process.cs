using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

using log4net;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Managed API for handling process named pipes
	/// on the Pocket PC under WM 2003 / CE 4.x
	/// </summary>
	public class Process
	{
        //-------------------------------------------------------------------------
        private static readonly ILog _log = LogManager.GetLogger(typeof(Process));

		#region Unmanaged Code
		#region Helpers
		/// <summary>
		/// Toolhelp flag that asks the snapshot for processes only.
		/// </summary>
		private const int TH32CS_SNAPPROCESS = 2;
		private const int PROCESS_TERMINATE = 0x1;
		private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Hand-parsed PROCESSENTRY32 layout for CE: a byte array is marshalled instead of a
        /// struct, and the fields are read at fixed offsets. Size (0x234) and the offsets must
        /// match the native structure exactly.
        /// </summary>
        private class PROCESSENTRY32
		{

			private const int SizeOffset			= 0x0000;
			private const int UsageOffset		= 0x0004;
			private const int ProcessIDOffset	= 0x0008;
			private const int DefaultHeapIDOffset= 0x000C;
			private const int ModuleIDOffset		= 0x0010;
			private const int ThreadsOffset		= 0x0014;
			private const int ParentProcessIDOffset=0x0018;
			private const int PriClassBaseOffset	= 0x001C;
			private const int dwFlagsOffset		= 0x0020;
			/// <summary>
			/// szExeFile is MAX_PATH UTF-16 characters starting at 0x24.
			/// </summary>
			private const int ExeFileOffset		= 0x0024;
			private const int MemoryBaseOffset	= 0x022C;
			private const int AccessKeyOffset	= 0x0230;
			private const int Size				= 0x0234;
			private const int MAX_PATH			= 260;



            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;           // this process
            public uint th32DefaultHeapID;
            public uint th32ModuleID;            // associated exe
            public uint cntThreads;
            public uint th32ParentProcessID;     // this process's parent process
            /// <summary>
            /// Declared as long but filled from a 4-byte read.
            /// </summary>
            public long pcPriClassBase;           // Base priority of process's threads
            public uint dwFlags;
            public string szExeFile;              // Path
            // http://blogs.msdn.com/b/cenet/archive/2008/05/12/resolving-the-mystery-of-th32memorybase.aspx
            public uint th32MemoryBase;  // process memory base address
            public uint th32AccessKey;


            public PROCESSENTRY32() { }

            public PROCESSENTRY32(byte[] aData)
            {
                dwSize = GetUInt(aData, SizeOffset);
                cntUsage = GetUInt(aData, UsageOffset);
                th32ProcessID = GetUInt(aData, ProcessIDOffset);
                th32DefaultHeapID = GetUInt(aData, DefaultHeapIDOffset);
                th32ModuleID = GetUInt(aData, ModuleIDOffset);
                cntThreads = GetUInt(aData, ThreadsOffset);
                th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
                // Only 4 bytes are read here, matching the native DWORD size.
                pcPriClassBase = GetUInt(aData, PriClassBaseOffset);
                dwFlags = GetUInt(aData, dwFlagsOffset);
                // Length is a byte count passed to Unicode.GetString: MAX_PATH characters are
                // twice as many bytes.
                szExeFile = GetString(aData, ExeFileOffset, MAX_PATH * 2);
                th32MemoryBase = GetUInt(aData, MemoryBaseOffset);
                th32AccessKey = GetUInt(aData, AccessKeyOffset);
            }

            private static uint GetUInt(byte[] aData, int Offset)
            {
                return BitConverter.ToUInt32(aData, Offset);
            }

            private static void SetUInt(byte[] aData, int Offset, int Value)
            {
                byte[] aBytes = BitConverter.GetBytes(Value);

                // Copy the bytes into our array
                Buffer.BlockCopy(aBytes,
                    0,
                    aData,
                    Offset,
                    aBytes.Length);

            }

            private static ushort GetUShort(byte[] aData, int Offset)
            {
                return BitConverter.ToUInt16(aData, Offset);
            }

            private static void SetUShort(byte[] aData, int Offset, int Value)
            {
                byte[] aBytes = BitConverter.GetBytes((short)Value);

                // Copy the bytes into our array
                Buffer.BlockCopy(aBytes,
                    0,
                    aData,
                    Offset,
                    aBytes.Length);

            }





            private static string GetString(byte[] aData, int Offset, int Length)
            {
                return System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
            }

            private static void SetString(byte[] aData,
        int Offset,
        string Value)
            {
                // Writes ASCII bytes even though GetString reads UTF-16.
                byte[] aBytes = System.Text.Encoding.ASCII.GetBytes(Value);

                // Copy the bytes into our array
                Buffer.BlockCopy(aBytes,
                    0,
                    aData,
                    Offset,
                    aBytes.Length);
            }
            /// <summary>
            /// Converts the process info to a byte array than can be passed
            /// to the CE API functions.
            /// </summary>
            /// <returns></returns>
            public byte[] ToByteArray()
            {
                // Only dwSize is set; the API requires it before Process32First, and the rest is
                // left zeroed.
                byte[] aData = new byte[Size];
                SetUInt(aData, SizeOffset, Size);
                // Other values don't need to be changed.
                return aData;
            }

            /// <summary>
            /// Cuts at the first NUL; if none is present, IndexOf returns -1 and Substring throws.
            /// </summary>
            public string Name { get { return szExeFile.Substring(0, szExeFile.IndexOf('\0')); } }
            public ulong PID { get { return th32ProcessID; } }
            public ulong BaseAddress { get { return th32MemoryBase; } }
            public ulong ThreadCount { get { return cntThreads; } }
        }

        #endregion

        #region API Import
        [DllImport( "toolhelp.dll", SetLastError = true )]
		public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processid);
		[DllImport("toolhelp.dll", SetLastError=true)]
		public static extern int CloseToolhelp32Snapshot(IntPtr handle);

		[DllImport("toolhelp.dll", SetLastError=true)]
		public static extern int Process32First(IntPtr handle, byte[] pe);
		[DllImport("toolhelp.dll",SetLastError=true)]
		public static extern int Process32Next(IntPtr handle, byte[] pe);

		[DllImport("coredll.dll")]
		private static extern IntPtr OpenProcess(int flags, bool fInherit, int PID);

		[DllImport("coredll.dll")]
		private static extern bool TerminateProcess(IntPtr hProcess, uint ExitCode);

        [DllImport("coredll.dll")]
		private static extern bool CloseHandle(IntPtr handle);

		// the following functions are not part of the CE API, but they are
		// User32 functions available under NETCF and they are exported
		// by the CE runtime library COREDLL.DLL
		
		[DllImport("coredll.dll", EntryPoint="SetForegroundWindow")]
		private static extern bool SetForegroundWindow(IntPtr handle);
		
		[DllImport("coredll.dll", EntryPoint="GetForegroundWindow")]
		private static extern IntPtr GetForegroundWindow();

		// this function needs to map UInt parameters to work correctly
		[DllImport("coredll.dll", EntryPoint="GetWindowThreadProcessId")]
		public static extern uint GetWindowThreadProcessId(
            IntPtr hwnd, out uint lpdwProcessId);

        #endregion
		#endregion

        #region Process Wrapper
        #region Properties
        public int BaseAddress
		{
			get{ return baseAddress; }
		}
		public int ThreadCount
		{
			get{ return threadCount; }
		}
		public IntPtr Handle
		{
			get{ return handle; }
		}
		public string ProcessName
		{
			get{ return processName; }
		}
		#endregion

		#region Constructors
        public Process() { }
		private Process(IntPtr id, string procname, int threadcount, int baseaddress)
		{
			handle=id;
			processName=procname;
			threadCount=threadcount;
			baseAddress=baseaddress;
		}
		#endregion

		#region Methods
		public override string ToString()
		{
			return processName;
		}
		public void Kill()
		{
			// The handle field holds the PID, not an OS handle.
			IntPtr processHandle=OpenProcess(PROCESS_TERMINATE,false, (int)handle);
			// OpenProcess gives NULL when the process is gone or can't be opened.
			if(processHandle!=IntPtr.Zero)
			{
				TerminateProcess(processHandle,0);
				CloseHandle(processHandle);
			}
		}

		public void BringToTop()
		{
			System.Diagnostics.Process p = 
				System.Diagnostics.Process.GetProcessById(handle.ToInt32());
			
			SetForegroundWindow(p.MainWindowHandle);
		}

		public static Process[] GetProcesses()
		{
			ArrayList _procs=new ArrayList();
			// creates the snapshot
			IntPtr snapshot=CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS,0);
			// Failure is treated as any handle value of zero or less, which covers
			// INVALID_HANDLE_VALUE (-1).
			if((int)snapshot>0)
			{
				try
				{
                    // The same buffer is reused for every entry; each item copies its fields out
                    // before Process32Next overwrites it.
                    byte[] aData = new PROCESSENTRY32().ToByteArray();
					// fills the data with Process32First
					int fRetval = Process32First(snapshot, aData);
					// The loop runs while the call returns 1 and stops on 0, which signals the end
					// of the list or an error.
					while (fRetval == 1)
					{
                        // get the info from the PROCESSENTRY32 struct.
                        PROCESSENTRY32 item = new PROCESSENTRY32(aData);

                        Process process = new Process(
                            new IntPtr((int)item.PID),
                            item.Name,
                            (int)item.ThreadCount,
                            (int)item.BaseAddress);
						_procs.Add(process);
						fRetval = Process32Next(snapshot, aData);
					}
				}
				catch(Exception exc)
				{
					// Only the message is kept; the inner exception and stack trace are dropped.
					CloseToolhelp32Snapshot(snapshot);
					throw new Exception("Exception: "+exc.Message);
				}
				CloseToolhelp32Snapshot(snapshot); // close the snapshot
				return (Process[])_procs.ToArray(typeof(Process));
			}
			else
			{
				throw new Exception("Unable to create snapshot");
			}
		}

		/// <summary>
		/// Kills only the first process whose name matches; it returns true without checking
		/// whether termination worked.
		/// </summary>
		public static bool KillProcess(string processName)
		{
			Process proc=FindProcess(processName);
			if(proc!=null)	
			{
                _log.Debug( "kill process" );
				proc.Kill();
				return true;
			}
		    return false;	
		}

		public static Process FindProcess(string processName)
		{
			Process[] procList=GetProcesses();

            _log.DebugFormat( "looking for process {0}", processName );
			foreach(Process proc in procList)
			{
                _log.DebugFormat( "Process Name {0}", proc.ProcessName );
				// Exact, case-sensitive comparison against the executable name.
				if(proc.ProcessName.Equals(processName))
				{
                    _log.Debug( "process match" );
					return proc;
				}
			}
			return null;
		}

		public static Process GetActiveProcess()
		{
			IntPtr windowHandle=GetForegroundWindow();
			uint _pid=0;
			// The PID of the foreground window's owner is then looked up in a fresh snapshot; the
			// result is null if it isn't found.
			GetWindowThreadProcessId(windowHandle, out _pid);
			Process[] list=Process.GetProcesses();
			foreach(Process item in list)
			{
				if(item.Handle.ToInt32()==(int)_pid)
				{
					return item;
				}
			}
			return null;
		}

		#endregion
		#endregion

		private string processName;
		private IntPtr handle;
		private int threadCount;
		private int baseAddress;
	}
}
