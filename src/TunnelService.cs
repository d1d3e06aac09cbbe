/*
 * A Windows service that brings up and tears down one VPN tunnel for interactive users, using
 * either the WireGuard tunnel service or an OpenVPN child process. Listen accepts one pipe client
 * at a time, reads one newline-terminated JSON request, runs Command while holding gate, and
 * writes back one JSON line. Command turns the payload into config text, writes it to the
 * locked-down state directory and records the owning user SID and session. StopTunnel undoes all
 * of this and clears that shared state. Pipe commands, logoff handling and OnStop all take gate
 * before touching tunnel state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lannovio.Windows {
	public sealed class TunnelService:ServiceBase {
		/// <summary>
		/// Tunnel is the name passed to wg and to the uninstall call; TunnelServiceName is the
		/// Windows service that is queried and stopped for the WireGuard path.
		/// </summary>
		const string Tunnel="LannovioClient", TunnelServiceName="WireGuardTunnel$LannovioClient";
		static readonly string OpenVpn=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"OpenVPN","bin","openvpn.exe");
		/// <summary>
		/// Folder that holds the generated configs, credentials, log and status files; ProtectState
		/// locks down both it and its parent.
		/// </summary>
		readonly string state=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FentaNorClient","Tunnel");
		/// <summary>
		/// Status uses the "openvpn-" prefix of this value to choose which engine to report on;
		/// StopTunnel resets it to the WireGuard default.
		/// </summary>
		string method="wireguard-udp";
		CancellationTokenSource cancel;
		NamedPipeServerStream pipe;
		/// <summary>
		/// Single-slot semaphore, so only one tunnel operation runs at a time.
		/// </summary>
		readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
		string owner;
		/// <summary>
		/// -1 means no owner; OnSessionChange compares it with the session that logs off.
		/// </summary>
		int ownerSession=-1;
		/// <summary>
		/// Seconds taken from Paths.Now when the tunnel came up; the WireGuard verified check
		/// measures handshakes against it.
		/// </summary>
		long started;
		Process openvpn;
		EngineJob engineJob;
		/// <summary>
		/// Named event handed to OpenVPN through --service; setting it asks the process to exit
		/// cleanly.
		/// </summary>
		EventWaitHandle openvpnStop;
		/// <summary>
		/// Kept between status calls, so a log with no markers leaves the previous readiness in
		/// place.
		/// </summary>
		bool openvpnReady;
		string connectedServer="",connectedDevice="",connectedEndpoint="";
		public TunnelService() {
			ServiceName="FentaNorClient";
			CanStop=true;
			CanHandleSessionChangeEvent=true;
			AutoLog=false;
		}
		/// <summary>
		/// Runs on a task so the service control handler returns at once, then waits for gate so it
		/// cannot overlap a running command.
		/// </summary>
		protected override void OnSessionChange(SessionChangeDescription change) {
			if(change.Reason==SessionChangeReason.SessionLogoff) {
				Task.Run(async()=> {
					await gate.WaitAsync();
					try { if(ownerSession==change.SessionId) await StopTunnel(); }
					finally { gate.Release(); }
				});
			}
		}
		/// <summary>
		/// ProtectState runs on the control thread, so a throw there fails start-up. StopTunnel
		/// then clears whatever a previous run left behind before pipe requests are accepted.
		/// </summary>
		protected override void OnStart(string[] args) {
			ProtectState();
			cancel=new CancellationTokenSource();
			Task.Run(async()=> {
				try {
					await StopTunnel();
					await Listen(cancel.Token);
				} catch {
					// An unexpected failure ends the process with code 1, but not if it came from
					// OnStop cancelling.
					if(!cancel.IsCancellationRequested) Environment.Exit(1);
				}
			});
		}

		/// <summary>
		/// For the parent folder and then the state folder: an existing folder must not be a
		/// reparse point and must be owned by SYSTEM or Administrators, and a missing one is
		/// created. Its ACL is then replaced with full control for those two only. Any violation
		/// throws InvalidOperationException.
		/// </summary>
		void ProtectState() {
			foreach(var path in new[]{Path.GetDirectoryName(state),state}) {
				if(Directory.Exists(path)) {if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Unsafe VPN state directory");var owner=Directory.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));if(!owner.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))&&!owner.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)))throw new InvalidOperationException("Untrusted VPN state directory");} else Directory.CreateDirectory(path);
				var directorySecurity=new DirectorySecurity();
				// Blocks inheritance and drops inherited rules, so only the two rules added below
				// apply.
				directorySecurity.SetAccessRuleProtection(true,false);
				foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}) directorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
				Directory.SetAccessControl(path,directorySecurity);
			}
			// Existing state files get only the reparse-point and owner checks; their ACLs are not
			// rewritten here.
			foreach(var name in new[]{"LannovioClient.conf","openvpn.conf","credentials.txt","openvpn.log","openvpn.status"}) {var path=Path.Combine(state,name);if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Unsafe VPN state file");var owner=File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));if(!owner.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))&&!owner.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)))throw new InvalidOperationException("Untrusted VPN state file");}}
		}
		/// <summary>
		/// Cancelling and disposing the pipe breaks a pending wait or read in Listen. Waiting up to
		/// 30 s for gate lets an in-flight command finish before the final StopTunnel.
		/// </summary>
		protected override void OnStop() {
			RequestAdditionalTime(45000);
			cancel.Cancel();
			if(pipe!=null)pipe.Dispose();
			if(!gate.Wait(30000))throw new InvalidOperationException("VPN operation is still finishing");
			try{StopTunnel().GetAwaiter().GetResult();}finally{gate.Release();}
		}
		async Task Listen(CancellationToken stop) {
			while(!stop.IsCancellationRequested) {
				var failed=false;
				try {
					var security=new PipeSecurity();
					// The protected ACL grants read/write to interactive logon users and full
					// control to SYSTEM; no other identity gets a rule.
					security.SetAccessRuleProtection(true,false);
					security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid,null),PipeAccessRights.ReadWrite,AccessControlType.Allow));
					security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
					// One instance only, so a second client waits until this exchange ends. The
					// field is assigned so OnStop can dispose it.
					using(pipe=new NamedPipeServerStream("FentaNor.Client.v1",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security)){
						// The caller's SID is read by impersonating the client, and its session id
						// comes from the pipe handle; both feed ownership checks in Command.
						await pipe.WaitForConnectionAsync(stop);string sid=null;pipe.RunAsClient(()=>sid=WindowsIdentity.GetCurrent().User.Value);var session=PipeServerIdentity.ClientSession(pipe.SafePipeHandle);
						// Any exception below is swallowed by the empty catch, so the client
						// receives this generic error instead.
						var response=new Dictionary<string,object>{{"ok",false},{"error","The Windows VPN service could not complete the request. Check the engine installation and try again."}};
						try{
							// Reads one character at a time into a buffer one slot larger than the
							// limit.
							var limit=32768;var chars=new char[limit+1];var length=0;
							// A single 5 s deadline covers the whole request, not each character.
							var deadline=Task.Delay(5000,stop);
							using(var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true)){
								while(length<limit){
									var read=reader.ReadAsync(chars,length,1);
									if(!read.IsCompleted&&await Task.WhenAny(read,deadline)!=read)throw new InvalidOperationException("VPN request timed out");
									// End of stream or a newline ends the request; the newline is
									// not counted in length.
									if(await read==0||chars[length]=='\n')break;length++;
								}
							}
							// Example: 32768 characters with no newline are rejected, while 32767
							// followed by a newline are accepted.
							if(length==limit) throw new InvalidOperationException("VPN request too large");
							var request=Json.Decode(new string(chars,0,length));
							// gate is taken only after the request is fully read, so a slow client
							// cannot hold up logoff or OnStop handling.
							await gate.WaitAsync(stop);
							try {
								response=await Command(sid,session,Json.Str(request,"command",""),Json.Obj(request,"payload"));
							} finally { gate.Release(); }
						}catch{}
						using(var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true)){writer.AutoFlush=true;await writer.WriteLineAsync(Json.Encode(response));}
					}
				}catch(OperationCanceledException){break;}catch{failed=true;}
				if(failed&&!stop.IsCancellationRequested)await Task.Delay(500);
			}
		}
		/// <summary>
		/// A 32-byte key in Base64 is exactly 44 characters. The length check also rejects padded
		/// forms that Convert accepts because it skips whitespace.
		/// </summary>
		static string Key(IDictionary<string,object> p,string name) {
			var key=Json.Str(p,name,"");
			try{if(Convert.FromBase64String(key).Length==32&&key.Length==44)return key;}catch{}
			throw new InvalidOperationException("Invalid tunnel key");
		}
		static string Ip(string value) {
			System.Net.IPAddress address;
			if(!System.Net.IPAddress.TryParse(value,out address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||!Regex.IsMatch(value,@"^\d{1,3}(\.\d{1,3}){3}$")||address.ToString()!=value)throw new InvalidOperationException("Invalid tunnel address");
			return value;
		}
		/// <summary>
		/// Requires "ip:port" with exactly one colon and a port from 1 to 65535, an address ending
		/// in "/32", an MTU from 1280 to 1500, and 1 to 3 IPv4 DNS servers. It emits a full-tunnel
		/// config with a 25 s keepalive.
		/// </summary>
		public static string WireGuardConfig(IDictionary<string,object> p) {
			var endpoint=Json.Str(p,"endpoint","").Split(':');
			int port;
			if(endpoint.Length!=2||!int.TryParse(endpoint[1],out port)||port<1||port>65535)throw new InvalidOperationException("Invalid tunnel endpoint");
			var address=Json.Str(p,"address","").Split('/');
			if(address.Length!=2||address[1]!="32")throw new InvalidOperationException("Invalid tunnel address");
			int mtu;
			if(!int.TryParse(Json.Str(p,"mtu",""),out mtu)||mtu<1280||mtu>1500)throw new InvalidOperationException("Invalid tunnel MTU");
			var dns=Json.Str(p,"dns","").Split(',').Select(x=>Ip(x.Trim())).ToArray();
			if(dns.Length<1||dns.Length>3)throw new InvalidOperationException("Invalid DNS");
			return "[Interface]\nPrivateKey = "+Key(p,"privateKey")+"\nAddress = "+Ip(address[0])+"/32\nDNS = "+string.Join(", ",dns)+"\nMTU = "+mtu+"\n\n[Peer]\nPublicKey = "+Key(p,"publicKey")+"\nEndpoint = "+Ip(endpoint[0])+":"+port+"\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n";
		}
		/// <summary>
		/// "capabilities" answers any caller. Every other command is refused while another SID owns
		/// the tunnel.
		/// </summary>
		async Task<Dictionary<string,object>> Command(string sid,int session,string command,Dictionary<string,object> p) {
			if(command=="capabilities")return new Dictionary<string,object>{{"ok",true},{"wireguard",File.Exists(Paths.Wg)},{"openvpn",File.Exists(OpenVpn)},{"active",IsRunning()},{"owned",owner==sid},{"version","1.0.0-preview.4"}};
			if(owner!=null&&owner!=sid) throw new InvalidOperationException("Another Windows user owns this tunnel");
			if(command=="start") {
				// The payload is validated before the running tunnel is stopped, so a bad request
				// leaves the current tunnel up.
				var config=WireGuardConfig(p);
				// StopTunnel clears the owner fields, so they must be recorded after it returns.
				await StopTunnel();owner=sid;ownerSession=session;method="wireguard-udp";connectedServer=Json.Str(p,"serverId","");connectedDevice=Json.Str(p,"deviceId","");connectedEndpoint=Json.Str(p,"endpoint","");
				File.WriteAllText(Path.Combine(state,"LannovioClient.conf"),config,new UTF8Encoding(false));
				Exception failed=null;
				try{await ProcessRun.Run(Path.Combine(Paths.WireGuard,"wireguard.exe"),"/installtunnelservice \""+Path.Combine(state,"LannovioClient.conf")+"\"",null,20000);started=Paths.Now;}catch(Exception ex){failed=ex;}
				// A failed install tears down any half-made tunnel, then rethrows the original
				// exception with its stack intact.
				if(failed!=null){await StopTunnel();ExceptionDispatchInfo.Capture(failed).Throw();}
				return new Dictionary<string,object>{{"ok",true},{"started",true}};
			}
			if(command=="start-openvpn"){
				var config=OpenVpnConfig(p,state);
				await StopTunnel();owner=sid;ownerSession=session;method=Json.Str(p,"method","");connectedServer=Json.Str(p,"serverId","");connectedDevice=Json.Str(p,"username","");connectedEndpoint=Json.Str(p,"host","");started=Paths.Now;
				File.WriteAllText(Path.Combine(state,"openvpn.conf"),config,new UTF8Encoding(false));File.WriteAllText(Path.Combine(state,"credentials.txt"),Json.Str(p,"username","")+"\n"+Json.Str(p,"password","")+"\n",new UTF8Encoding(false));
				// A fresh Global event name per launch, with the state folder as working
				// directory.
				var name="Global\\FentaNorClient."+Guid.NewGuid().ToString("N");openvpnStop=new EventWaitHandle(false,EventResetMode.ManualReset,name);openvpn=new Process{StartInfo=new ProcessStartInfo(OpenVpn,"--config \""+Path.Combine(state,"openvpn.conf")+"\" --service \""+name+"\" 0"){CreateNoWindow=true,UseShellExecute=false,WorkingDirectory=state}};
				engineJob=new EngineJob();
				var launched=false;
				Exception failed=null;
				// If Start succeeded but Attach threw, openvpn stays assigned so the StopTunnel
				// below can end and dispose it.
				try{launched=openvpn.Start();if(!launched)throw new InvalidOperationException("OpenVPN engine could not start");engineJob.Attach(openvpn);}catch(Exception ex){failed=ex;}
				if(failed!=null){if(!launched){openvpn.Dispose();openvpn=null;}await StopTunnel();ExceptionDispatchInfo.Capture(failed).Throw();}
				return new Dictionary<string,object>{{"ok",true},{"started",true}};
			}
			if(command=="stop"){await StopTunnel();return new Dictionary<string,object>{{"ok",true}};}
			if(command=="status") {
				if(method.StartsWith("openvpn-")){
					var active=openvpn!=null&&!openvpn.HasExited;
					var logPath=Path.Combine(state,"openvpn.log");
					var log=File.Exists(logPath)?ReadShared(logPath):"";
					var ready=log.LastIndexOf("Initialization Sequence Completed",StringComparison.Ordinal);
					var stopping=log.LastIndexOf("SIGUSR1",StringComparison.Ordinal);
					var failed=Math.Max(log.LastIndexOf("AUTH_FAILED",StringComparison.Ordinal),log.LastIndexOf("TLS Error",StringComparison.Ordinal));
					// Readiness holds only when the last "Initialization Sequence Completed" comes
					// after the last SIGUSR1, AUTH_FAILED or TLS Error. For example, ready at 500
					// and SIGUSR1 at 900 gives false.
					if(ready>=0)openvpnReady=ready>Math.Max(stopping,failed);
					else if(stopping>=0||log.Contains("AUTH_FAILED")||log.Contains("TLS Error"))openvpnReady=false;
					var verified=active&&openvpnReady;
					long received=0,sent=0;
					var statusPath=Path.Combine(state,"openvpn.status");
					// Status lines are "name,value". Bytes read from the TUN/TAP adapter are
					// traffic sent into the tunnel, so they count as tx.
					if(File.Exists(statusPath))foreach(var line in ReadShared(statusPath).Split('\n')){var item=line.Trim().Split(',');long value;if(item.Length==2&&long.TryParse(item[1],out value)){if(item[0]=="TUN/TAP read bytes")sent=value;if(item[0]=="TUN/TAP write bytes")received=value;}}
					return new Dictionary<string,object>{{"ok",true},{"active",active},{"owned",owner==sid},{"verified",verified},{"rx",received},{"tx",sent},{"started",started},{"method",method},{"serverId",connectedServer},{"deviceId",connectedDevice},{"endpoint",connectedEndpoint}};
				}
				var running=IsRunning();long handshake=0,rx=0,tx=0;
				if(running){
					// latest-handshakes lines are "peer<TAB>seconds", and the newest is kept.
					// Transfer lines are "peer<TAB>rx<TAB>tx", summed over peers.
					foreach(var line in (await ProcessRun.Run(Paths.Wg,"show "+Tunnel+" latest-handshakes",null,5000)).Split('\n')){var item=line.Trim().Split('\t');long value;if(item.Length==2&&long.TryParse(item[1],out value))handshake=Math.Max(handshake,value);}
					foreach(var line in (await ProcessRun.Run(Paths.Wg,"show "+Tunnel+" transfer",null,5000)).Split('\n')){var item=line.Trim().Split('\t');long r,t;if(item.Length==3&&long.TryParse(item[1],out r)&&long.TryParse(item[2],out t)){rx+=r;tx+=t;}}
				}
				// verified needs a handshake no more than 3 s before started and under 180 s old.
				// With started=1000 and now=1100, a handshake at 998 passes and one at 996 fails.
				return new Dictionary<string,object>{{"ok",true},{"active",running},{"owned",owner==sid},{"handshake",handshake},{"verified",running&&handshake>=started-3&&handshake>0&&Paths.Now-handshake<180},{"rx",rx},{"tx",tx},{"started",started},{"method",method},{"serverId",connectedServer},{"deviceId",connectedDevice},{"endpoint",connectedEndpoint}};
			}
			throw new InvalidOperationException("Unknown VPN operation");
		}
		/// <summary>
		/// FileShare.ReadWrite lets a file OpenVPN is still writing be read; only the last 64 KiB
		/// are returned.
		/// </summary>
		static string ReadShared(string path) {using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){if(file.Length>65536L)file.Seek(-65536L,SeekOrigin.End);using(var reader=new StreamReader(file))return reader.ReadToEnd();}}
		/// <summary>
		/// Checks the method, the 36-character serverId and username, the 43-character password and
		/// a single PEM certificate. The profile's first "remote ip port" line must name the same
		/// IPv4 as host. Only host, port, method, serverId and ca reach the generated config.
		/// </summary>
		public static string OpenVpnConfig(IDictionary<string,object> p,string dir) {
			var method=Json.Str(p,"method","");
			if(!new[]{"openvpn-udp","openvpn-tcp"}.Contains(method)||!Regex.IsMatch(Json.Str(p,"serverId",""),"^[a-f0-9-]{36}$")||!Regex.IsMatch(Json.Str(p,"username",""),"^[a-f0-9-]{36}$")||!Regex.IsMatch(Json.Str(p,"password",""),"^[A-Za-z0-9_-]{43}$"))throw new InvalidOperationException("Invalid OpenVPN profile");
			var ca=Json.Str(p,"ca","");if(ca.Length>16000||!Regex.IsMatch(ca,@"\A-----BEGIN CERTIFICATE-----\r?\n[A-Za-z0-9+/=\r\n]+-----END CERTIFICATE-----\s*\z"))throw new InvalidOperationException("Invalid certificate");
			var remote=Regex.Match(Json.Str(p,"profile",""),@"(?m)^remote ([0-9.]+) ([0-9]{1,5})\r?$");int port;if(!remote.Success||Ip(remote.Groups[1].Value)!=Ip(Json.Str(p,"host",""))||!int.TryParse(remote.Groups[2].Value,out port)||port<1||port>65535)throw new InvalidOperationException("Invalid OpenVPN endpoint");
			// Paths are quoted and use forward slashes in the OpenVPN config.
			Func<string,string> path=name=>"\""+Path.Combine(dir,name).Replace('\\','/')+"\"";
			return "client\ndev tun\ndisable-dco\nproto "+(method=="openvpn-tcp"?"tcp-client":"udp")+"\nremote "+Json.Str(p,"host","")+" "+port+"\nnobind\npersist-key\nremote-cert-tls server\nverify-x509-name lannovio-"+Json.Str(p,"serverId","")+" name\ntls-version-min 1.2\nauth-user-pass "+path("credentials.txt")+"\nauth-nocache\ndata-ciphers AES-256-GCM:AES-128-GCM:CHACHA20-POLY1305\nallow-compression no\nifconfig-ipv6 fd15:53b6:dead::2/64 fd15:53b6:dead::1\nredirect-gateway ipv6\nblock-ipv6\nblock-outside-dns\nredirect-gateway def1\nconnect-retry-max 2\nstatus "+path("openvpn.status")+" 1\nlog "+path("openvpn.log")+"\nverb 3\n<ca>\n"+ca.Trim()+"\n</ca>\n";
		}
		/// <summary>
		/// Reports a live OpenVPN process first, otherwise the WireGuard service state; any query
		/// failure, such as a missing service, counts as not running.
		/// </summary>
		bool IsRunning() { if(openvpn!=null&&!openvpn.HasExited)return true; try{using(var service=new ServiceController(TunnelServiceName))return service.Status==ServiceControllerStatus.Running;}catch{return false;} }
		/// <summary>
		/// Asks OpenVPN to exit, waits 10 s, kills it and waits another 5 s. It then stops and
		/// uninstalls the WireGuard service. If anything is still running it throws before the
		/// files and owner fields are cleared, so state is wiped only once the tunnel is down.
		/// </summary>
		async Task StopTunnel() {
			if(openvpn!=null){
				if(!openvpn.HasExited){
					if(openvpnStop!=null)openvpnStop.Set();
					if(!await Task.Run(()=>openvpn.WaitForExit(10000))){openvpn.Kill();await Task.Run(()=>openvpn.WaitForExit(5000));}
					if(!openvpn.HasExited)throw new InvalidOperationException("OpenVPN has not stopped");
				}
				openvpn.Dispose();openvpn=null;
			}
			if(engineJob!=null){engineJob.Dispose();engineJob=null;}
			if(openvpnStop!=null){openvpnStop.Dispose();openvpnStop=null;}
			// ServiceController throws InvalidOperationException when the service does not exist,
			// which means there is nothing to stop.
			try{using(var service=new ServiceController(TunnelServiceName)){if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();await Task.Run(()=>service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(10)));}}}catch(InvalidOperationException){}
			if(File.Exists(Path.Combine(Paths.WireGuard,"wireguard.exe"))){try{await ProcessRun.Run(Path.Combine(Paths.WireGuard,"wireguard.exe"),"/uninstalltunnelservice "+Tunnel,null,10000);}catch{}}
			if(IsRunning())throw new InvalidOperationException("The Windows tunnel has not stopped");
			foreach(var name in new[]{"LannovioClient.conf","openvpn.conf","credentials.txt","openvpn.log","openvpn.status"}){var path=Path.Combine(state,name);if(File.Exists(path))File.Delete(path);}owner=null;ownerSession=-1;started=0;openvpnReady=false;method="wireguard-udp";connectedServer=connectedDevice=connectedEndpoint="";
		}
		/// <summary>
		/// With --validate-config, reads a JSON payload from stdin and prints VALID with exit code
		/// 0 or INVALID with exit code 2, without starting the service.
		/// </summary>
		public static void Main(string[] args) {
			if(args.Contains("--validate-config")) {
				try{WireGuardConfig(Json.Decode(Console.In.ReadToEnd()));Console.WriteLine("VALID");Environment.Exit(0);}catch{Console.WriteLine("INVALID");Environment.Exit(2);}return;
			}
			ServiceBase.Run(new TunnelService());
		}
	}
}
