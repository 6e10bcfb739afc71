/*
 * Runs one SteamCMD login session on a background task and can publish a single queued workshop
 * job through it. The constructor starts Run, which launches the terminal with +login and polls
 * every 100 ms. Each poll reads the terminal screen and the console, connection and bootstrap
 * logs, and moves the phase string through update, password, code, mobile and connected states.
 * Queue attaches a job folder; once login is confirmed and the Steam> prompt shows, the loop sends
 * workshop_build_item, writes progress.json as the stage changes, and finally writes result.json.
 * Every mutable field is guarded by gate, and ended completes only when Run exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SteamLogin {
/// <summary>
/// How long after the build command is issued the stage may stay "sending" before the session is
/// stopped.
/// </summary>
static readonly TimeSpan acceptLimit=TimeSpan.FromSeconds(30);
/// <summary>
/// The \z anchor means this matches only while a "password:" line is the last thing on screen, so a
/// prompt that has scrolled away no longer counts.
/// </summary>
static readonly Regex Password=new Regex(@"(?:^|\n)[^\n]{0,100}\bpassword\s*:\s*\z",
RegexOptions.IgnoreCase);
static readonly Regex Code=new Regex(@"(?:^|\n)[^\n]{0,140}\b(?:code|auth code)\s*:\s*\z",
RegexOptions.IgnoreCase);
/// <summary>
/// Commands are only sent while the screen ends with this prompt.
/// </summary>
static readonly Regex Prompt=new Regex(@"(?:^|\n)\s*Steam>\s*\z",
RegexOptions.IgnoreCase);
/// <summary>
/// A confirm-type word and a device word must appear on the same line within 120 characters of each
/// other, in either order.
/// </summary>
static readonly Regex Mobile=new Regex(
@"(?:confirm|approve|confirmation)[^\r\n]{0,120}(?:mobile|Steam Guard|Steam app|authenticator)|(?:mobile|Steam Guard|Steam app|authenticator)[^\r\n]{0,120}(?:confirm|approve|notification)",
RegexOptions.IgnoreCase);
/// <summary>
/// Either "Waiting for user info" followed by OK, on the same line or on the next line after an
/// optional bracketed timestamp, or an explicit "Logged in" line.
/// </summary>
static readonly Regex Ready=new Regex(
@"Waiting for user info[^\r\n]{0,65}(?:\r?\n(?:\[[^\r\n]{4,25}\]\s*)?)?\bOK\b|\bLogged in (?:OK|successfully)\b",
RegexOptions.IgnoreCase);
static readonly Regex LoginError=new Regex(
@"\b(?:No Connection|Invalid Password|Account Logon Denied|Rate Limit Exceeded|Two.factor code mismatch|Invalid Login Auth Code|That Steam Guard code was invalid|Failed to (?:log on|login|connect)|logged off|disconnected from Steam)\b|\bFAILED\s*\([^\r\n]{1,120}\)",
RegexOptions.IgnoreCase);
static readonly Regex Success=new Regex(
@"\bSuccess\s*!?[^\r\n]{0,90}\b(?:uploaded|updated|published)[^\r\n]{0,40}\b(?:workshop\s+)?item\b|\b(?:workshop\s+)?item\b[^\r\n]{0,90}\b(?:uploaded|updated|published)\s+successfully\b",
RegexOptions.IgnoreCase);
static readonly Regex Failure=new Regex(
@"ERROR!\s+(?:Failed|Workshop|Not logged on)|Failed to (?:load (?:build config|workshop)|build workshop|update workshop|publish workshop|submit (?:workshop|item)|upload (?:workshop|item))",
RegexOptions.IgnoreCase);
/// <summary>
/// A second success signal: "Committing update..." followed by only whitespace or timestamps and
/// then "Success.".
/// </summary>
static readonly Regex Committed=new Regex(
@"\bCommitting\s+update\.{3}(?:\s|\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\])*Success\.(?=\s|$)",
RegexOptions.IgnoreCase);
static readonly Regex PublishProgress=new Regex(
@"\b(?:Creating (?:a )?(?:new )?(?:workshop )?item|Preparing (?:update|content)|Uploading (?:content|preview image|workshop item)|Committing update)\b",
RegexOptions.IgnoreCase);
/// <summary>
/// Used on both the workshop log text and the screen output, because the outcome may appear in
/// either one.
/// </summary>
static bool Published(string text){
return Success.IsMatch(text)||Committed.IsMatch(text);
}
/// <summary>
/// Run, State, Queue, Send, CancelJob and StopAsync all lock this, so each poll sees a consistent
/// set of fields.
/// </summary>
readonly object gate=new object();
readonly TaskCompletionSource<bool> ended=
new TaskCompletionSource<bool>();
readonly string account;
readonly bool remember;
readonly bool visible;
SteamTerminal terminal;
/// <summary>
/// ready latches once Ready text is seen; confirmed also needs the prompt. lost blocks new jobs.
/// autoTried limits the saved password to one attempt. dispatched marks that the build command went
/// out for the current job.
/// </summary>
bool stopped,confirmed,ready,lost,autoTried,dispatched;
bool returnedPrompt,creating;
SteamLogTail workshop,depot;
SteamSubmit upload;
/// <summary>
/// An empty job means no submission is attached; screen is the last captured terminal text and is
/// the base for Delta.
/// </summary>
string phase="starting",job="",screen="",publishLog="",publishOutput="";
string update="checking",net="",stage="",interrupted="";
DateTime activity=DateTime.UtcNow;
/// <summary>
/// doneAt is MinValue until an outcome is seen; after that it holds the time at which Result runs.
/// </summary>
DateTime queuedAt,readyAt,issuedAt,lastProgress,doneAt;
DateTime submitted=DateTime.MinValue;
/// <summary>
/// Password bytes are held only until login is confirmed, then saved and zeroed by ClearPending.
/// </summary>
byte[] pendingSave;
/// <summary>
/// The session begins at construction; no separate start call exists.
/// </summary>
public SteamLogin(string engine,string name,bool save,bool show){
account=name;
remember=save;
visible=show;
Task.Factory.StartNew(new Action(delegate{Run(engine);}),
CancellationToken.None,TaskCreationOptions.LongRunning,
TaskScheduler.Default);
}
public bool Busy{get{return !ended.Task.IsCompleted;}}
public bool HasJob{get{lock(gate)return job.Length>0;}}
public string Account{get{return account;}}
/// <summary>
/// Reports the account only while Run is still going. elapsed counts seconds since a secret was
/// last submitted, clamped at 0, and is 0 before any submission.
/// </summary>
public Dictionary<string,object> State(){
lock(gate)return Program.DictionaryOf("phase",phase,
"active",!stopped&&!ended.Task.IsCompleted,
"connected",confirmed&&!stopped&&terminal!=null&&
terminal.Running,
"account",Busy?account:"",
"visible",visible,
"hasJob",job.Length>0,
"update",update,
"network",net,
"elapsed",submitted==DateTime.MinValue?0:
(int)Math.Max(0,(DateTime.UtcNow-submitted).TotalSeconds));
}
/// <summary>
/// Accepts one job at a time and resets the per-job fields. The stage starts as "auth" until login
/// is confirmed.
/// </summary>
public void Queue(string id){
lock(gate){
if(stopped||lost||ended.Task.IsCompleted||phase=="failed"||
phase=="update-failed"||job.Length>0)throw new IOException(
"当前 SteamCMD 会话不能接收任务。请查看登录状态后重试。");
job=id;
dispatched=false;
stage=interrupted="";
queuedAt=DateTime.UtcNow;
readyAt=doneAt=DateTime.MinValue;
Progress(confirmed?"ready":"auth");
}
}
/// <summary>
/// The interrupted text is read by Run's finally. If the command was never dispatched, its second
/// sentence is swapped for a not-sent note there.
/// </summary>
public Task CancelJob(string id){
lock(gate){
if(job!=id||job.Length==0)throw new IOException(
"这次提交已经结束，或不在当前会话中。");
interrupted="你已结束等待。若 SteamCMD 已接收命令，请到工坊核实，不要直接重发。";
return StopAsync();
}
}
string Dir{get{return Path.Combine(Program.Jobs,job);}}
/// <summary>
/// The secret must be 1 to 256 characters with no control characters. It is accepted only with a
/// hidden terminal and while a password or code prompt is active.
/// </summary>
public void Send(string secret,bool save){
if(string.IsNullOrEmpty(secret)||secret.Length>256||
Regex.IsMatch(secret,@"[\x00-\x1f\x7f]"))throw new ArgumentException(
"请输入当前提示需要的密码或验证码。");
lock(gate){
if(visible||stopped||terminal==null||
(phase!="password"&&phase!="otp"))throw new InvalidOperationException(
"SteamCMD 当前没有请求内置密码或验证码。");
bool pass=phase=="password";
// Input sends only if the current screen still shows the matching prompt, so a secret is never
// typed into some other prompt.
if(!Input(secret,pass))throw new IOException(
"SteamCMD 的输入提示已变化，请稍等状态刷新后再试。");
if(pass){
ClearPending();
if(save)pendingSave=Program.Utf8.GetBytes(secret);
}
}
}
/// <summary>
/// On success it records the echoed screen and the submit time, and moves the phase to "verifying".
/// </summary>
bool Input(string secret,bool pass){
string sent;
if(!terminal.TrySend(secret,
delegate(string s){return (pass?Password:Code).IsMatch(s);},
out sent))return false;
screen=sent;
activity=submitted=DateTime.UtcNow;
phase="verifying";
net="";
return true;
}
void ClearPending(){
if(pendingSave!=null){
Array.Clear(pendingSave,0,pendingSave.Length);
pendingSave=null;}}
/// <summary>
/// Calling this again only returns ended.Task. "quit" is typed only if no build was dispatched and
/// the prompt is showing. Otherwise the terminal is stopped at once. After a quit, a forced stop
/// follows 3 s later.
/// </summary>
public Task StopAsync(){
lock(gate){
if(stopped)return ended.Task;
stopped=true;
if(terminal!=null){
bool sent=false;
try{
string ignored;
if(!dispatched)
sent=terminal.TrySend("quit",
delegate(string x){return Prompt.IsMatch(x);},out ignored);}
catch(IOException){}
if(!sent)terminal.Stop();
else Task.Delay(3000).ContinueWith(delegate(Task _){
lock(gate){if(terminal!=null)terminal.Stop();}});
}
phase="idle";
confirmed=false;
return ended.Task;
}
}
/// <summary>
/// Keeps only the last 16000 characters; for example, 15990 plus 20 gives 16010, so the first 10
/// are dropped.
/// </summary>
static string Append(string text,string part){
text+=part;
return text.Length<=16000?text:text.Substring(text.Length-16000);
}
/// <summary>
/// Returns what is new on the screen. If the old screen scrolled, it finds the first line break
/// where the rest of before starts after. For example, before "a\nb" and after "b\nc" yields "\nc".
/// Output with nothing in common with a non-empty before yields "".
/// </summary>
static string Delta(string before,string after){
if(after==before)return "";
if(after.StartsWith(before,StringComparison.Ordinal))
return after.Substring(before.Length);
for(int line=before.IndexOf('\n');line>=0;line=before.IndexOf('\n',line+1)){
int count=before.Length-line-1;
if(count>0&&after.StartsWith(before.Substring(line+1),
StringComparison.Ordinal))return after.Substring(count);}
int same=0;
while(same<before.Length&&same<after.Length&&
before[same]==after[same])same++;
return same==0&&before.Length!=0?"":after.Substring(same);
}
/// <summary>
/// Returns only complete lines and carries the trailing partial line over. For example, pending
/// "ab" plus "c\nd" returns "abc\n" and leaves "d". A partial line of 10000 characters or more with
/// no newline is discarded.
/// </summary>
static string Lines(ref string pending,string part){
string text=pending+part;
int end=text.LastIndexOf('\n');
if(end<0){pending=text.Length<10000?text:"";return "";}
pending=text.Substring(end+1);
return text.Substring(0,end+1);
}
void Run(string engine){
FileStream session=null;SteamTerminal local=null;
try{
// FileShare.None makes a second session fail here, and that failure ends through the catch as
// "unavailable".
session=File.Open(Program.SessionLock,FileMode.OpenOrCreate,
FileAccess.ReadWrite,FileShare.None);
string logs=Path.Combine(Path.GetDirectoryName(engine),"logs");
string console=Path.Combine(logs,"console_log.txt");
SteamLogTail log=new SteamLogTail(console);
SteamLogTail connection=new SteamLogTail(
Path.Combine(logs,"connection_log.txt"));
SteamLogTail bootstrap=new SteamLogTail(
Path.Combine(logs,"bootstrap_log.txt"));
local=new SteamTerminal(engine,"+login "+Program.Quote(account),!visible);
// Covers a StopAsync call that arrived before the terminal existed.
lock(gate){terminal=local;if(stopped)local.Stop();}
string all="",sent="",pendingConnection="",pendingBootstrap="";
// quiet counts polls in a row with no capture; 45 of them is roughly 4.5 s at the 100 ms sleep.
bool loggedOn=false;int quiet=0;
while(local.Running){
lock(gate){
if(!stopped){
int code;
string now=local.Capture(out code);
string added=log.Read();
string connectionTail=Lines(ref pendingConnection,
connection.Read());
string bootstrapTail=Lines(ref pendingBootstrap,
bootstrap.Read());
string delta=now==null?"":Delta(screen,now);
if(now!=null){screen=now;quiet=0;}else quiet++;
// Hard update failures are tested first so that they take priority over manifest, skip or download
// lines in the same chunk.
if(!confirmed&&!lost){
if(Regex.IsMatch(bootstrapTail,
@"Download of package .*failed|Fatal Error|Steam needs to be online to update|Failed to load.*steamconsole",
RegexOptions.IgnoreCase))phase="update-failed";
else if(Regex.IsMatch(bootstrapTail,
@"DownloadManifest - exhausted|Failed to load manifest|Download failed: http error",
RegexOptions.IgnoreCase)){
update="check-failed";
if(phase=="starting"||phase=="downloading")phase="waiting";}
else if(Regex.IsMatch(bootstrapTail,
@"Download skipped:|Nothing to do",RegexOptions.IgnoreCase)){
update="current";if(phase=="starting"||phase=="downloading")
phase="waiting";}
else if(Regex.IsMatch(bootstrapTail,
@"Downloading update \(|Downloading package|Installing update",
RegexOptions.IgnoreCase)){update="downloading";
if(phase=="starting"||phase=="waiting")phase="downloading";}
// Later tests override earlier ones in the same poll, so "slow" wins over "connected".
if(Regex.IsMatch(connectionTail,
@"Connect\(|Connecting|connect attempt",RegexOptions.IgnoreCase))
net="connecting";
if(Regex.IsMatch(connectionTail,
@"Connected to|\[Connected,",RegexOptions.IgnoreCase))
net="connected";
if(Regex.IsMatch(connectionTail,
@"timed out|timeout|connect failed",RegexOptions.IgnoreCase))
net="slow";
if(delta.Length>0||added.Length>0)activity=DateTime.UtcNow;
// With a visible terminal the user types the secret there, so the first screen change after the
// prompt disappears is taken as the submit time.
if(visible&&submitted==DateTime.MinValue)
if(phase=="password"||phase=="otp")
if(now!=null&&delta.Length>0&&
!Password.IsMatch(now)&&!Code.IsMatch(now))submitted=
DateTime.UtcNow;
all=Append(all,added);
sent=Append(sent,delta);
if(Ready.IsMatch(all)||Ready.IsMatch(sent))ready=true;
if(now!=null&&Prompt.IsMatch(now)&&ready){
confirmed=true;
phase="connected";
try{
// A failure to remember the account or password only sets net to save-failed and never blocks
// login; the pending bytes are cleared in every case.
if(remember||pendingSave!=null)Services.Remember(account);
if(pendingSave!=null)
Services.SavePassword(account,pendingSave);
}catch{net="save-failed";}
finally{ClearPending();}
}
else if(LoginError.IsMatch(delta)||LoginError.IsMatch(added)){
ready=false;ClearPending();phase="failed";
if(job.Length>0&&!dispatched)Finish(false,false,
"SteamCMD 未登录成功，文件未发送。");
}
else if(now!=null&&now.Length>0&&(delta.Length>0||
phase=="starting"||phase=="waiting")){
if(Password.IsMatch(now)){
phase="password";
// The saved password is tried once, and only for a hidden terminal; an empty result means nothing
// was saved.
if(!visible&&!autoTried){
autoTried=true;
string saved=Services.LoadPassword(account);
if(saved.Length>0)Input(saved,true);}
}
else if(Code.IsMatch(now))phase="otp";
else if(Mobile.IsMatch(delta)||Mobile.IsMatch(added))phase="mobile";
else if(Prompt.IsMatch(now)&&phase!="failed")
phase="not-confirmed";
else if(visible&&(phase=="password"||phase=="otp")){
phase="verifying";
submitted=DateTime.UtcNow;}
}
else if(Mobile.IsMatch(added)&&phase!="failed")phase="mobile";
else if(phase=="starting"&&DateTime.UtcNow-activity>
TimeSpan.FromSeconds(10))phase="waiting";
if(quiet>=45&&!visible&&phase!="connected"&&
phase!="update-failed")phase="unavailable";
// Seven minutes with no new screen or log text ends the session.
if(DateTime.UtcNow-activity>TimeSpan.FromMinutes(7)){
phase="timeout";local.Stop();break;}
}
// A Logged Off or Disconnected line after an earlier Logged On marks the session as lost.
foreach(Match match in Regex.Matches(connectionTail,
@"(?m)^\[[^\r\n]{19}\] \[(?<state>Logged On|Logged Off|Disconnected),"))
if(match.Groups["state"].Value=="Logged On")loggedOn=true;
else if(loggedOn){confirmed=false;lost=true;phase="disconnected";}
// After login, a login error before dispatch, or the user typing logout, logoff or login at the
// prompt, also counts as disconnected.
if(confirmed&&(LoginError.IsMatch(delta)&&!dispatched||
Regex.IsMatch(delta,@"Steam>\s*(?:logout|logoff|login)\b",
RegexOptions.IgnoreCase))){
confirmed=false;lost=true;phase="disconnected";
}
if(job.Length>0){
DateTime clock=DateTime.UtcNow;
if(dispatched){
string uploadTail=workshop.Read();
string depotTail=depot==null?"":depot.Read();
publishLog=Append(publishLog,uploadTail);
publishOutput=Append(publishOutput,delta);
// True for any final outcome, failure patterns included.
bool outcome=Published(publishLog)||
Published(publishOutput)||
Failure.IsMatch(publishLog)||
Failure.IsMatch(publishOutput);
bool uploadProgress=PublishProgress.IsMatch(uploadTail)||
PublishProgress.IsMatch(delta)||depotTail.Length>0;
bool itemAssigned=stage=="sending"&&creating&&
Program.Id(Program.ReadId(upload.ResultPath));
// The stage moves from sending to processing on progress text, an assigned item id for a new item,
// an outcome, or a Capture code of 0 at least 250 ms after the command was issued.
if(stage=="sending"&&(uploadProgress||itemAssigned||
outcome||(code==0&&
clock-issuedAt>=TimeSpan.FromMilliseconds(250))))
{Progress("processing");lastProgress=clock;}
if(stage=="processing"&&(uploadProgress||
Regex.IsMatch(uploadTail+delta,@"\d+%")))lastProgress=clock;
if(now!=null&&delta.Length>0&&Prompt.IsMatch(now))
returnedPrompt=true;
// Result runs 950 ms after an outcome or a returned prompt so that late log lines can still be
// read; an outcome at 10.000 s is handled at 10.950 s.
if(stage=="processing"&&(outcome||returnedPrompt)&&
doneAt==DateTime.MinValue)doneAt=clock.AddMilliseconds(950);
if(doneAt!=DateTime.MinValue&&clock>=doneAt)Result();
else if(stage=="sending"&&clock-issuedAt>=acceptLimit){
interrupted="未检测到 SteamCMD 接收提交，已结束该会话。请到工坊核实后再重试。";
local.Stop();break;}
else if(stage=="processing"&&clock-lastProgress>
TimeSpan.FromMinutes(20)){
interrupted="长时间未收到 SteamCMD 的新进度，已结束会话。请先在工坊核实。";
local.Stop();break;}
}
else if(lost||phase=="failed"||phase=="update-failed")
Finish(false,false,"SteamCMD 未完成登录或已断开，本次未发送。");
else if(confirmed){
Progress("ready");
if(readyAt==DateTime.MinValue)readyAt=clock;
if(now!=null&&Prompt.IsMatch(now)){
if(upload==null){
// A failure here ends the job, and continue also skips this round's 100 ms sleep.
try{upload=SteamSubmit.Prepare(Dir);}
catch(Exception prepare){Finish(false,false,
"无法准备 SteamCMD 提交："+prepare.Message);continue;}
}
workshop=new SteamLogTail(console);
publishLog=publishOutput="";
Dictionary<string,object> values=Program.Read(
Path.Combine(Dir,"project.json"));
// creating is true when project.json holds no valid publishedId.
creating=!Program.Id(Program.GetString(values,"publishedId"));
// A depot log is tailed only for content uploads whose appid parses as a number.
uint app;depot=Program.GetBool(values,"metadataOnly")||
!uint.TryParse(Program.GetString(values,"appid"),out app)?null:
new SteamLogTail(Path.Combine(Path.GetDirectoryName(engine),
"workshopbuilds","depot_build_"+app+".log"));
// dispatched is set before sending and reverted if TrySend refuses because the prompt is gone.
dispatched=true;
issuedAt=lastProgress=clock;
returnedPrompt=false;
string snapshot;
if(local.TrySend("workshop_build_item "+
Program.Quote(upload.Argument),
delegate(string x){return Prompt.IsMatch(x);},out snapshot)){
screen=snapshot;Progress("sending");}
else{dispatched=false;workshop=depot=null;}
}
// If no usable prompt appears within 25 s of reaching ready, the job ends unsent.
if(!dispatched&&clock-readyAt>TimeSpan.FromSeconds(25))
Finish(false,false,"SteamCMD 未返回可输入的命令提示；本次未发送。请退出终端的选中文字状态，或重新打开会话。");
}
else if(clock-queuedAt>TimeSpan.FromMinutes(7)){
interrupted="等待登录超时，本次未发送。";local.Stop();break;
}
}
}
}
Thread.Sleep(100);
}
}catch{
if(local!=null)local.Stop();
lock(gate){
if(dispatched&&interrupted.Length==0)
interrupted="SteamCMD 提交时终端中断。请先在工坊核实是否已经提交。";
if(!stopped)phase="unavailable";}
}
finally{
// A dispatched job is judged from the final log read; any other job is recorded as not sent.
lock(gate){
try{
if(job.Length>0)
if(dispatched){
if(workshop!=null)publishLog=Append(publishLog,workshop.Read());
Result();
}else Finish(false,false,
interrupted.Length>0?interrupted.Replace(
"若 SteamCMD 已接收命令，请到工坊核实，不要直接重发。","文件未发送。"):
"SteamCMD 未完成登录，文件未发送。");
}finally{
terminal=null;
ClearPending();
// Phases that already explain the end are kept; otherwise the phase becomes disconnected after a
// login, or exited before one.
if(!stopped&&phase!="failed"&&phase!="unavailable"&&
phase!="timeout"&&phase!="update-failed"&&
phase!="disconnected")phase=confirmed?"disconnected":
"exited";
confirmed=false;
}
}
// The terminal is disposed and the session lock released before ended completes, so Busy turns
// false only after a new session could open the lock.
try{if(local!=null)local.Dispose();}finally{
if(session!=null)session.Dispose();
ended.TrySetResult(true);
}
}
}
/// <summary>
/// Success needs no failure pattern, a valid item id and a published pattern. A failure pattern
/// alone means error, and anything else is unknown. For a new item that received an id without
/// success, a note warns against publishing it again.
/// </summary>
void Result(){
string id=SteamSubmit.ReadId(Dir);
bool failed=Failure.IsMatch(publishLog)||Failure.IsMatch(publishOutput);
bool success=!failed&&Program.Id(id)&&
(Published(publishLog)||Published(publishOutput));
if(Regex.IsMatch(publishLog+publishOutput,
@"ERROR!\s+Not logged on",RegexOptions.IgnoreCase)){
confirmed=false;lost=true;
phase="disconnected";}
Finish(success,!success&&!failed,success?
"SteamCMD 已确认提交成功。":failed?
"SteamCMD 报告本次提交失败，请检查终端和工坊。":(interrupted.Length>0?interrupted:
"SteamCMD 未返回明确结果。打开工坊核实后，可在本记录中手动确认。")+
(creating&&Program.Id(id)?" Steam 已分配 Workshop ID，但不代表已提交。请检查原条目的文件及页面资料，不要重新首发。":""));
}
/// <summary>
/// progress.json is written only when the stage changes, and write errors are ignored.
/// </summary>
void Progress(string next) {
    if (stage == next) return;
    stage = next;
    try {
        Program.Write(Path.Combine(Dir, "progress.json"), Program.DictionaryOf("stage", next));
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {
    }
}
/// <summary>
/// Write errors are swallowed. The finally block always frees upload and clears job, so Queue can
/// accept a new job afterwards.
/// </summary>
void Finish(bool ok,bool unknown,string message){
try{
Program.Write(Path.Combine(Dir,"result.json"),Program.DictionaryOf("status",ok?
"success":unknown?"unknown":"error","publishedId",SteamSubmit.ReadId(Dir),
"result",message));}catch{}
finally{
if(upload!=null)upload.Dispose();
upload=null;
job="";
dispatched=false;
workshop=null;depot=null;
}
}
}
