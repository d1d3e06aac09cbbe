using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lannovio.Windows {
	/// <summary>
	/// A Windows job object that ends the processes in it when its handle is closed, so the engine
	/// cannot outlive the service, even when the service itself ends abruptly.
	/// </summary>
	public sealed class EngineJob:IDisposable {
		const int ExtendedLimitInformation=9;
		const uint KillOnJobClose=0x2000;
		// The layouts follow JOBOBJECT_EXTENDED_LIMIT_INFORMATION. The pointer-sized members are
		// UIntPtr so that the sizes are right in a 32-bit and a 64-bit process.
		[StructLayout(LayoutKind.Sequential)]
		struct BasicLimit {public long PerProcessUserTimeLimit,PerJobUserTimeLimit;public uint LimitFlags;public UIntPtr MinimumWorkingSetSize,MaximumWorkingSetSize;public uint ActiveProcessLimit;public UIntPtr Affinity;public uint PriorityClass,SchedulingClass;}
		[StructLayout(LayoutKind.Sequential)]
		struct IoCounters {public ulong ReadOperationCount,WriteOperationCount,OtherOperationCount,ReadTransferCount,WriteTransferCount,OtherTransferCount;}
		[StructLayout(LayoutKind.Sequential)]
		struct ExtendedLimit {public BasicLimit BasicLimitInformation;public IoCounters IoInfo;public UIntPtr ProcessMemoryLimit,JobMemoryLimit,PeakProcessMemoryUsed,PeakJobMemoryUsed;}
		[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
		static extern IntPtr CreateJobObject(IntPtr attributes,string name);
		[DllImport("kernel32.dll",SetLastError=true)]
		static extern bool SetInformationJobObject(IntPtr job,int infoClass,ref ExtendedLimit info,uint length);
		[DllImport("kernel32.dll",SetLastError=true)]
		static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
		[DllImport("kernel32.dll",SetLastError=true)]
		static extern bool CloseHandle(IntPtr handle);
		IntPtr handle;
		public EngineJob() {
			handle=CreateJobObject(IntPtr.Zero,null);
			if(handle==IntPtr.Zero)throw new Win32Exception();
			var info=new ExtendedLimit();
			info.BasicLimitInformation.LimitFlags=KillOnJobClose;
			// A job without the kill limit would not bind the engine, so it is closed and refused.
			if(!SetInformationJobObject(handle,ExtendedLimitInformation,ref info,(uint)Marshal.SizeOf(info))){var error=Marshal.GetLastWin32Error();CloseHandle(handle);handle=IntPtr.Zero;throw new Win32Exception(error);}
		}
		public void Attach(Process process) {if(!AssignProcessToJobObject(handle,process.Handle))throw new Win32Exception();}
		public void Dispose() {
			// The handle is cleared first, so a second Dispose after a failed close does nothing.
			var job=handle;handle=IntPtr.Zero;
			if(job!=IntPtr.Zero&&!CloseHandle(job))throw new Win32Exception();
		}
	}
}
