/*
 * Supports a game launcher with five independent pieces. A modal window runs the launcher
 * self-update and turns its result into the process exit code. A helper sizes and places forms by
 * DPI within the screen work area. A lock-guarded latch tracks the staged progress of a login
 * attempt. A rolling JSON journal records diagnostic events without personal data. A rule catalog
 * matches a file name and metadata strings against known automation tools. The journal serializes
 * reads and writes through one lock and replaces its file through a temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace TalneVel;

sealed class LauncherUpdateWindow : Form
{
    /// <summary>
    /// Wraps the update call in Task.Run so the blocking work stays off the UI thread that shows
    /// the window.
    /// </summary>
    internal LauncherUpdateWindow(string target, int parent) : this(() => Task.Run(() => LauncherSelfUpdater.ApplyUpdate(target, parent))) { }
    internal LauncherUpdateWindow(Func<Task<int>> apply)
    {
        Text="RF Omega Protocol — обновление"; ClientSize=new(490,125); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MinimizeBox=ControlBox=MaximizeBox=false;
        Controls.Add(new Label{Text="Устанавливаем обновление лаунчера…\nЛаунчер откроется после завершения проверки.",AutoSize=false,Dock=DockStyle.Top,Height=80,Padding=new(18),Font=new("Segoe UI",11)});
        Controls.Add(new ProgressBar{Dock=DockStyle.Bottom,Height=18,Style=ProgressBarStyle.Marquee});
        // Task.Yield and Refresh let the label and marquee paint before the update starts; the
        // returned code becomes the process exit code and the window then closes itself.
        Shown+=async (_,_)=>{await Task.Yield();Refresh();Environment.ExitCode=await apply();Close();};
    }
}

static class LauncherWindowLayout
{
    /// <summary>
    /// Scale is the smaller of a native width (640, 880 or 1180 pixels times the DPI factor) and a
    /// share of the work area (72% when compact, otherwise 80%). For example, at 96 DPI a 1000x500
    /// design on a 2000x1000 area gets min(1.18, 1.6, 1.6) = 1.18, which gives 1180x590.
    /// </summary>
    internal static Size Fit(Size workArea, int dpi, Size design, bool dialog = false, bool compact = false)
    {
        // DPI values below 96 count as 96, so the form never shrinks below its 100% size for that
        // reason alone.
        var dpiScale = Math.Clamp(dpi / 96.0, 1, 4);
        var native = (compact ? 640.0 : dialog ? 880.0 : 1180.0) * dpiScale / design.Width;
        var reserve = compact ? 0.72 : 0.80;
        var scale = Math.Min(native, Math.Min(workArea.Width * reserve / design.Width, workArea.Height * reserve / design.Height));
        return new(Math.Max(1, (int)Math.Floor(design.Width * scale)), Math.Max(1, (int)Math.Floor(design.Height * scale)));
    }

    // Fixed design proportions at display DPI.
    // The minimum size is deliberately empty.
    internal static void Apply(Form form, Size design, bool center, bool compact = false)
    {
        var area = Screen.FromControl(form).WorkingArea;
        var size = Fit(area.Size, form.Dpi(), design, compact: compact);
        // Clearing the minimum lets ClientSize shrink below any earlier minimum set on the form.
        form.MinimumSize = Size.Empty;
        form.ClientSize = size;
        var x = center ? area.Left + (area.Width-form.Width)/2 : form.Left;
        var y = center ? area.Top + (area.Height-form.Height)/2 : form.Top;
        // Keeps the window inside the work area; Math.Max pins it to the left or top edge when the
        // form is larger than the area.
        form.Location = new(Math.Clamp(x,area.Left,Math.Max(area.Left,area.Right-form.Width)), Math.Clamp(y,area.Top,Math.Max(area.Top,area.Bottom-form.Height)));
    }
}
/// <summary>
/// A one-shot latch: the first Complete or Fail wins, and after that, or after Dispose, every Mark,
/// Complete or Fail call is ignored.
/// </summary>
public sealed class LoginAttemptState<T> : IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// Failure has its own event so any stage wait wakes up as soon as the attempt fails.
    /// </summary>
    private readonly ManualResetEvent connected = new(false), crypto = new(false), session = new(false), failure = new(false);
    private string? error; private bool completed, disposed; private T? value;
    /// <summary>
    /// Session throws until Complete has run, even if the attempt later failed or was disposed.
    /// </summary>
    public bool IsPending { get { lock (gate) return !disposed && !completed && error == null; } } public T Session { get { lock (gate) { if (!completed) throw new InvalidOperationException("Игровая сессия не подтверждена."); return value!; } } }
    public void MarkConnected() { lock (gate) if (IsPending) connected.Set(); }
    public void MarkCrypto() { lock (gate) if (IsPending) crypto.Set(); }
    public void Complete(T result) { lock (gate) { if (!IsPending) return; value = result; completed = true; session.Set(); } }
    public void Fail(string message) { lock (gate) { if (!IsPending) return; error = message; failure.Set(); } }
    public bool WaitConnected(TimeSpan timeout) => Wait(connected, timeout); public bool WaitCrypto(TimeSpan timeout) => Wait(crypto, timeout); public bool WaitSession(TimeSpan timeout) => Wait(session, timeout);
    /// <summary>
    /// When both events are set, WaitAny reports failure first because it has the lower index. A
    /// stored error is thrown even if the stage had been signalled. Otherwise the result is false
    /// only on timeout.
    /// </summary>
    private bool Wait(WaitHandle stage, TimeSpan timeout) { var index = WaitHandle.WaitAny([failure, stage], timeout); lock (gate) if (error != null) throw new InvalidOperationException(error); return index != WaitHandle.WaitTimeout; }
    /// <summary>
    /// Repeated Dispose calls do nothing after the first.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; connected.Dispose(); crypto.Dispose(); session.Dispose(); failure.Dispose(); } }
}
enum DiagnosticOperation { Acceleration, SaveLogin, AutoLogin, UpdateCheck, GameUpdate, GameScan, ClientFiles, PhysicalFolder, OfficialClient, FailureReport, CdnIntegrity, ClientExit, Login, LoginLimit, ClientMissing, LoginValidation, ClientIntegrity, LoginConnect, LoginCrypto, LoginSession, ClientStart, SaveSettings, ClientUpdate, SaveReport, OpenWebsite }
sealed record DiagnosticEvent(DateTimeOffset At, DiagnosticOperation Operation, string? ExceptionType, int? HResult, int? ExitCode);
/// Stores exception class names and HRESULT codes, never login names,
/// passwords, session values or local paths.
static class OmegaDiagnosticJournal
{
const string file="events.json"; static string JournalPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RF Omega Protocol X3","diagnostics",file); static readonly object Gate=new();
internal static DiagnosticEvent Describe(DiagnosticOperation operation,Exception? error=null,int? exitCode=null) => new(DateTimeOffset.UtcNow,operation,error?.GetType().Name,error?.HResult,exitCode);
/// <summary>
/// Skips an event identical to the latest one within five minutes, keeps only the last 200 entries,
/// and writes to a .tmp file that then replaces the journal. Every exception is swallowed so that
/// recording never disturbs the caller.
/// </summary>
internal static void Record(DiagnosticOperation operation,Exception? error=null,int? exitCode=null) { try { lock (Gate) { var entries=Read(JournalPath).ToList(); var latestEntry=entries.LastOrDefault(); var candidate=Describe(operation,error,exitCode); if(latestEntry!=null&&latestEntry.Operation==operation&&latestEntry.ExceptionType==candidate.ExceptionType&&latestEntry.HResult==candidate.HResult&&latestEntry.ExitCode==candidate.ExitCode&&candidate.At-latestEntry.At<TimeSpan.FromMinutes(5)) return; entries.Add(candidate); Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!); File.WriteAllText(JournalPath+".tmp",JsonSerializer.Serialize<IEnumerable<DiagnosticEvent>>(entries.TakeLast(200))); File.Move(JournalPath+".tmp",JournalPath,true); } } catch { } }
/// <summary>
/// Treats a missing file, a file over 128 KiB or unreadable JSON as empty. Drops unknown operations
/// and entries older than 14 days. Any exception type that is not a plain identifier of up to 100
/// characters becomes "UnknownException".
/// </summary>
static DiagnosticEvent[] Read(string path) { try{return File.Exists(path)&&new FileInfo(path).Length<=128*1024?(JsonSerializer.Deserialize<DiagnosticEvent[]>(File.ReadAllText(path))??Array.Empty<DiagnosticEvent>()).Where(e=>Enum.IsDefined(e.Operation)&&e.At>=DateTimeOffset.UtcNow.AddDays(-14)).TakeLast(200).Select(e=>e with{ExceptionType=e.ExceptionType is null?null:Regex.IsMatch(e.ExceptionType,"^[A-Za-z0-9_`]{1,100}$")?e.ExceptionType:"UnknownException"}).ToArray():Array.Empty<DiagnosticEvent>();}catch{return Array.Empty<DiagnosticEvent>();}}
internal static DiagnosticEvent[] Snapshot() { lock (Gate) return Read(JournalPath); }
/// <summary>
/// Waits for the exit in the background without blocking the caller, and records either the exit
/// code or the exception that stopped the wait.
/// </summary>
internal static void ObserveExit(Process launched)
{
    try
    {
        // A separate Process object is opened by id, and the background task disposes it; if the
        // process is already gone this throws and the exception is recorded instead.
        var observer=Process.GetProcessById(launched.Id);
        _=Task.Run(async()=>
        {
            using(observer)
            {
                try{await observer.WaitForExitAsync().ConfigureAwait(false);Record(DiagnosticOperation.ClientExit,exitCode:observer.ExitCode);}
                catch(Exception e){Record(DiagnosticOperation.ClientExit,e);}
            }
        });
    }
    catch(Exception e){Record(DiagnosticOperation.ClientExit,e);}
}
}
/// <summary>
/// Names are compared with the file name after normalization; Metadata tokens are lowercase
/// substrings searched in the joined metadata text.
/// </summary>
sealed record AutomationRule(string Family,string[] Names,string[] Metadata,string Source);
sealed record AutomationMatch(string Family,string Basis,string Source);
static class OmegaAutomationCatalog
{
internal const string Version="2026-09-24.1";
internal static readonly AutomationRule[] Rules=
[
new("AutoHotkey",["autohotkey","autohotkey32","autohotkey64","autohotkeyu32","autohotkeyu64","autohotkeya32","ahk2exe"],["autohotkey"],"https://github.com/AutoHotkey/AutoHotkey"),
new("AutoIt",["autoit3","autoit3_x64","aut2exe","aut2exe_x64"],["autoit"],"https://www.autoitscript.com/site/autoit/"),
new("Pulover's Macro Creator",["macrocreator","macrocreator-x64","macrocreator-setup"],["pulover","macro creator"],"https://github.com/Pulover/PuloversMacroCreator"),
new("OP Auto Clicker",["opautoclicker"],["op auto clicker","orphamiel"],"https://www.opautoclicker.com/"),
new("UoPilot",["uopilot"],["uopilot"],"https://uopilot.uokit.com/"),
new("TinyTask",["tinytask"],["tinytask"],"https://www.tinytask.net/"),
new("MurGee automation tools",[],["murgee"],"https://www.murgee.com/auto-clicker/"),
new("Fast Mouse Clicker",["fastmouseclicker","thefastestmouseclicker"],["fast mouse clicker","fastest mouse clicker"],"https://sourceforge.net/projects/fastclicker/"),
new("Max Auto Clicker",["maxautoclicker"],["max auto clicker"],"https://github.com/mautosoft/maxautoclicker"),
new("RF Online AHK macro example",["upgrader_clicker"],[],"https://macros.example/game-macros"),
new("Generic clicker / macro filename",["autoclicker","autoclickers","automouseclick","macrorecorder"],[],"")
];
/// <summary>
/// The result holds one hit per matching rule. The basis is "unverified_file_metadata" whenever a
/// metadata token matched, even if the name matched too. For example, "Auto-Clicker.exe" normalizes
/// to "autoclicker" and hits the generic rule with basis "filename_only".
/// </summary>
internal static AutomationMatch[] Match(string filename,params string?[] metadata)
{
var name=Normalize(Path.GetFileNameWithoutExtension(filename));
// Null metadata is dropped, and the rest is only lowercased, not normalized, so multi-word tokens
// must match their spacing exactly.
var text=string.Join(" ",metadata.Where(s=>s!=null)).ToLowerInvariant();
var hits=new List<AutomationMatch>();
foreach(var rule in Rules)
{
    var byName=rule.Names.Any(alias=>name==Normalize(alias));
    var byMetadata=rule.Metadata.Any(token=>text.Contains(token,StringComparison.Ordinal));
    if(byName||byMetadata)hits.Add(new(rule.Family,byMetadata?"unverified_file_metadata":"filename_only",rule.Source));
}
return hits.ToArray();
}
/// <summary>
/// Removes spaces, hyphens and underscores, so "macrocreator-x64" and "MacroCreator_x64" both
/// become "macrocreatorx64".
/// </summary>
static string Normalize(string value)=>value.ToLowerInvariant().Replace(" ","").Replace("-","").Replace("_","");
}
