using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Obrozo.ProxyService {
 /// <summary>
 /// Per-client state lives in the owner fields and the engine and port pair; Dispose sets stopping
 /// so Run leaves its accept loop.
 /// </summary>
 internal sealed class Broker : IDisposable {
  /// <summary>
  /// Set by RevokeLease and cleared after a successful Authenticate. While it is true, RevokeLease
  /// skips engine shutdown and StartEngine refuses to launch.
  /// </summary>
  private bool revoked;
  private readonly string pipeName;
  /// <summary>
  /// A value of 0 lets any matching client connect and keeps Run accepting new connections; a
  /// non-zero pid limits the broker to that process and one connection.
  /// </summary>
  private readonly int sessionOwner;
  private readonly string resources;
  /// <summary>
  /// engineLock guards engine and port; StartEngine takes leaseLock inside it, and RevokeLease
  /// takes leaseLock alone, so the timer can revoke while a request holds engineLock.
  /// </summary>
  private readonly object engineLock=new object();
  private readonly object leaseLock=new object();
  private volatile bool stopping;
  private NamedPipeServerStream pipe;
  private EngineProcess engine;
  private int port;
  private Process owner;
  /// <summary>
  /// UTC start ticks of the owner, compared in Authenticate so that a reused pid belonging to a
  /// different process is rejected.
  /// </summary>
  private long ownerStart;
  private string ownerSid;
  /// <summary>
  /// These three paths are read under impersonation in Authenticate and passed to the engine
  /// process.
  /// </summary>
  private string ownerAppData;
  private string ownerLocalAppData;
  private string ownerProfile;
  /// <summary>
  /// Refreshed on connect and on every received line; the liveness timer revokes after 60 seconds
  /// without one.
  /// </summary>
  private DateTime lastContact;
  /// <summary>
  /// Caps incoming JSON at 65536 characters and 16 levels of nesting; input that breaks these
  /// limits throws ArgumentException, which ends the connection in Run.
  /// </summary>
  private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=16};
  /// <summary>
  /// Outside development builds the install directory is checked first. lastContact starts at
  /// construction so the idle rule does not fire at once.
  /// </summary>
  internal Broker(string name,int ownerPid){pipeName=name;sessionOwner=ownerPid;resources=AppDomain.CurrentDomain.BaseDirectory;if(!BrokerBuild.Development)Program.ValidateInstallDirectory(Path.Combine(resources,"DormeVel.exe"));lastContact=DateTime.UtcNow;
    // A bound pid must belong to a process in a non-zero session whose main module file name is
    // the client executable, otherwise construction fails with UnauthorizedAccessException.
    if(sessionOwner!=0){owner=Process.GetProcessById(sessionOwner);if(owner.SessionId==0||!string.Equals(Path.GetFileName(owner.MainModule.FileName),BrokerBuild.ClientExecutable,StringComparison.OrdinalIgnoreCase)){owner.Dispose();owner=null;throw new UnauthorizedAccessException();}ownerStart=owner.StartTime.ToUniversalTime().Ticks;}}
  /// <summary>
  /// Every 500 ms the timer revokes the lease when the owner has exited, when an owner or connected
  /// pipe has been silent for more than 60 seconds, or when Native.IsDisconnected reports the pipe.
  /// Any error during the check also revokes. Pipe creation happens under leaseLock so
  /// RevokeLease's snapshot sees the new pipe. After each connection the finally block revokes,
  /// stops the engine and drops pipe and owner, and a bound broker stops after its first
  /// connection.
  /// </summary>
  internal void Run(){using(var liveness=new Timer(_=>{try{Process current=owner;if(current!=null&&current.HasExited||(current!=null||(pipe!=null&&pipe.IsConnected))&&DateTime.UtcNow-lastContact>TimeSpan.FromSeconds(60)||(pipe!=null&&Native.IsDisconnected(pipe)))RevokeLease();}catch{try{RevokeLease();}catch(Exception){}}},null,500,500))while(!stopping){lock(leaseLock){if(stopping)break;pipe=Native.CreatePipeServer(pipeName,null);}try{
  pipe.WaitForConnection();
  // Restarts the idle clock for the new client rather than counting from the previous one.
  lastContact=DateTime.UtcNow;
  bool authenticated=false;
  while(!stopping&&pipe.IsConnected){
   // Returns null when the client closes with no partial line; a line over 65536 bytes throws
   // IOException, which ends the connection.
   var line=ReadLine(pipe,65536); if(line==null)break;
   // Authentication is done on the first line received. It checks the pipe's client process, not
   // the message content.
   if(!authenticated){
    Authenticate();
    // Clearing revoked re-arms shutdown for this client; checking stopping under the same lock
    // keeps a concurrent Dispose from being undone.
    lock(leaseLock){if(stopping)break;revoked=false;}
    authenticated=true;
   }
   lastContact=DateTime.UtcNow;
   Dictionary<string,object> r=null;
   // Valid JSON that is not an object gives null, and the next line closes the connection.
   try{r=json.DeserializeObject(line) as Dictionary<string,object>;}
   catch(ArgumentException){break;}
   if(r==null)break;
   // The id is echoed unchanged so the client can match replies; a missing id comes back as null.
   object id=r.ContainsKey("id")?r["id"]:null;object response;
   // Exceptions from Dispatch become failure replies and the connection stays open; each reply is
   // one UTF-8 JSON line.
   try{response=new{id=id,success=true,data=Dispatch(r)};}
   catch(Exception ex){response=FailureReply(id,ex);}   var b=Encoding.UTF8.GetBytes(json.Serialize(response)+"\n");pipe.Write(b,0,b.Length);pipe.Flush();
  }}
  catch(IOException){} catch(UnauthorizedAccessException){} catch(ObjectDisposedException){} catch(ArgumentException){} catch(Win32Exception){} finally{try{RevokeLease();}catch(Exception){}try{try{StopEngine();}catch(Exception){}}finally{if(pipe!=null){pipe.Dispose();pipe=null;}if(owner!=null){owner.Dispose();owner=null;}}}if(sessionOwner!=0)break;}}
 /// <summary>
 /// Gets the client pid from the pipe. The client must be in a non-zero session, must equal the
 /// bound pid if one is set, and outside development must run the client executable found three
 /// directories above resources: resources C:\A\B\C\D\ expects C:\A\ plus the executable name.
 /// Impersonating the client over the pipe gives its SID and three folder paths. A known owner must
 /// match by pid and start time. On the first success the Process object becomes owner, and p is
 /// set to null so the finally block does not dispose it.
 /// </summary>
 private void Authenticate(){uint pid;if(!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle,out pid))throw new UnauthorizedAccessException();Process p=Process.GetProcessById((int)pid);string expected;long start;try{var h=p.Handle;expected=BrokerBuild.Development?BrokerBuild.ClientExecutable:Path.GetFullPath(Path.Combine(resources,"../../../"+BrokerBuild.ClientExecutable));if(sessionOwner!=0&&pid!=sessionOwner||p.SessionId==0||!string.Equals(BrokerBuild.Development?Path.GetFileName(p.MainModule.FileName):p.MainModule.FileName,expected,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();string sid=null;pipe.RunAsClient(new PipeStreamImpersonationWorker(()=>{using(var current=WindowsIdentity.GetCurrent()){sid=current.User.Value;ownerAppData=Native.UserFolder(current.Token,new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D"));ownerLocalAppData=Native.UserFolder(current.Token,new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091"));ownerProfile=Native.UserFolder(current.Token,new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173"));}}));if(sid==null)throw new UnauthorizedAccessException();ownerSid=sid;start=p.StartTime.ToUniversalTime().Ticks;if(owner!=null&&(owner.Id!=p.Id||ownerStart!=start))throw new UnauthorizedAccessException();ownerStart=start;if(owner==null){owner=p;p=null;}
 } finally { if(p!=null)p.Dispose(); }}
  /// <summary>
  /// Text throws INVALID_REQUEST when action is missing or is not a string.
  /// </summary>
  private object Dispatch(Dictionary<string,object> request){var action=Text(request,"action");
   // A dead engine found here is cleaned up by StopEngine. apiReady also needs a discovered port,
   // and only hello signs the nonce.
   if(action=="hello"||action=="status"){bool running;lock(engineLock){running=engine!=null&&engine.Process!=null&&!engine.Process.HasExited;if(!running)StopEngine();return new{version=1,engineRunning=running,apiReady=running&&port!=0,signature=action=="hello"?SignNonce(Text(request,"nonce")):null};}}
   // Relayed requests are validated, then sent under engineLock. On a successful reply to the two
   // mode paths, the engine's data must echo a port from 0 to 65535, and for set_proxy_mode also
   // the requested mode. For example, requesting global and getting app back stops the engine and
   // throws ENGINE_RESPONSE_INVALID. The body cast cannot fail because ValidateRequest required an
   // object body for that path.
   if(action=="start"){string directory=request.ContainsKey("engineDir")?Text(request,"engineDir"):"";StartEngine(directory);return new{started=true};}if(action=="stop"){StopEngine();return new{started=false};}if(action=="request"){string path=Text(request,"path");object body=request.ContainsKey("body")?request["body"]:null;ValidateRequest(path,body);lock(engineLock){EngineReply reply=EngineRequest(path,body);if(reply.status==200&&reply.body.code==0){try{if(path=="/set_app_proxy_apps"){var configured=reply.body.data as Dictionary<string,object>;if(configured==null||!configured.TryGetValue("port",out var value)||!(value is int)||(int)value<0||(int)value>65535)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");}if(path=="/set_proxy_mode"){var configured=reply.body.data as Dictionary<string,object>;var requested=Text((Dictionary<string,object>)body,"mode");if(configured==null||!configured.TryGetValue("mode",out var mode)||!(mode is string)||(string)mode!=requested||!configured.TryGetValue("port",out var value)||!(value is int)||(int)value<0||(int)value>65535)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");}}catch{StopEngine();throw;}}
    // The whole EngineReply, diagnostics included, becomes the response data; unknown actions end
    // in INVALID_REQUEST.
    return reply;}}throw new InvalidOperationException("INVALID_REQUEST");}
  /// <summary>
  /// Works as an allow-list. Query-string paths must match their anchored patterns in full, so
  /// /del_proxy?port=8080 passes and /del_proxy?port=123456 does not.
  /// </summary>
  internal static void ValidateRequest(string path,object body){
   bool noBody=path=="/active_user"||path=="/list_proxy"||path=="/list_app_whitelist"||path=="/tun_enabled"||Regex.IsMatch(path,@"^/switch_user\?user_id=[\w-]{0,128}$")||Regex.IsMatch(path,@"^/del_proxy\?port=[0-9]{1,5}$")||Regex.IsMatch(path,@"^/list_proxy\?ip=[a-zA-Z0-9.%:_-]{1,256}$");
   if(noBody&&body==null)return;
   var data=body as Dictionary<string,object>;
   if(data==null)throw new InvalidOperationException("INVALID_REQUEST");
   // stop_app_proxy takes only an empty object; a non-empty one reaches the INVALID_REQUEST check
   // below.
   if(path=="/stop_app_proxy"&&data.Count==0)return;
   if(path=="/set_proxy_mode"){string mode=Text(data,"mode");if(data.Count!=1||(mode!="app"&&mode!="global"&&mode!="isolate"))throw new InvalidOperationException("INVALID_PROXY_MODE");return;}
   // apps must hold at most 200 strings, each ending in .exe and free of wildcard, quote, pipe and
   // line-break characters. A name containing a slash, backslash or colon must start with a drive
   // letter and separator or with a UNC prefix: app.exe and C:\x\app.exe pass, and sub\app.exe
   // fails.
   if(path=="/set_app_proxy_apps"){if(data.Count!=1)throw new InvalidOperationException("INVALID_RULES");var apps=data.ContainsKey("apps")?data["apps"] as object[]:null;if(apps==null||apps.Length>200)throw new InvalidOperationException("INVALID_RULES");foreach(var item in apps){var app=item as string;if(string.IsNullOrWhiteSpace(app)||app.Length>32767||!app.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||app.IndexOfAny(new[]{'\0','\n','\r','*','?','<','>','"','|'})>=0||((app.Contains("\\")||app.Contains("/")||app.Contains(":"))&&!Regex.IsMatch(app,@"^[a-zA-Z]:[\\/]")&&!app.StartsWith(@"\\")))throw new InvalidOperationException("INVALID_RULES");}return;}
   if(path!="/set_app_proxy"&&path!="/set_proxy")throw new InvalidOperationException("INVALID_REQUEST");
   // Exactly four keys are allowed, and the loop below makes Text require each of the four names
   // as a string, so no other key can pass.
   if(data.Count!=4)throw new InvalidOperationException("INVALID_UPSTREAM");
   if(Text(data,"protocol")!="http"&&Text(data,"protocol")!="socks5")throw new InvalidOperationException("INVALID_UPSTREAM");
   foreach(var key in new[]{"addr","user_name","password","protocol"}){var value=Text(data,key);if(value.Length>4096||value.IndexOf('\0')>=0)throw new InvalidOperationException("INVALID_UPSTREAM");}
   if(!Regex.IsMatch(Text(data,"addr"),@"^[^\s/\\]+:[0-9]{1,5}$"))throw new InvalidOperationException("INVALID_UPSTREAM");
  }
   /// <summary>
   /// Unwraps startup failures to their cause. Only InvalidOperationException messages reach the
   /// client, and anything else becomes BACKEND_FAILURE. For example, a startup timeout yields
   /// ENGINE_START_TIMEOUT with diagnostics stage discover-port.
   /// </summary>
   internal static object FailureReply(object id,Exception error){var failure=error as EngineStartupException;var actual=failure==null?error:failure.InnerException;var message=actual is InvalidOperationException?actual.Message:"BACKEND_FAILURE";return new{id=id,success=false,errorMessage=message,diagnostics=failure==null?null:failure.Diagnostics};}
  /// <summary>
  /// Filled by EngineStartupException, with win32Code taken from the innermost exception when that
  /// is a Win32Exception.
  /// </summary>
  internal sealed class EngineStartupDiagnostics{public string stage;public int? win32Code;}
  /// <summary>
  /// Returns at once if the engine is alive, and stage records the last step reached. A bundle in
  /// resources is checked against pinned hashes, and any other directory needs the checksum-named
  /// download checks. The launch happens under leaseLock after confirming the session is still
  /// open, so RevokeLease either sees the new engine or StartEngine throws SESSION_CLOSED. The port
  /// comes from a local_http_port=N line on stderr within 30 seconds, and stdout is drained
  /// meanwhile. A failing /active_user probe or any other error stops the engine; a failed rollback
  /// is reported as stop-failed-start.
  /// </summary>
  private sealed class EngineStartupException:Exception{internal readonly EngineStartupDiagnostics Diagnostics;internal EngineStartupException(string stage,Exception error):base("ENGINE_START_FAILED",error){Win32Exception win32=error.GetBaseException() as Win32Exception;Diagnostics=new EngineStartupDiagnostics{stage=stage,win32Code=win32==null?(int?)null:win32.NativeErrorCode};}}  private void StartEngine(string requestedDirectory){lock(engineLock){if(engine!=null&&engine.Process!=null&&!engine.Process.HasExited)return;string stage="stop-previous-engine";try{StopEngine();stage="resolve-resource";string directory=ResolveEngineDirectory(requestedDirectory);stage="verify-bundle";string normalizedResources=Path.GetFullPath(resources).TrimEnd('\\');string normalizedDirectory=Path.GetFullPath(directory).TrimEnd('\\');if(string.Equals(normalizedDirectory,normalizedResources,StringComparison.OrdinalIgnoreCase))VerifyBundle(directory);else VerifyDownloadedBundle(directory);stage="prepare-state";if(string.IsNullOrEmpty(ownerAppData))throw new InvalidOperationException("USER_PROFILE_UNAVAILABLE");string data=Path.Combine(ownerAppData,"rolanet");Directory.CreateDirectory(data);lock(leaseLock){if(revoked||stopping||owner==null||owner.HasExited)throw new InvalidOperationException("SESSION_CLOSED");stage="launch-process";engine=new EngineProcess(Path.Combine(directory,"rolanet.exe"),"",data,ownerAppData,ownerLocalAppData,ownerProfile);}var discovered=new TaskCompletionSource<int>();var child=engine;Task.Run(()=>{try{string line;while((line=ReadLine(child.Error.BaseStream,8192))!=null){Match match=Regex.Match(line,@"^local_http_port=([0-9]{1,5})\s*$");int value;if(match.Success&&int.TryParse(match.Groups[1].Value,out value)&&value>0&&value<=65535)discovered.TrySetResult(value);}discovered.TrySetException(new IOException("ENGINE_EXITED"));}catch{discovered.TrySetException(new IOException("ENGINE_EXITED"));}});Task.Run(()=>{try{child.Output.BaseStream.CopyTo(Stream.Null);}catch{}});stage="discover-port";try{if(!discovered.Task.Wait(30000))throw new InvalidOperationException("ENGINE_START_TIMEOUT");}catch(AggregateException){throw new InvalidOperationException("ENGINE_START_FAILED");}port=discovered.Task.Result;stage="probe-api";var reply=EngineRequest("/active_user",null);if(reply.status!=200||reply.body.code!=0)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");}catch(Exception error){var failure=new EngineStartupException(stage,error);try{StopEngine();}catch(Exception rollback){throw new EngineStartupException("stop-failed-start",rollback);}throw failure;}}}
  /// <summary>
  /// Needs a live engine and a known port. Calls go over loopback HTTP with no proxy, no redirects
  /// and 10-second timeouts.
  /// </summary>
  private EngineReply EngineRequest(string path,object body){if(engine==null||engine.Process==null||engine.Process.HasExited||port==0)throw new InvalidOperationException("ENGINE_NOT_READY");var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+path);request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000;
   // A non-null body turns the call into a JSON POST; otherwise it stays a GET.
   if(body!=null){var payload=Encoding.UTF8.GetBytes(json.Serialize(body));request.Method="POST";request.ContentType="application/json";request.ContentLength=payload.Length;using(var stream=request.GetRequestStream())stream.Write(payload,0,payload.Length);}
   // Error statuses arrive as WebException carrying the response, so their bodies are still
   // parsed. No response at all, such as a refused connection or timeout, gives
   // ENGINE_REQUEST_FAILED.
   HttpWebResponse response;try{response=(HttpWebResponse)request.GetResponse();}catch(WebException exception){response=exception.Response as HttpWebResponse;if(response==null)throw new InvalidOperationException("ENGINE_REQUEST_FAILED");}
   using(response){using(var stream=response.GetResponseStream())return ParseEngineResponse((int)response.StatusCode,ReadPayload(stream,65536));}}
  /// <summary>
  /// The payload must be a JSON object with a code key. data is kept only when code is 0, and the
  /// raw payload is kept as diagnostics when status is outside 2xx or code is non-zero: status 500
  /// with code 3 gives null data and the payload in diagnostics.
  /// </summary>
  internal EngineReply ParseEngineResponse(int status,string payload){var data=json.DeserializeObject(payload) as Dictionary<string,object>;if(data==null)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");int code=Convert.ToInt32(data["code"]);string message=data.ContainsKey("message")?data["message"] as string:null;object value=data.ContainsKey("data")?data["data"]:null;return new EngineReply{status=status,body=new EngineBody{code=code,data=code==0?value:null,message=message},diagnostics=new EngineDiagnostics{version=1,response=(status<200||status>=300||code!=0)?payload:null}};}
  internal sealed class EngineBody{public int code;public object data;public string message;}
  internal sealed class EngineDiagnostics{public int version;public string response;}
  internal sealed class EngineReply{public int status;public EngineBody body;public EngineDiagnostics diagnostics;}
  /// <summary>
  /// An empty request means resources. A path that normalises to resources also returns resources,
  /// so StartEngine uses the pinned-hash check. Any other directory must be absolute, exist and not
  /// be a reparse point.
  /// </summary>
  private string ResolveEngineDirectory(string requested){
   if(string.IsNullOrEmpty(requested))return resources;
   if(!Path.IsPathRooted(requested))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
   string normalized=Path.GetFullPath(requested);
   string normalizedResources=Path.GetFullPath(resources).TrimEnd('\\');
   string candidate=normalized.TrimEnd('\\');
   if(string.Equals(candidate,normalizedResources,StringComparison.OrdinalIgnoreCase))return resources;
   DirectoryInfo info=new DirectoryInfo(normalized);
   if(!info.Exists||(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
   return normalized;
  }
  /// <summary>
  /// Needs the four files, none of them reparse points, plus a checksum file holding 128 hex
  /// digits. The directory name must start with that digest, and the archive's SHA-512 must equal
  /// it. The pinned hashes are then checked too.
  /// </summary>
  static internal void VerifyDownloadedBundle(string directory){
   foreach(string name in new[]{"rolanet.exe","WinDivert.dll","WinDivert64.sys","rolanet.zip"}){string file=Path.Combine(directory,name);if(!File.Exists(file))throw new InvalidOperationException("ENGINE_FILES_MISSING");if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}
   string checksumPath=Path.Combine(directory,"rolanet.zip.sha512");if(!File.Exists(checksumPath)||(File.GetAttributes(checksumPath)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");string expected=File.ReadAllText(checksumPath,Encoding.UTF8).Trim();if(!Regex.IsMatch(expected,"^[a-f0-9]{128}$",RegexOptions.IgnoreCase)||!new DirectoryInfo(directory).Name.StartsWith(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");using(SHA512 sha=SHA512.Create())using(FileStream file=File.OpenRead(Path.Combine(directory,"rolanet.zip"))){string got=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();if(!got.Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}
   VerifyBundle(directory);
  }
  /// <summary>
  /// Each pinned file must exist and not be a reparse point. Its lowercase SHA-256 hex is compared
  /// case-sensitively; the skip flag leaves only the existence and reparse checks.
  /// </summary>
  static internal void VerifyBundle(string directory){
   foreach(var pair in BrokerBuild.Hashes){string file=Path.Combine(directory,pair.Key);if(!File.Exists(file))throw new InvalidOperationException("ENGINE_FILES_MISSING");if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");if(BrokerBuild.SkipBundleHashVerification)continue;using(var sha=SHA256.Create())using(var stream=File.OpenRead(file)){string got=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();if(got!=pair.Value)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}}
  }
  static internal string StateRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ObrozoProxy");}}
  static internal void EnsureIdentity(string resources){EnsureIdentity(resources,StateRoot);}
  /// <summary>
  /// The signing key is regenerated when the state directory's ACL had to be repaired or the key
  /// file is missing. Every call then rewrites the public half into resources.
  /// </summary>
  static internal void EnsureIdentity(string resources,string stateRoot){
   bool replace=SecureDirectory(stateRoot);
   string path=Path.Combine(stateRoot,"identity.xml");
   string publicPath=Path.Combine(resources,"DormeVel.public.xml");
   if(replace||!File.Exists(path)){
    // Writes to a random CreateNew temp file before moving it into place; if a key file appeared
    // meanwhile, the existing one is kept and the temp file is deleted.
    using(var provider=new RSACryptoServiceProvider(2048)){provider.PersistKeyInCsp=false;string temporary=Path.Combine(stateRoot,Guid.NewGuid().ToString("N")+".tmp");try{using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(file,Encoding.UTF8))writer.Write(provider.ToXmlString(true));if(replace)File.Delete(path);if(File.Exists(path))File.Delete(temporary);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
   }
   // Refuses to read through a reparse point.
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
   using(var provider=new RSACryptoServiceProvider()){provider.PersistKeyInCsp=false;provider.FromXmlString(File.ReadAllText(path,Encoding.UTF8));File.WriteAllText(publicPath,provider.ToXmlString(false),Encoding.UTF8);}
  }
  /// <summary>
  /// Development builds return null. The nonce must be 64 lowercase hex characters, and the UTF-8
  /// bytes of that text, not the decoded bytes, are signed with SHA-256, using the key whose public
  /// half EnsureIdentity publishes.
  /// </summary>
  private string SignNonce(string nonce){
   if(BrokerBuild.Development)return null;
   if(!Regex.IsMatch(nonce,@"^[a-f0-9]{64}$"))throw new InvalidOperationException("INVALID_REQUEST");
   string path=Path.Combine(StateRoot,"identity.xml");
   if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
   using(var provider=new RSACryptoServiceProvider()){provider.PersistKeyInCsp=false;provider.FromXmlString(File.ReadAllText(path,Encoding.UTF8));return Convert.ToBase64String(provider.SignData(Encoding.UTF8.GetBytes(nonce),"SHA256"));}
  }
  /// <summary>
  /// Rejects reparse points on the path or its ancestors, and an existing directory with an owner
  /// outside the accepted three. An ACL that merely grants others write access is replaced and
  /// reported as repaired. The new ACL is owned by Administrators, blocks inheritance and grants
  /// full control only to SYSTEM and Administrators, then it is checked again.
  /// </summary>
  static internal bool SecureDirectory(string path){
   Program.RequireAdministrator();
   ValidateAncestors(path);
   bool repaired=false;
   if(Directory.Exists(path)){DirectorySecurity current=Directory.GetAccessControl(path);ValidateDirectoryOwner(current);try{ValidateProtectedDirectoryAcl(current);}catch(UnauthorizedAccessException){repaired=true;}}
   DirectorySecurity security=new DirectorySecurity();security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));security.SetAccessRuleProtection(true,false);
   foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   Directory.CreateDirectory(path,security);Directory.SetAccessControl(path,security);ValidateProtectedDirectory(path);
   return repaired;
  }
  /// <summary>
  /// Walks from the path itself up to the root, skipping levels that do not exist yet.
  /// </summary>
  static internal void ValidateAncestors(string path){for(DirectoryInfo current=new DirectoryInfo(path);current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("STATE_DIRECTORY_INVALID");}
  static internal void ValidateProtectedDirectory(string path){ValidateProtectedDirectoryAcl(Directory.GetAccessControl(path));}
  private static void ValidateDirectoryOwner(DirectorySecurity acl){
   // These three SIDs are the accepted owners.
   SecurityIdentifier administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),trustedInstaller=new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
   IdentityReference owner=acl.GetOwner(typeof(SecurityIdentifier));if(!owner.Equals(administrators)&&!owner.Equals(system)&&!owner.Equals(trustedInstaller))throw new UnauthorizedAccessException("UNTRUSTED_DIRECTORY_OWNER");
  }
  /// <summary>
  /// Fails on any Allow rule, inherited or explicit, that grants any of the mutation rights to a
  /// SID other than the accepted three or S-1-3-0. Deny rules and read-only grants are ignored.
  /// </summary>
  internal static void ValidateProtectedDirectoryAcl(DirectorySecurity acl){
   ValidateDirectoryOwner(acl);
   SecurityIdentifier administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),trustedInstaller=new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
   FileSystemRights mutation=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
   foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))
    if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&mutation)!=0&&!rule.IdentityReference.Equals(administrators)&&!rule.IdentityReference.Equals(system)&&!rule.IdentityReference.Equals(trustedInstaller)&&rule.IdentityReference.Value!="S-1-3-0")throw new UnauthorizedAccessException("UNTRUSTED_DIRECTORY_ACCESS");
  }
  /// <summary>
  /// Takes its snapshot under leaseLock. Only the first revoke after authentication passes the
  /// engine on for shutdown, and engine and port are left for StopEngine to clear. Disposing the
  /// pipe makes Run's blocking pipe calls fail, so the connection ends.
  /// </summary>
  private void RevokeLease(){EngineProcess current;int currentPort;NamedPipeServerStream currentPipe;lock(leaseLock){currentPipe=pipe;current=revoked?null:engine;currentPort=port;revoked=true;}try{if(currentPipe!=null)currentPipe.Dispose();}catch(IOException){}if(current!=null)try{ShutdownEngine(current,currentPort);}catch(Exception){}}
  /// <summary>
  /// Locking the EngineProcess instance serialises the timer and StopEngine. A POST to /shutdown on
  /// a 3-second timeout is tried first, with up to 5 seconds of waiting after a 200 reply, and Kill
  /// follows in every case.
  /// </summary>
  static internal void ShutdownEngine(EngineProcess current,int managePort){lock(current){try{if(current.Process!=null&&!current.Process.HasExited&&managePort!=0){var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+managePort+"/shutdown");request.Proxy=null;request.AllowAutoRedirect=false;request.Method="POST";request.ContentLength=0;request.Timeout=3000;request.ReadWriteTimeout=3000;using(var response=(HttpWebResponse)request.GetResponse())if(response.StatusCode==HttpStatusCode.OK)current.Process.WaitForExit(5000);}}catch{}current.Kill();}}
  /// <summary>
  /// Dispose runs only once exit is confirmed. If exit still cannot be confirmed, the method throws
  /// and leaves engine and port set so a later call can retry. After a stop it waits for file locks
  /// to clear and ignores failures there.
  /// </summary>
  internal void StopEngine(){lock(engineLock){var current=engine;if(current!=null){Exception staleCleanup=null;try{ShutdownEngine(current,port);}catch(Exception error){staleCleanup=error;}bool exited=current.Process==null;try{exited=exited||current.Process.HasExited;}catch{}if(exited){try{current.Dispose();}catch(Exception error){staleCleanup=staleCleanup??error;}exited=current.Process==null;try{exited=exited||current.Process.HasExited;}catch{}}if(!exited)throw staleCleanup??new InvalidOperationException("ENGINE_STOP_FAILED");engine=null;port=0;try{WaitForEngineFilesReleased(current.ExecutablePath);}catch(Exception){}return;}port=0;engine=null;}}
  /// <summary>
  /// Tries exclusive read-write opens of the executable and two driver files. Sharing errors retry
  /// every 50 ms within a 5-second budget shared by all three, access denied fails at once, and
  /// missing files are skipped.
  /// </summary>
  static internal void WaitForEngineFilesReleased(string executable){
   string directory=Path.GetDirectoryName(executable);
   Stopwatch timer=Stopwatch.StartNew();
   foreach(string file in new[]{executable,Path.Combine(directory,"WinDivert.dll"),Path.Combine(directory,"WinDivert64.sys")}){
    while(File.Exists(file)){
     try{using(File.Open(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
     catch(IOException){if(timer.ElapsedMilliseconds>=5000)throw new InvalidOperationException("ENGINE_STOP_FAILED");Thread.Sleep(50);continue;}catch(UnauthorizedAccessException){throw new InvalidOperationException("ENGINE_STOP_FAILED");}
     break;
    }
   }
  }
  /// <summary>
  /// Throws INVALID_REQUEST for a missing or non-string value, so callers get a non-null string.
  /// </summary>
  static internal string Text(Dictionary<string,object> data,string key){object value;if(!data.TryGetValue(key,out value)||!(value is string))throw new InvalidOperationException("INVALID_REQUEST");return (string)value;}
  /// <summary>
  /// Reads byte by byte so nothing past the newline is consumed. A line of exactly maximum bytes
  /// passes, and one more byte throws; a final unterminated line is returned, and end of stream
  /// with no data gives null.
  /// </summary>
  internal static string ReadLine(Stream stream,int maximum){using(var buffer=new MemoryStream()){int current;while((current=stream.ReadByte())!=-1){if(current=='\n')return Encoding.UTF8.GetString(buffer.ToArray());if(buffer.Length>=maximum)throw new IOException("MESSAGE_TOO_LARGE");buffer.WriteByte((byte)current);}return buffer.Length==0?null:Encoding.UTF8.GetString(buffer.ToArray());}}
  /// <summary>
  /// ReadPayload reads 4 KiB chunks to the end and throws once the total would pass maximum.
  /// Dispose sets stopping, revokes the lease and stops the engine.
  /// </summary>
  private static string ReadPayload(Stream stream,int maximum){using(var buffer=new MemoryStream()){byte[] chunk=new byte[4096];int count;while((count=stream.Read(chunk,0,chunk.Length))>0){if(buffer.Length+count>maximum)throw new IOException("MESSAGE_TOO_LARGE");buffer.Write(chunk,0,count);}return Encoding.UTF8.GetString(buffer.ToArray());}}  public void Dispose(){stopping=true;try{RevokeLease();}catch(Exception){}try{StopEngine();}catch(Exception){}}
 }
}
