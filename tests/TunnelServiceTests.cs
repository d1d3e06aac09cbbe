/*
 * Checks the payload checks and config text of TunnelService, the JSON reader and writer, and
 * ProcessRun, partly by starting the test assembly's own program with --validate-config. Payloads
 * come from two helpers that start from a valid request and replace one field, so each refusal
 * case differs from a good payload only in that field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Lannovio.Windows.Tests {
	public class TunnelServiceTests {
		static readonly string Exe=typeof(TunnelService).Assembly.Location;
		const string GoodPayload="{\"endpoint\":\"203.0.113.5:51820\",\"address\":\"10.64.0.2/32\",\"mtu\":1420,\"dns\":\"10.64.0.1, 1.1.1.1\",\"privateKey\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\",\"publicKey\":\"BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBA=\"}";
		/// <summary>
		/// Decoding GoodPayload afresh on each call keeps one test's change out of the next. A null
		/// name leaves the payload as it is, and a replacement is always a string, so mtu "1501"
		/// arrives as text.
		/// </summary>
		static Dictionary<string,object> WireGuard(string name,string value) {var p=Json.Decode(GoodPayload);if(name!=null)p[name]=value;return p;}
		static Dictionary<string,object> OpenVpn(string name,string value) {
			// The host equals the address on the profile's remote line; the host case sets a
			// different one and expects a refusal.
			var p=new Dictionary<string,object>{{"method","openvpn-udp"},{"serverId","0b8c9a52-7d1e-4f3a-9c2b-5e6f7a8b9c0d"},{"username","1c9d0b63-8e2f-4a4b-8d3c-6f7a8b9c0d1e"},{"password","abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ"},{"ca","-----BEGIN CERTIFICATE-----\nMIIBszCCAVmgAwIBAgIU\n-----END CERTIFICATE-----\n"},{"profile","client\nremote 198.51.100.7 1194\n"},{"host","198.51.100.7"}};
			if(name!=null)p[name]=value;
			return p;
		}

		[Fact]
		public void ValidateConfigPrintsTheVerdictAndExitCode() {
			// Replacing 1420 with "" makes mtu an empty string, which must print INVALID and exit
			// with 2, while the unchanged payload prints VALID and exits with 0.
			foreach(var run in new[]{Tuple.Create(GoodPayload,"VALID",0),Tuple.Create(GoodPayload.Replace("1420","\"\""),"INVALID",2)}) {
				using(var process=Process.Start(new ProcessStartInfo("mono","\""+Exe+"\" --validate-config"){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true})) {
					process.StandardInput.Write(run.Item1);process.StandardInput.Close();
					Assert.Equal(run.Item2,process.StandardOutput.ReadToEnd().Trim());
					process.WaitForExit();
					Assert.Equal(run.Item3,process.ExitCode);
				}
			}
		}

		[Fact]
		public void WireGuardConfigBuildsTheTunnelText() {
			// AllowedIPs covering every IPv4 and IPv6 address and the keepalive of 25 do not come
			// from the payload; the other values do.
			Assert.Equal("[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.64.0.2/32\nDNS = 10.64.0.1, 1.1.1.1\nMTU = 1420\n\n[Peer]\nPublicKey = BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBA=\nEndpoint = 203.0.113.5:51820\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n",TunnelService.WireGuardConfig(WireGuard(null,null)));
		}

		/// <summary>
		/// Each row changes one field and expects the exact message: a port above 65535, a /24
		/// prefix, a zero-padded octet, an MTU of 1501, four DNS servers and a different public
		/// key.
		/// </summary>
		[Theory]
		[InlineData("endpoint","203.0.113.5:65536","Invalid tunnel endpoint")]
		[InlineData("address","10.64.0.2/24","Invalid tunnel address")]
		[InlineData("address","010.64.0.2/32","Invalid tunnel address")]
		[InlineData("mtu","1501","Invalid tunnel MTU")]
		[InlineData("dns","10.0.0.1,10.0.0.2,10.0.0.3,10.0.0.4","Invalid DNS")]
		[InlineData("publicKey","AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==","Invalid tunnel key")]
		public void WireGuardConfigRefusesABadPayload(string name,string value,string error) {
			Assert.Equal(error,Assert.Throws<InvalidOperationException>(()=>TunnelService.WireGuardConfig(WireGuard(name,value))).Message);
		}

		[Theory]
		[InlineData("openvpn-udp","\nproto udp\n")]
		[InlineData("openvpn-tcp","\nproto tcp-client\n")]
		public void OpenVpnConfigBuildsTheProfile(string method,string proto) {
			// The state folder passed here must appear quoted in the auth-user-pass line as the
			// credentials file's folder.
			var config=TunnelService.OpenVpnConfig(OpenVpn("method",method),"/state");
			Assert.Contains(proto,config);
			Assert.Contains("\nremote 198.51.100.7 1194\n",config);
			Assert.Contains("\nauth-user-pass \"/state/credentials.txt\"\n",config);
		}

		[Theory]
		[InlineData("method","wireguard-udp","Invalid OpenVPN profile")]
		[InlineData("ca","-----BEGIN CERTIFICATE-----\nnot base64!\n-----END CERTIFICATE-----","Invalid certificate")]
		[InlineData("host","198.51.100.8","Invalid OpenVPN endpoint")]
		public void OpenVpnConfigRefusesABadPayload(string name,string value,string error) {
			Assert.Equal(error,Assert.Throws<InvalidOperationException>(()=>TunnelService.OpenVpnConfig(OpenVpn(name,value),"/state")).Message);
		}

		[Fact]
		public void JsonReadsANestedRequest() {
			// Leading space and a trailing carriage return are accepted; the escapes decode to a
			// quote, a backslash, 'A' and a newline.
			var request=Json.Decode(" {\"command\":\"start\",\"payload\":{\"mtu\":1420,\"dns\":\"a\\\"b\\\\c\\u0041\\n\",\"ok\":true,\"none\":null}}\r");
			Assert.Equal("start",Json.Str(request,"command",""));
			var payload=Json.Obj(request,"payload");
			Assert.Equal("1420",Json.Str(payload,"mtu",""));
			Assert.Equal("a\"b\\cA\n",Json.Str(payload,"dns",""));
			Assert.Equal("-",Json.Str(payload,"ok","-"));
			Assert.Empty(Json.Obj(request,"missing"));
		}

		[Theory]
		[InlineData("[1]")]
		[InlineData("{\"a\":1} x")]
		[InlineData("{\"a\":\"b}")]
		[InlineData("{\"a\":tru}")]
		public void JsonRefusesWhatIsNotAnObject(string text) {
			Assert.Throws<InvalidOperationException>(()=>Json.Decode(text));
		}

		[Fact]
		public void JsonEncodesAnAnswerOnOneLine() {
			// 12345678901 is beyond int, so it takes the long path through Encode and back.
			var line=Json.Encode(new Dictionary<string,object>{{"ok",false},{"rx",12345678901L},{"error","a \"quoted\"\nline"}});
			Assert.DoesNotContain("\n",line);
			var back=Json.Decode(line);
			Assert.Equal(false,back["ok"]);
			Assert.Equal(12345678901L,back["rx"]);
			Assert.Equal("a \"quoted\"\nline",back["error"]);
		}

		[Fact]
		public async Task ProcessRunReturnsTheOutputOfAProgramGivenInput() {
			Assert.Equal("VALID",(await ProcessRun.Run(Exe,"--validate-config",GoodPayload,30000)).Trim());
		}

		[Fact]
		public async Task ProcessRunThrowsOnAFailedExit() {
			Assert.Equal("Engine command failed",(await Assert.ThrowsAsync<InvalidOperationException>(()=>ProcessRun.Run(Exe,"--validate-config","{}",30000))).Message);
		}

		[Fact]
		public async Task ProcessRunEndsAProgramThatOutlastsTheTimeout() {
			var clock=Stopwatch.StartNew();
			// sleep runs for 30 seconds against a 500 millisecond timeout; finishing within 10
			// seconds shows it was ended rather than awaited.
			Assert.Equal("Engine command timed out",(await Assert.ThrowsAsync<InvalidOperationException>(()=>ProcessRun.Run("sleep","30",null,500))).Message);
			Assert.True(clock.ElapsedMilliseconds<10000);
		}
	}
}
