using System;
using System.IO;

namespace Lannovio.Windows {
	/// <summary>
	/// Where the WireGuard engine is installed, built like OpenVpn in TunnelService, and the clock
	/// that wg's latest-handshakes uses.
	/// </summary>
	public static class Paths {
		public static readonly string WireGuard=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard");
		public static readonly string Wg=Path.Combine(WireGuard,"wg.exe");
		// Unix seconds, because wg prints each handshake in that unit and status compares them.
		public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
	}
}
