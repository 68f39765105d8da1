/*
 * Defines the JSON data contracts for a game pack manifest, game sessions and signed launcher
 * releases, an append-only event log with size-based rotation, and a self-update flow. CheckAsync
 * fetches signed release metadata and checks its RSA signature against an embedded public key. It
 * then downloads the executable by hash into a fresh folder under UpdateRoot, verifies it, and
 * starts a copy of the running launcher with --apply-update. In that copy, HandleHelper
 * re-verifies everything, waits for the old process to exit, swaps the executable while keeping a
 * .previous backup, and starts the new launcher with --update-ready. The new launcher answers
 * through Acknowledge by writing the ready file; without that file the backup is restored and the
 * old launcher restarts with --skip-update-once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Oven.Launcher
{
	/// <summary>
	/// Read with data contract JSON, using the snake_case keys named in each attribute; keys
	/// missing from the JSON leave properties null or zero.
	/// </summary>
	[DataContract]
	public sealed class GameManifest
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "minecraft")]
		public string Minecraft { get; set; }

		[DataMember(Name = "neoforge")]
		public string NeoForge { get; set; }

		[DataMember(Name = "java")]
		public int Java { get; set; }

		[DataMember(Name = "server_host")]
		public string ServerHost { get; set; }

		[DataMember(Name = "server_port")]
		public int ServerPort { get; set; }

		[DataMember(Name = "authlib")]
		public PackFile Authlib { get; set; }

		[DataMember(Name = "installer")]
		public PackFile Installer { get; set; }

		[DataMember(Name = "files")]
		public PackFile[] Files { get; set; }

		[DataMember(Name = "first_ignore")]
		public string[] FirstIgnore { get; set; }

		[DataMember(Name = "exclusions")]
		public string[] Exclusions { get; set; }

		[DataMember(Name = "source_commit")]
		public string SourceCommit { get; set; }
	}

	[DataContract]
	public sealed class PackFile
	{
		/// <summary>
		/// Each entry pairs a path and a source URL with its expected SHA-256 digest string.
		/// </summary>
		[DataMember(Name = "path")]
		public string Path { get; set; }

		[DataMember(Name = "url")]
		public string Url { get; set; }

		[DataMember(Name = "sha256")]
		public string Sha256 { get; set; }
	}

	[DataContract]
	public sealed class GameSession
	{
		[DataMember(Name = "access_token")]
		public string Token { get; set; }

		[DataMember(Name = "uuid")]
		public string Uuid { get; set; }

		[DataMember(Name = "username")]
		public string Username { get; set; }

		[DataMember(Name = "auth_server")]
		public string AuthServer { get; set; }
	}

	[DataContract]
	internal sealed class GameSessionRequest
	{
		[DataMember(Name = "pack_id")]
		public string PackId { get; set; }
	}

	[DataContract]
	internal sealed class GameRevokeRequest
	{
		[DataMember(Name = "accessToken")]
		public string Token { get; set; }
	}

	public static class LauncherLog
	{
		public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oven", "launcher-logs");
		/// <summary>
		/// Appends one line of the form "timestamp code [value=n] [type=... hresult=...]". Only the
		/// exception type and HResult are written, never its message. I/O and access errors are
		/// swallowed so that logging problems never reach callers.
		/// </summary>
		public static void Event(string code, Exception error = null, int? value = null)
		{
			try
			{
				lock (Gate)
				{
					Directory.CreateDirectory(DirectoryPath);
					string path = Path.Combine(DirectoryPath, "launcher.log");
					// Past 1 MiB the log rotates: .3→.4, .2→.3, .1→.2, deleting any existing
					// destination first, then the live log becomes .1. At most four old files
					// survive.
					if (File.Exists(path) && new FileInfo(path).Length > 1048576)
					{
						for (int i = 3; i >= 1; i--)
						{
							string source = path + "." + i;
							string destination = path + "." + (i + 1);
							if (File.Exists(destination)) File.Delete(destination);
							if (File.Exists(source)) File.Move(source, destination);
						}
						File.Move(path, path + ".1");
					}
					File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + code + (value == null ? "" : " value=" + value.Value) + (error == null ? "" : " type=" + error.GetType().FullName + " hresult=" + error.HResult) + Environment.NewLine, new UTF8Encoding(false));
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
		/// <summary>
		/// Serializes rotation and appends between threads of this process only.
		/// </summary>
		private static readonly object Gate = new object();
	}

	[DataContract]
	public sealed class ReleaseEnvelope
	{
		[DataMember(Name = "payload")]
		public string Payload { get; set; }

		[DataMember(Name = "signature")]
		public string Signature { get; set; }
	}

	[DataContract]
	public sealed class LauncherRelease
	{
		[DataMember(Name = "version")]
		public string Version { get; set; }

		[DataMember(Name = "sha256")]
		public string Hash { get; set; }

		[DataMember(Name = "size")]
		public long Size { get; set; }

		[DataMember(Name = "expires")]
		public long Expires { get; set; }
	}

	public static class LauncherUpdater
	{
		public static string UpdateRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oven", "updates");
		private static T Read<T>(byte[] bytes)
		{
			using (MemoryStream m = new MemoryStream(bytes))
			{
				return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(m);
			}
		}
		/// <summary>
		/// Order matters: size cap on the raw envelope, base64 decode, payload cap, then signature
		/// check, and only after that is the payload parsed. A null payload or signature becomes an
		/// empty string and fails verification instead of throwing a null reference.
		/// </summary>
		public static LauncherRelease Verify(byte[] envelopeBytes)
		{
			if (envelopeBytes.Length > 16384) throw new InvalidDataException("Release metadata too large");
			var envelope = Read<ReleaseEnvelope>(envelopeBytes);
			byte[] payload=Convert.FromBase64String(envelope.Payload??"");
			if (payload.Length>4096) throw new InvalidDataException("Invalid release metadata");
			// The public key comes from an embedded resource. PersistKeyInCsp=false keeps the
			// imported key out of the machine key store.
			using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())using(StreamReader reader=new StreamReader(typeof(LauncherUpdater).Assembly.GetManifestResourceStream("Oven.UpdatePublicKey.xml"))){rsa.PersistKeyInCsp=false;rsa.FromXmlString(reader.ReadToEnd());if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(envelope.Signature??""))) throw new CryptographicException("Invalid release signature");}
			// The version must be exactly three numeric parts, e.g. "1.4.2". The hash must be 64
			// lowercase hex characters. Size must be 2 bytes to 256 MiB, and Expires, in Unix
			// seconds, must not be in the past.
			var release=Read<LauncherRelease>(payload);if(!Version.TryParse(release.Version,out _) || !Regex.IsMatch(release.Version??"","\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z") || !Regex.IsMatch(release.Hash??"","\\A[0-9a-f]{64}\\z") || release.Size<2 || release.Size>268435456 || release.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new InvalidDataException("Invalid or expired release");
			return release;
		}
		private static void SafeDirectory(string directory)
		{
			// Walks from the directory up through each ancestor and rejects any existing one that
			// is a reparse point (symlink or junction).
			for(string current=directory;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)) if(Directory.Exists(current) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("Update path contains a link");
			Directory.CreateDirectory(directory);
		}
		public static void VerifyArtifact(string path, LauncherRelease release)
		{
			if(new FileInfo(path).Length != release.Size) throw new InvalidDataException("Release size mismatch");
			using(FileStream file=File.OpenRead(path))using(SHA256 sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant()!=release.Hash) throw new CryptographicException("Release hash mismatch");
			if(FileVersionInfo.GetVersionInfo(path).FileVersion != release.Version + ".0") throw new InvalidDataException("Release executable version mismatch");
		}
		/// <summary>
		/// Returns false when the server reports no release (204/404) or the release is not newer.
		/// Returns true only once the helper process has been started; that helper waits up to 30 s
		/// for this process to exit.
		/// </summary>
		public static async Task<bool> CheckAsync(LauncherSettings settings, Action<string> status)
		{
			var address = settings.ValidateAddress(settings.ApiBaseUrl);
			// Redirects and cookies are off, and the proxy is bypassed when the API address is
			// loopback.
			using(HttpClient http = new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=!address.IsLoopback}){Timeout=TimeSpan.FromSeconds(15)}) {
				using(HttpResponseMessage response=await http.GetAsync(new Uri(address,"v1/launcher/latest"),HttpCompletionOption.ResponseHeadersRead)) {
					if(response.StatusCode==HttpStatusCode.NoContent || response.StatusCode==HttpStatusCode.NotFound) return false;
					response.EnsureSuccessStatusCode();
					byte[] metadata;
					using(Stream input=await response.Content.ReadAsStreamAsync()) using(MemoryStream output=new MemoryStream()) {
						var buffer=new byte[4096]; int count;
						// Metadata is read in 4 KB chunks and aborted past 16384 bytes, the same
						// cap Verify enforces. The separate 15 s token bounds the body read, which
						// the client Timeout does not cover under ResponseHeadersRead.
						using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15))) while((count=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0) { if(output.Length+count>16384) throw new IOException("Release too large"); output.Write(buffer,0,count); }
						metadata=output.ToArray();
					}
					LauncherRelease release=Verify(metadata);
					// Compares against the running assembly version truncated to three parts. For
					// example, release 1.4.2 against running 1.4.2 returns false.
					if(new Version(release.Version) <= new Version(typeof(LauncherUpdater).Assembly.GetName().Version.ToString(3))) return false;
					var target=Assembly.GetExecutingAssembly().Location;
					if(!IsLauncherExecutable(target)) throw new IOException("Launcher executable was renamed");
					// A new GUID folder per attempt lets the download below use FileMode.CreateNew
					// without colliding with earlier attempts.
					var folder=Path.Combine(UpdateRoot,Guid.NewGuid().ToString("N"));SafeDirectory(folder);
					status("Обновляем лаунчер…");LauncherLog.Event("update.download_start");
					string artifact=Path.Combine(folder,"release.exe");
					// Stops as soon as the received bytes exceed the signed Size. The 10-minute
					// token covers both the headers and the body.
					using(var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10)))using(HttpResponseMessage result=await http.GetAsync(new Uri(address,"v1/launcher/files/"+release.Hash),HttpCompletionOption.ResponseHeadersRead,timeout.Token)){result.EnsureSuccessStatusCode();using(Stream input=await result.Content.ReadAsStreamAsync())using(FileStream output=new FileStream(artifact,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true)){byte[] buffer=new byte[81920];int count;long total=0;while((count=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){total+=count;if(total>release.Size) throw new IOException("Release size exceeded");await output.WriteAsync(buffer,0,count,timeout.Token);}}}
					await Task.Run(() => VerifyArtifact(artifact, release));
					// The signed metadata is saved raw so the helper can verify it independently.
					// The helper is a copy of the running executable, since the running file
					// itself is locked while the process runs.
					File.WriteAllBytes(Path.Combine(folder,"release.json"), metadata);var helper=Path.Combine(folder,"Oven.Updater.exe");File.Copy(target,helper);string config=target+".config";if(File.Exists(config))File.Copy(config,helper+".config");
					// The PID plus the UTC start ticks let the helper confirm it is waiting on
					// this exact process and not on one that reused the PID.
					using(Process current=Process.GetCurrentProcess())Process.Start(new ProcessStartInfo(helper,"--apply-update "+current.Id+" "+current.StartTime.ToUniversalTime().Ticks+" \""+target+"\"") {UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder});return true;
				}
			}
		}
		private static bool IsLauncherExecutable(string path)
		{return Path.GetFileName(path).Equals("Oven Launcher.exe",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(path).Equals("Oven.Launcher.exe",StringComparison.OrdinalIgnoreCase);}
		/// <summary>
		/// Returns false only when the arguments do not start with --apply-update; otherwise it
		/// returns true whatever the outcome. validTarget and launched decide whether the outer
		/// catch must restart the old launcher.
		/// </summary>
		public static bool HandleHelper(string[] args)
		{
			if(args.Length==0||args[0]!="--apply-update")return false;string validTarget=null;bool launched=false;
			try
			{
				if(args.Length!=4)throw new InvalidDataException("Invalid updater invocation");
				string updater=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				// The helper only runs from inside UpdateRoot.
				if(!updater.StartsWith(UpdateRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid updater location");
				string target=Path.GetFullPath(args[3]);SafeDirectory(Path.GetDirectoryName(target));
				if(!IsLauncherExecutable(target)||!File.Exists(target))throw new InvalidDataException("Invalid update target");validTarget=target;
				LauncherRelease release=Verify(File.ReadAllBytes(Path.Combine(updater,"release.json")));
				// Compared with the installed file's version, so an equal version is refused as
				// well.
				if(new Version(release.Version)<=new Version(FileVersionInfo.GetVersionInfo(target).FileVersion))throw new InvalidDataException("Downgrade refused");
				string artifact=Path.Combine(updater,"release.exe");VerifyArtifact(artifact,release);
				// GetProcessById throws ArgumentException when no process has that id; this is
				// treated as the parent having already exited. A live process must match both the
				// start ticks and the target path.
				try{using(Process parent=Process.GetProcessById(int.Parse(args[1]))){if(parent.StartTime.ToUniversalTime().Ticks!=long.Parse(args[2])||!string.Equals(parent.MainModule.FileName,target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Updater parent mismatch");if(!parent.WaitForExit(30000))throw new IOException("Launcher did not close");}}
				catch(ArgumentException){}
				// Staging next to the target and verifying the copy means File.Replace only
				// installs bytes that passed the hash check. The old file is kept as .previous.
				string staged=target+"."+Guid.NewGuid().ToString("N")+".new",previous=target+".previous";File.Copy(artifact,staged);VerifyArtifact(staged,release);File.Replace(staged,target,previous);
				string ready=Path.Combine(updater,"ready");
				try
				{
					ProcessStartInfo startInfo=new ProcessStartInfo(target,"--update-ready \""+ready+"\"");
					startInfo.UseShellExecute=false;startInfo.WorkingDirectory=Path.GetDirectoryName(target);
					using(Process child=Process.Start(startInfo))
					{
						// Polls every 250 ms up to 120 times (about 30 s), stopping early once the
						// ready file appears or the child exits.
						for(int i=0;i<120&&!File.Exists(ready)&&!child.HasExited;i++)Thread.Sleep(250);
						if(!File.Exists(ready))
						{
							// A child that exits without writing the ready file also counts as a
							// failed start.
							if(!child.HasExited)child.Kill();child.WaitForExit();throw new IOException("Updated launcher did not start");
						}
					}
					LauncherLog.Event("update.applied");
					launched=true;
				}
				catch
				{
					// Restores the backup over the target and starts it with --skip-update-once.
					// launched is set so the outer catch does not start a second instance, and the
					// rethrow still logs update.apply_failed.
					File.Replace(previous,target,null);Process.Start(new ProcessStartInfo(target,"--skip-update-once") {UseShellExecute=false});launched=true;
					LauncherLog.Event("update.rolled_back");
					throw;
				}
			}
			catch(Exception error)
			{
				LauncherLog.Event("update.apply_failed",error);
				// Restarts the old launcher only when the target passed validation and nothing has
				// been started yet.
				if(!launched&&validTarget!=null)try{Process.Start(new ProcessStartInfo(validTarget,"--skip-update-once") {UseShellExecute=false});}
				catch(Exception restart){LauncherLog.Event("update.restart_failed",restart);}
			}
			return true;
		}
		public static void Acknowledge(string[] args)
		{
			// Writes only to a file named "ready" inside UpdateRoot, so this argument cannot point
			// the write anywhere else.
			if(args.Length==2&&args[0]=="--update-ready"){string value=Path.GetFullPath(args[1]);if(value.StartsWith(UpdateRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(value)=="ready")File.WriteAllText(value,"ready");}
		}
	}
}
