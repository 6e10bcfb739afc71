/*
 * Updates the program in place from packages checked against an imported signing policy. The
 * policy file holds an HTTPS manifest address and an RSA public key. Remote fetches a signed
 * envelope, and Verify checks it with that key before reading the version, hash and package
 * address. Prepare, or InspectLocal followed by PrepareLocal, passes package bytes to PrepareCore,
 * which validates them in a fresh staging folder, copies the running executable there as apply.exe
 * and starts it. That copy runs ApplyArg, which waits for the original process to exit, checks the
 * package again, and swaps the files with a backup and rollback. It then writes result.json, which
 * Status reads, and relaunches the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Releases {
 /// <summary>
 /// FileLimit caps both downloaded and local packages at 64 MiB, which also keeps the int cast in
 /// LocalBytes in range.
 /// </summary>
 public const string AppName="蒸汽动力.exe";const int FileLimit=64*1024*1024;
 static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
 static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
 public static string Display { get { return Current.ToString(Current.Revision>0?4:Current.Build>0?3:2); } }
 /// <summary>
 /// A package must contain exactly these files, and they are the ones backed up and replaced. The
 /// executable comes last, so ApplyArg swaps it only after every library has been replaced.
 /// </summary>
 public static readonly string[] Files={"Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","蒸汽动力.exe"};
 static readonly string PolicyPath=Path.Combine(Program.Home,"updates.json"), StageRoot=Path.Combine(Program.Home,".updates");
 /// <summary>
 /// envelope is null for offline packages. PrepareCore uses that null to decide whether to pass the
 /// hash on the helper's command line.
 /// </summary>
 internal sealed class Release { public string envelope, sha, notes; public Uri url; public Version version; }
 public sealed class Local { internal byte[] bytes; internal Release release; public string Version{get{return release.version.ToString();}} public string Hash{get{return release.sha;}}}

 // ---------- Small strict helpers ----------
 static Uri Https(string url) { Uri r; if (!Uri.TryCreate(url, UriKind.Absolute, out r) || r.Scheme != Uri.UriSchemeHttps || r.UserInfo.Length > 0 || r.Fragment.Length > 0) throw new IOException("更新地址必须是有效的 HTTPS URL。"); return r; }
 /// <summary>
 /// A path that does not exist passes, so callers check a directory before creating it rather than
 /// after.
 /// </summary>
 static void NoLink(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录或文件不能是联接点或符号链接。"); }
 static Dictionary<string,object> ReadSmall(string p,int bytes){ NoLink(p); if(new FileInfo(p).Length>bytes) throw new IOException("更新配置过大。"); return Program.Read(p); }
 static RSACryptoServiceProvider OpenKey(Dictionary<string,object> d) {
  var rsa=new RSACryptoServiceProvider(new CspParameters(24)); try {
   rsa.PersistKeyInCsp=false; string r=Program.GetString(d,"publicKey");
   // Only the bare modulus and exponent form is accepted, so no private key fields can appear. The
   // length ceiling bounds the input before parsing.
   if(r.Length>2200 || !Regex.IsMatch(r,@"\A<RSAKeyValue><Modulus>[A-Za-z0-9+/=]+</Modulus><Exponent>[A-Za-z0-9+/=]+</Exponent></RSAKeyValue>\z")) throw new IOException("更新源必须提供 RSA 公开密钥。");
   // On any failure the provider is disposed before the exception is rethrown. On success the
   // caller owns it and disposes it with using.
   rsa.FromXmlString(r); if(!rsa.PublicOnly || rsa.KeySize<2048 || rsa.KeySize>4096) throw new IOException("更新密钥须为 2048–4096 位 RSA 公钥。"); return rsa;
  } catch { rsa.Dispose(); throw; } }
 static string ReadEnvelope(string p){ NoLink(p); if(new FileInfo(p).Length>65536) throw new IOException("签名清单过大。"); return File.ReadAllText(p,Program.Utf8); }

 // ---------- Explicit undoable trust ----------
 static Dictionary<string,object> Policy(){ return ReadSmall(PolicyPath,8192); }
 /// <summary>
 /// Hex produces lowercase output with no separators, which matches Verify's lowercased sha, so the
 /// ordinal != in Package compares like with like.
 /// </summary>
 static string Hex(byte[] b){ return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
 public static bool Configured { get { return File.Exists(PolicyPath); } }
 public static bool Import(Form owner,string file){
  if(!File.Exists(file)) return false; var d=ReadSmall(file,8192); Uri url=Https(Program.GetString(d,"manifestUrl"));
  using(var key=OpenKey(d)) using(var sha=SHA256.Create()){
   // The fingerprint is taken over the re-exported public XML, which is exactly the text that will
   // be stored, not over the imported file's own formatting.
   string fp=Hex(sha.ComputeHash(Program.Utf8.GetBytes(key.ToXmlString(false))));
   // The second button (No) is the default, so pressing Enter declines. Any answer other than Yes
   // returns without writing anything.
   if(MessageBox.Show(owner,"只导入你信任的发布者提供的更新源。安装更新时，它将有权提供运行于此电脑的软件。\n\n更新源："+url.GetLeftPart(UriPartial.Authority)+"\n公钥指纹（SHA-256）：\n"+fp,"确认信任更新源",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return false;
   // Only the normalized URL and the re-exported public key are kept. Any other fields in the
   // imported file are dropped.
   NoLink(PolicyPath); Program.Write(PolicyPath,Program.DictionaryOf("manifestUrl",url.AbsoluteUri,"publicKey",key.ToXmlString(false))); return true;
  }}
 public static void Clear(){ NoLink(PolicyPath); File.Delete(PolicyPath); File.Delete(PolicyPath+".bak"); }
 /// <summary>
 /// The message is empty when result.json is missing, too large or unreadable, because every
 /// exception here is swallowed.
 /// </summary>
 public static Dictionary<string,object> Status(){ string msg=""; try{ msg=Program.GetString(ReadSmall(Path.Combine(StageRoot,"result.json"),8192),"message"); }catch{}
  return Program.DictionaryOf("current",Display,"configured",Configured,"message",msg); }

 // ---------- Signature is checked before inspecting the package ----------
 static Release Verify(string envelope,Dictionary<string,object> policy){
  if(envelope.Length>65536) throw new IOException("版本清单过大。");
  var clear=Program.Json().Deserialize<Dictionary<string,object>>(envelope);
  byte[] payload=Convert.FromBase64String(Program.GetString(clear,"payload")), sig=Convert.FromBase64String(Program.GetString(clear,"signature"));
  // The signature covers the raw payload bytes and is checked before the payload is parsed as
  // JSON. The using statement covers only this if statement.
  using(var key=OpenKey(policy)) if(payload.Length>30000 || !key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig)) throw new IOException("版本清单签名校验失败，没有下载或安装任何更新。");
  var d=Program.Json().Deserialize<Dictionary<string,object>>(Program.Utf8.GetString(payload)); Version v; string sha=Program.GetString(d,"sha256"), notes=Program.GetString(d,"notes");
  Uri url=Https(Program.GetString(d,"packageUrl")), policyUrl=Https(Program.GetString(policy,"manifestUrl"));
  if(Program.GetString(d,"product")!="steam-power.windows-x64" || !Version.TryParse(Program.GetString(d,"version"),out v) || v.Build<0 || v.Revision<0 || !Regex.IsMatch(sha,@"\A[0-9a-fA-F]{64}\z") || notes.Length>3000) throw new IOException("版本清单不适用于此产品或平台。");
  // Authority includes the port, so the package must come from the same host and port as the
  // manifest.
  if(!string.Equals(url.Authority,policyUrl.Authority,StringComparison.OrdinalIgnoreCase)) throw new IOException("更新包必须与签名清单位于同一个 HTTPS 站点。");
  return new Release{envelope=envelope,sha=sha.ToLowerInvariant(),url=url,version=v,notes=notes};
 }
 static Release Remote(){ var policy=Policy(); Uri url=Https(Program.GetString(policy,"manifestUrl")); return Verify(Program.Utf8.GetString(Receive(url,65536,9000)),policy); }
 internal static byte[] Receive(Uri url,int max,int timeout){
  // This sets the protocol for every request made later in this process.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  // With redirects disabled, a 3xx reply comes back as a response and is rejected by the status
  // check below.
  var req=(HttpWebRequest)WebRequest.Create(url); req.AllowAutoRedirect=false; req.UserAgent="SteamPower/"+Display; req.Timeout=req.ReadWriteTimeout=timeout; req.KeepAlive=false;
  using(var resp=(HttpWebResponse)req.GetResponse()) using(var input=resp.GetResponseStream()) using(var mem=new MemoryStream()){
   // ContentLength is -1 when the server sends no length, which passes this check. The read loop
   // then enforces the limit.
   if(resp.StatusCode!=HttpStatusCode.OK || resp.ContentLength>max) throw new IOException("服务器没有返回有效的更新文件。");
   // Total time is capped at four times the per-request timeout: 36 s for the manifest and 72 s
   // for a package. The cap is checked only between reads.
   var watch=Stopwatch.StartNew();var buffer=new byte[65536];int n;while((n=input.Read(buffer,0,buffer.Length))>0){if(mem.Length+n>max || watch.ElapsedMilliseconds>timeout*4L) throw new IOException("更新文件过大或下载超时。");mem.Write(buffer,0,n);}
   return mem.ToArray();
  }
 }

 // ---------- Check/import local offline packages ----------
 public static Dictionary<string,object> Check() {
  if(!Configured) return Status(); var r=Remote(); var result=Status();
  result["version"]=r.version.ToString(); result["notes"]=r.notes; result["available"]=r.version>Current; return result; }
 /// <summary>
 /// Partial reads are looped until the array is full. A final ReadByte that is not -1 means the
 /// file grew while being read.
 /// </summary>
 static byte[] LocalBytes(string path){ NoLink(path); using(var input=File.OpenRead(path)){ if(input.Length<=0 || input.Length>FileLimit) throw new IOException("更新包过大或为空。"); var data=new byte[(int)input.Length]; int used=0,n; while(used<data.Length&&(n=input.Read(data,used,data.Length-used))>0) used+=n; if(used!=data.Length || input.ReadByte()!=-1) throw new IOException("无法完整读取 ZIP。"); return data; } }
 /// <summary>
 /// Files may sit at the archive root or under one folder, and the root wins if the executable is
 /// there. The executable is extracted to a unique temporary folder so its metadata can be read
 /// without loading it, and that folder is removed in finally.
 /// </summary>
 static Version PackageVersion(byte[] bytes){ using(var mem=new MemoryStream(bytes)) using(var zip=new ZipArchive(mem,ZipArchiveMode.Read)){ if(zip.Entries.Count>100) throw new IOException("更新包结构不正确。"); string prefix=zip.Entries.Any(e=>e.FullName==AppName)?"":"蒸汽动力/"; var entry=zip.GetEntry(prefix+AppName); if(entry==null || entry.Length<512 || entry.Length>8*1024*1024) throw new IOException("找不到有效的蒸汽动力 EXE。"); string tmp=Path.Combine(Path.GetTempPath(),"steam-power-update-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp); string exe=Path.Combine(tmp,AppName); try{ Extract(entry,exe); var n=AssemblyName.GetAssemblyName(exe); var v=FileVersionInfo.GetVersionInfo(exe); if(n.Name!="蒸汽动力" || n.ProcessorArchitecture!=ProcessorArchitecture.Amd64 || v.CompanyName!="brinevia" || v.ProductName!="蒸汽动力 · Steam Power") throw new IOException("更新包不适用于蒸汽动力 Windows x64。"); return n.Version; } finally{ File.Delete(exe); Directory.Delete(tmp);} } }
 /// <summary>
 /// The hash is computed over the same bytes that PrepareLocal stages, so the helper can tell if
 /// package.zip changed afterwards.
 /// </summary>
 public static Local InspectLocal(string file){ byte[] b=LocalBytes(file); Version v=PackageVersion(b); if(v<=Current) throw new IOException("请选择比当前版本更新的包，不能覆盖同版本或降级。"); using(var sha=SHA256.Create()) return new Local{bytes=b,release=new Release{version=v,sha=Hex(sha.ComputeHash(b))}}; }
 public static void PrepareLocal(Local local){ PrepareCore(local.release,local.bytes); }
 /// <summary>
 /// CreateNew fails if the target already exists. The byte count must match the entry's declared
 /// length in both directions.
 /// </summary>
 static void Extract(ZipArchiveEntry entry,string path){ using(var stream=entry.Open()) using(var output=new FileStream(path,FileMode.CreateNew)){ var b=new byte[65536];int n;long total=0;while((n=stream.Read(b,0,b.Length))>0){total+=n;if(total>entry.Length) throw new IOException("更新文件大小异常。");output.Write(b,0,n);} if(total!=entry.Length) throw new IOException("更新下载不完整。"); } }
 static void Package(byte[] bytes,Release x,string dir){
  // For offline packages x.sha was computed from these same bytes, so this check only confirms
  // they are consistent.
  using(var sha=SHA256.Create()) if(Hex(sha.ComputeHash(bytes))!=x.sha) throw new IOException("更新包 SHA-256 校验失败；原版本未修改。");
  // Each required file must appear exactly once under the prefix and be between 4 bytes and 32
  // MiB. Entries not listed in Files are ignored.
  using(var mem=new MemoryStream(bytes)) using(var zip=new ZipArchive(mem,ZipArchiveMode.Read)){ if(zip.Entries.Count>100) throw new IOException("更新包结构不正确。"); string prefix=zip.Entries.Any(e=>e.FullName==AppName)?"":"蒸汽动力/"; foreach(string f in Files){var match=zip.Entries.Where(e=>e.FullName==prefix+f).ToArray();if(match.Length!=1||match[0].Length<4||match[0].Length>32*1024*1024)throw new IOException("更新包缺少文件或包含重复文件："+f);Extract(match[0],Path.Combine(dir,f));} }
  if(AssemblyName.GetAssemblyName(Path.Combine(dir,AppName)).Version!=x.version) throw new IOException("可执行文件版本与签名清单不一致。");
 }
 static string PrepareCore(Release release,byte[] bytes){
  // ApplyArg relaunches root/AppName, so the running file must carry that name.
  if(!Path.GetFileName(Self).Equals(AppName,StringComparison.OrdinalIgnoreCase)) throw new IOException("请使用原文件名「蒸汽动力.exe」运行后再更新。");
  NoLink(Program.Home.TrimEnd(Path.DirectorySeparatorChar)); NoLink(StageRoot); Directory.CreateDirectory(StageRoot);
  string id=Guid.NewGuid().ToString("N"), s=Path.Combine(StageRoot,id), c=Path.Combine(s,"validated"); Directory.CreateDirectory(s); Directory.CreateDirectory(c);
  // The validated folder is only a pre-check. The helper extracts package.zip again into its own
  // commit folder.
  Package(bytes,release,c); File.WriteAllBytes(Path.Combine(s,"package.zip"),bytes); if(release.envelope!=null) File.WriteAllText(Path.Combine(s,"signed.json"),release.envelope,Program.Utf8);
  string helper=Path.Combine(s,"apply.exe"); File.Copy(Self,helper);
  // The arguments are the process id, the start time in UTC ticks and, for offline packages, the
  // hash, which gives 3 or 4 arguments. The start time lets the helper tell this process apart
  // from one that later reuses the id.
  using(var me=Process.GetCurrentProcess()) using(Process.Start(new ProcessStartInfo{FileName=helper,Arguments="--apply-release "+me.Id+" "+me.StartTime.ToUniversalTime().Ticks+(release.envelope==null?" "+release.sha:""),WorkingDirectory=s,UseShellExecute=false})){} return s;
 }
 public static void Prepare(string expected) {
  // The manifest is fetched again, and its version must still equal the one shown to the user.
  var r=Remote(); if(r.version<=Current || r.version.ToString()!=expected) throw new IOException("可用版本已变化，请重新检查更新。");
  PrepareCore(r,Receive(r.url,FileLimit,18000));
 }
 public static bool ApplyArg(string[] args) {
  // A false return means the arguments are not an apply request. Every other path returns true.
  if((args.Length!=3 && args.Length!=4) || args[0]!="--apply-release") return false;
  // The expected layout is root/.updates/<id>/apply.exe.
  string workDir=Path.GetDirectoryName(Self), staged=Path.GetDirectoryName(workDir), root=Path.GetDirectoryName(staged);
  int pid=0; long started=0;
  bool safe=Path.GetFileName(Self)=="apply.exe" && Program.Key(Path.GetFileName(workDir)) && Path.GetFileName(staged)==".updates" && int.TryParse(args[1],out pid) && long.TryParse(args[2],out started);
  // If the layout or arguments do not fit, the helper exits without writing a result or showing a
  // message.
  if(!safe) return true;
  string exe=Path.Combine(root,AppName), commit=Path.Combine(workDir,"commit"), backup=Path.Combine(workDir,"backup");
  bool launchable=false;string message;
  try{
   NoLink(root);NoLink(staged);NoLink(workDir);NoLink(commit);NoLink(backup);NoLink(Path.Combine(root,"Data"));
   // An ArgumentException means no process has that id, so it is treated as already exited. A
   // process with a different start time is not waited for.
   try{ using(var p=Process.GetProcessById(pid)) if(p.StartTime.ToUniversalTime().Ticks==started && !p.WaitForExit(30000)) throw new IOException("原窗口没有按时关闭，未替换程序。"); }catch(ArgumentException){ }
   // workspace.lock must already exist. Both locks are opened without sharing, so if another
   // holder has them nothing is replaced and launchable stays false.
   using(var workspace=new FileStream(Path.Combine(root,"Data","workspace.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))
   using(var session=new FileStream(Path.Combine(root,"Data","steam-session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
    // From this point a later failure still relaunches the program, which is still the old
    // version.
    launchable=true; NoLink(exe); Version oldV=AssemblyName.GetAssemblyName(exe).Version;
    byte[] bytes=LocalBytes(Path.Combine(workDir,"package.zip")); Release x;
    // The offline hash argument is compared ordinally against lowercase hex, and the version is
    // read again from the package itself.
    if(args.Length==4){ using(var sha=SHA256.Create()) if(!string.Equals(Hex(sha.ComputeHash(bytes)),args[3],StringComparison.Ordinal)) throw new IOException("本地更新包自确认后已变化。未替换任何文件。"); x=new Release{version=PackageVersion(bytes),sha=args[3]}; }
    else x=Verify(ReadEnvelope(Path.Combine(workDir,"signed.json")),ReadSmall(Path.Combine(root,"updates.json"),8192));
    // The version is compared with the installed executable, not with this helper copy.
    if(x.version<=oldV) throw new IOException("不会覆盖相同或更新的版本。");
    Directory.CreateDirectory(commit); Package(bytes,x,commit); Directory.CreateDirectory(backup);
    foreach(string f in Files){string current=Path.Combine(root,f);NoLink(current);File.Copy(current,Path.Combine(backup,f),false);}
    List<string> done=new List<string>();
    // done records each file that was swapped, so rollback restores only those files and in
    // reverse order.
    try{ foreach(string f in Files){File.Replace(Path.Combine(commit,f),Path.Combine(root,f),null,true);done.Add(f);} }
    catch{ bool restored=true;foreach(string f in done.AsEnumerable().Reverse())try{File.Replace(Path.Combine(backup,f),Path.Combine(root,f),null,true);}catch{restored=false;} if(!restored){launchable=false;throw new IOException("自动恢复未完成，旧程序保存在："+backup);}throw; }
    message="已更新至 "+x.version.ToString(x.version.Revision>0?4:x.version.Build>0?3:2)+"，便携数据和 SteamCMD 未改动。";
   }
  }catch(Exception ex){ message="未完成软件更新："+ex.Message; }
  // The result is written in the staging root, where Status looks for it. A write failure is
  // ignored so the relaunch still happens.
  try{Program.Write(Path.Combine(staged,"result.json"),Program.DictionaryOf("message",message));}catch{}
  // If launching fails, a fallback message asks the user to open the program by hand.
  try{ if(launchable) using(Process.Start(new ProcessStartInfo{FileName=exe,WorkingDirectory=root,UseShellExecute=false})){} else MessageBox.Show(message,"蒸汽动力 · 软件更新",MessageBoxButtons.OK,MessageBoxIcon.Warning); }catch{MessageBox.Show(message+"\n请手动打开蒸汽动力.exe。","软件更新");}
  return true;
 }
}
