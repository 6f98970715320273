/*
 * Wraps kernel32, psapi, advapi32 and user32 calls to find running processes by executable name,
 * read a process's working set and end the Windows session. Each of the three lookup methods takes
 * its own Toolhelp snapshot, walks it with Process32First and Process32Next, compares each
 * szExeFile with the given name, and closes the snapshot handle before returning. The memory
 * helpers build on GetProcessIdForProcess, and IsMoreThanOneRunning builds on GetNumberRunning.
 * ExitSystem adjusts the current process token for SeShutdownPrivilege before calling
 * ExitWindowsEx. Handles are passed as int throughout, and failures come back as plain values
 * rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WINAPIInterface
{
	#region API Class

	public class WINAPIProcess
	{
		#region Intro
		/// <summary>
		/// Holds the same flag value that the snapshot methods pass literally to
		/// CreateToolhelp32Snapshot.
		/// </summary>
		public uint SNAPPROCESS = 0x00000002;
		public const int ANYSIZE_ARRAY = 1;

		[DllImport("KERNEL32.DLL") ]
		public static extern int CreateToolhelp32Snapshot(uint flags,uint processid);

		[DllImport("KERNEL32.DLL") ]
		public static extern int Process32First( int handle,ref ProcessEntry32 pe);

		[DllImport("KERNEL32.DLL") ]
		public static extern int Process32Next( int handle,ref ProcessEntry32 pe);

		[DllImport("KERNEL32.DLL") ]
		public static extern int CloseHandle( int handle);

		[DllImport("KERNEL32.DLL")]
		public static extern int OpenProcess(uint dwDesiredAccess, int bInheritHandle,uint dwProcessId);

		/// <summary>
		/// counters is a class, so it is passed by reference and filled in place; size is the byte
		/// count of the block, 40 for the ten int fields of PROCESS_MEMORY_COUNTERS.
		/// </summary>
		[DllImport("psapi.dll")]
		public static extern int GetProcessMemoryInfo(int hProcess,
			[Out] PROCESS_MEMORY_COUNTERS counters,
			int size);

		[DllImport("KERNEL32.DLL")]
		public static extern int GetCurrentProcess();

		[DllImport("advapi32.dll")]
			public static extern bool OpenProcessToken(int ProcessHandle,                            // handle to process
			uint DesiredAccess,                                       // desired access to process
			ref int Tokenhandle);                               // handle to open access token

		[DllImport("advapi32.dll")]
			public static extern bool LookupPrivilegeValue(string lpSsytemName,        ///address of string specifying the name of the system
			string lpName,                                              //address of string specifying the name of privilege
			ref LUID pluid);                                  // address of locally unique identifier (LUID)

		[DllImport("advapi32.dll")]
		public static extern int AdjustTokenPrivileges(int TokenHandle,                           // handle to the access token
			int DisableAllPrivileges,                               // specifies of privileges to enable,TRUE == disable all privileges
			[MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES NewState,    // pointer to new token privilege information
			int BufferLength,                                      //size, in bytes, of buffer
			int PreviousState,                                      //optional pointer to structure to receive original state of modified privilege
			int ReturnLength);                                        //optional pointer to variable to receive number of bytes needed for buffer pointed to by the PreviousState parameter

		[DllImport("user32.dll")]
		public static extern bool ExitWindowsEx(int flg, int rea);
		#endregion 

		#region Process snapshot management

		public static bool FindProcessByName(string pname)
		/// <summary>
		/// Finds out if a process with a certain name is running.
		/// </summary>
		/// <param name="pname">File that is to look for. Ex: csrss.exe</param>
		/// <returns>true if found, otherwise false</returns>
		{
			// Generate snapshot of all processes run on this computer
			int hProcessSnap = WINAPIProcess.CreateToolhelp32Snapshot(0x00000002,0);

			// PrcoessInfo struct for the process snapshot
			WINAPIProcess.ProcessEntry32 pe=new WINAPIProcess.ProcessEntry32();;
			// dwSize must be set before Process32First, which then refills the same struct on
			// every call.
			pe.dwSize=296;

			// Loop through all processes until process found
			for(int iMore=WINAPIProcess.Process32First(hProcessSnap,ref pe); iMore!=0; iMore=WINAPIProcess.Process32Next(hProcessSnap,ref pe))
			{    
				// Retrieve process name
				string strEntry=pe.szExeFile.ToString();

				// Compare
				if(pname.CompareTo(strEntry)==0)
				{
					// Match found! Close and return true
					WINAPIProcess.CloseHandle(hProcessSnap);
					return true;
				}			
			}

			// Still here, means no process found
			// Close and return false
			WINAPIProcess.CloseHandle(hProcessSnap);
			return false;
		}

		/// <summary>
		/// Walks the whole snapshot without stopping at a match, so two copies of "app.exe" give 2
		/// and none gives 0.
		/// </summary>
		public static int GetNumberRunning(string pname)
			/// <summary>
			/// Same as FindProcessByName but returns total of processes with same name
			/// </summary>
			/// <param name="pname">Process name</param>
			/// <returns>Number of times a process is running at once</returns>
		{
			// Function returns number of running processes with a certain nam

			// this is incremented every time a match found
			int iNumberRunning = 0;
            
			// Generate snapshot of all processes run on this computer
			int hProcessSnap = WINAPIProcess.CreateToolhelp32Snapshot(0x00000002,0);

			// PrcoessInfo struct for the process snapshot
			WINAPIProcess.ProcessEntry32 pe=new WINAPIProcess.ProcessEntry32();;
			pe.dwSize=296;

			// Loop through all processes 
			for(int iMore=WINAPIProcess.Process32First(hProcessSnap,ref pe); iMore!=0; iMore=WINAPIProcess.Process32Next(hProcessSnap,ref pe))
			{    
				// Retrieve process name
				string strEntry=pe.szExeFile.ToString();

				// Compare
				if(pname.CompareTo(strEntry)==0)
                    // Match found! Increase incr then loop through all
					iNumberRunning++;
			}

			// Close and return no more running
			WINAPIProcess.CloseHandle(hProcessSnap);
			return iNumberRunning;
		}
	
		/// <summary>
		/// Retrieves the Process ID (pid) based on the process description
		/// </summary>
		public static uint GetProcessIdForProcess(string pname)
		{
			// Stays 0 when no entry matches, so callers receive 0 for a missing process.
			uint pid = 0;

			// Generate snapshot of all processes run on this computer
			int hProcessSnap = WINAPIProcess.CreateToolhelp32Snapshot(0x00000002,0);

			// PrcoessInfo struct for the process snapshot
			WINAPIProcess.ProcessEntry32 pe=new WINAPIProcess.ProcessEntry32();;
			pe.dwSize=296;

			// Loop through all processes 
			for(int iMore=WINAPIProcess.Process32First(hProcessSnap,ref pe); iMore!=0; iMore=WINAPIProcess.Process32Next(hProcessSnap,ref pe))
			{    
				// Retrieve process name
				string strEntry=pe.szExeFile.ToString();

				// Compare
				if(pname.CompareTo(strEntry)==0)
				{
					// Match found! Take its id
					pid = pe.th32ProcessID;
					// Breaking here keeps the first match, so with several copies only the first
					// listed id is returned.
					break;
				}
			}

			// Close and return the id
			WINAPIProcess.CloseHandle(hProcessSnap);
			return pid;
		}
		#endregion
		
		public static int GetMemoryUsageForProcess(string pname)
			/// <summary>
			/// Returns the memory usage in BYTES for a certain process
			/// </summary>
		{
			try 
			{
				// A name with no match yields pid 0, which is passed unchanged to the uint
				// overload; -1 is returned only if an exception escapes.
				return WINAPIProcess.GetMemoryUsageForProcess(WINAPIProcess.GetProcessIdForProcess(pname));
			}
			catch 
			{
				return -1;
			}

		}

		/// <summary>
		/// Opens the process, asks for its memory counters and returns WorkingSetSize in bytes, or
		/// 0 when GetProcessMemoryInfo reports failure.
		/// </summary>
		public static int GetMemoryUsageForProcess(uint pid)
			/// <summary>
			/// Returns the memory usage in BYTES for a certain process
			/// </summary>
		{

			int memUsage = 0;

			int pHandle = WINAPIProcess.OpenProcess ((uint)0x410, 0, pid);

			WINAPIProcess.PROCESS_MEMORY_COUNTERS pmc = new PROCESS_MEMORY_COUNTERS ();
			if (WINAPIProcess.GetProcessMemoryInfo (pHandle, pmc, 40) !=0)
				memUsage = pmc.WorkingSetSize;
         
			WINAPIProcess.CloseHandle (pHandle);
			return memUsage;
		
		}

		public static bool IsMoreThanOneRunning(string pname) 
		/// <summary>
		/// Returns true or false weather or not more than one copy of the application is
		/// running.
		/// See GetNumberRunning() for details
		/// </summary>
		{
			// One running copy returns false; two or more return true.
			if (WINAPIProcess.GetNumberRunning (pname) > 1)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Flags for ExitWindowsEx; the combined members are sums of single bits, so
		/// EWX_FORCEREBOOT is 4 + 2 = 6 and EWX_FORCEIFHUNGREBOOT is 4 + 2 + 16 = 22.
		/// </summary>
		public enum EWX_ENUM
		{
			EWX_LOGOFF = 0x00000000,
			EWX_SHUTDOWN = 0x00000001,
			EWX_REBOOT = 0x00000002,
			EWX_FORCE = 0x00000004,
			EWX_POWEROFF = 0x00000008,
			EWX_FORCEIFHUNG = 0x00000010,
			EWX_FORCEREBOOT = (EWX_FORCE + EWX_REBOOT),
			EWX_FORCEIFHUNGREBOOT = (EWX_FORCE + EWX_REBOOT + EWX_FORCEIFHUNG),
			EWX_FORCESHUTDOWN = (EWX_FORCE+EWX_SHUTDOWN),
			EWX_FORCEIFHUNGSHUTDOWN = (EWX_FORCE+EWX_SHUTDOWN+EWX_FORCEIFHUNG),
			EWX_FORCEPOWEROFF = (EWX_FORCE+EWX_POWEROFF),
			EWX_FORCEIFHUNGPOWEROFF = (EWX_FORCE + EWX_POWEROFF + EWX_FORCEIFHUNG),
			/// <summary>
			/// Since EWX_LOGOFF is 0, this has the same value, 4, as EWX_FORCE.
			/// </summary>
			EWX_FORCELOGOFF = (EWX_FORCE + EWX_LOGOFF),
			EWX_FORCEIFHUNGLOGOFF = (EWX_FORCE + EWX_LOGOFF + EWX_FORCEIFHUNG)
		}
    
		/// <summary>
		/// Takes an int, so an EWX_ENUM member must be cast when it is passed.
		/// </summary>
		public static void ExitSystem(int EWX_VALUE)
		/// <summary>
		/// Ends the Windows session as given by EWX_VALUE
		/// </summary>
		/// <param name="EWX_VALUE"> An EWX_ENUM type</param>
		{
			// luid
			WINAPIProcess.TOKEN_PRIVILEGES tokenPriv = new WINAPIProcess.TOKEN_PRIVILEGES ();
			WINAPIProcess.LUID Luid = new WINAPIProcess.LUID ();

			// enable
			WINAPIProcess.LookupPrivilegeValue(null, "SeShutdownPrivilege", ref Luid);
			int hdlProcessHandle = WINAPIProcess.GetCurrentProcess();
			int hToken=0;

			// The token handle comes back through ref hToken and is closed at the end.
			WINAPIProcess.OpenProcessToken(hdlProcessHandle,0x20|0x8,ref hToken);
			// One entry is described, matching the single LUID and Attributes fields of
			// TOKEN_PRIVILEGES.
			tokenPriv.PriviledgeCount = 1;
			tokenPriv.Attributes = 0x00000002;
			tokenPriv.Luid = Luid;

			int tokPrivSize = Marshal.SizeOf(tokenPriv);
			// The size of the managed struct is passed as the buffer length, and the returned
			// status replaces tokPrivSize.
			tokPrivSize = WINAPIProcess.AdjustTokenPrivileges(hToken, 0, ref tokenPriv,tokPrivSize, 0, 0);

			// exyt
			WINAPIProcess.ExitWindowsEx (EWX_VALUE, 0);
			WINAPIProcess.CloseHandle(hToken);
		}


		#region Structures

		/// <summary>
		/// Sequential layout keeps the field order that Process32First and Process32Next write
		/// into; szExeFile is marshalled inline as a fixed 260-character buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ProcessEntry32 
		{ 
			public uint dwSize ; 
			public uint cntUsage ; 
			public uint th32ProcessID ; 
			public IntPtr th32DefaultHeapID ; 
			public uint th32ModuleID ; 
			public uint cntThreads ; 
			public uint th32ParentProcessID ; 
			public int pcPriClassBase ; 
			public uint dwFlags ; 
			[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]
			public string szExeFile ; 
		} ;

		/// <summary>
		/// The two 32-bit halves of a locally unique identifier, filled by LookupPrivilegeValue.
		/// </summary>
		public struct LUID
		{
			public uint LowPart;
			public uint HighPart;
		}

		/// <summary>
		/// Single-entry form with the LUID and attributes inlined rather than an array, enough
		/// because ExitSystem sets only one privilege.
		/// </summary>
		public struct TOKEN_PRIVILEGES
		{
			public uint PriviledgeCount;
			public LUID Luid;
			public uint Attributes;
		}
		
		/// <summary>
		/// Declared as a class with sequential layout so that, with the Out attribute, the
		/// marshaller copies the native results back into the instance the caller passed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class PROCESS_MEMORY_COUNTERS
		{
			public int cb;
			public int PageFaultCount;
			public int PeakWorkingSetSize;
			public int WorkingSetSize;
			public int QuotaPeakPagedPoolUsage;
			public int QuotaPagedPoolUsage;
			public int QuotaPeakNonPagedPoolUsage;
			public int QuotaNonPagedPoolUsage;
			public int PagefileUsage;
			public int PeakPagefileUsage;
		}

		#endregion
	}
	#endregion
}
