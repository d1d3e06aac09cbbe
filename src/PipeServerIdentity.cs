using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lannovio.Windows {
	/// <summary>
	/// Tells which Windows session the pipe's client runs in, so a logoff can be matched to the
	/// tunnel's owner.
	/// </summary>
	public static class PipeServerIdentity {
		[DllImport("kernel32.dll",SetLastError=true)]
		static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe,out uint session);
		public static int ClientSession(SafePipeHandle pipe) {
			uint session;
			if(!GetNamedPipeClientSessionId(pipe,out session))throw new Win32Exception();
			return (int)session;
		}
	}
}
