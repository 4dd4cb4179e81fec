/*
 * Runs the launcher's main borderless window: it draws the full or compact layout by hand, checks
 * the game server status on a timer, and runs the update, verify and login steps. The constructor
 * loads preferences and saved credentials, builds the controls and hooks events; OnShown then
 * starts the status timer and the first update. UpdateAsync and LaunchAsync share the busy, ready
 * and progress fields, which both paint routines read to draw status text and the progress bar.
 * Every control stores a rectangle in design units, and ApplyLayout scales all of them by the
 * ratio of client width to design width.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TalneVel;
public sealed class X3LauncherForm : Form
{
    /// <summary>
    /// One shared client for all status requests; its 8-second timeout applies to every send made
    /// through it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// When preview is true the form starts from default preferences and skips disk writes, network
    /// calls, updates, launching and page opening, so it can be shown or rendered on its own.
    /// </summary>
    private readonly LauncherCore core; private X3Preferences preferences; private ContextMenuStrip? languageMenu; private readonly bool preview;
    /// <summary>
    /// The remembered password file sits in the same folder as the preferences file.
    /// </summary>
    private string PasswordPath => Path.Combine(Path.GetDirectoryName(X3Preferences.FilePath)!,"remembered-password.bin");
    private readonly X3TextBox login=new(),password=new(); private readonly X3Remember remember=new(),rememberPassword=new();
    private readonly X3Button play=new(),reportDownload=new(),check=new(),eye=new(),settings=new(),language=new(),forgot=new(),account=new(),community=new(),close=new(),minimize=new();
    /// <summary>
    /// Each entry holds a control, its rectangle in full-layout design units and its base font size
    /// in pixels; ApplyLayout rebuilds real bounds and fonts from these.
    /// </summary>
    private readonly List<(Control c,Rectangle r,float size)> layout=new();
    /// <summary>
    /// Fonts created by ApplyLayout, one per control, kept so each can be disposed once it is
    /// replaced and again when the form is disposed.
    /// </summary>
    private readonly Dictionary<Control,Font> ownedFonts=new();
    /// <summary>
    /// Refreshes the server status every 30 seconds once OnShown starts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer=new() { Interval=30000 };
    /// <summary>
    /// Cancelled in Dispose so that status requests and update work still running stop once the
    /// form goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    private Image? background,logo; private Rectangle logoSource;
    /// <summary>
    /// busy blocks a second update, launch or settings dialog and blocks closing; ready means the
    /// last update finished; modal dims the window while settings are open; loadingPreferences
    /// mutes the checkbox and login handlers while the constructor fills in values.
    /// </summary>
    private bool busy,ready,statusBusy,modal; private bool loadingPreferences=true;
    /// <summary>
    /// serverState and statusKey are text keys passed to T, apart from "online", which is drawn
    /// literally; online stays null until a status reply gives a player count.
    /// </summary>
    private string serverState="checking",statusKey="checking",progressDetail="",progressFile=""; private int? online; private LauncherServerStatusResult? lastServerStatus; private double progress; private string lastCoreStatus="";
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h,int m,nint w,nint l);
    /// <summary>
    /// Design space is 1670×940 for the full layout and 820×650 for the compact one; all hard-coded
    /// coordinates below belong to one of these.
    /// </summary>
    private Size DesignSize => preferences.CompactLauncher ? new(820,650) : new(1670,940);
    /// <summary>
    /// Scale comes from width alone: a 1253-pixel-wide client in the full layout gives 1253/1670 =
    /// 0.75.
    /// </summary>
    private float ScaleFactor => (float)ClientSize.Width/DesignSize.Width;
    internal string Language => preferences.Language;
    private string T(string key) => X3Text.Get(key,Language);
    public X3LauncherForm(LauncherCore core,bool preview=false,string? locale=null,bool mini=false)
    {
        // Preview starts from fresh defaults so it never reads or changes saved preferences.
        this.core=core; this.preview=preview; preferences=preview?new X3Preferences():X3Preferences.Load();
        // On the first non-preview start after FullLauncherRestored was added, the compact layout
        // is switched off once and the flag stays set, so a later choice of compact sticks.
        if(!preview&&!preferences.FullLauncherRestored){ preferences.CompactLauncher=false; preferences.FullLauncherRestored=true; }
        // The mini and locale arguments override saved preferences for this run only, unless
        // something saves preferences later.
        if(mini) preferences.CompactLauncher=true;
        if(locale!=null) preferences.Language=locale;
        AutoScaleMode=AutoScaleMode.None; FormBorderStyle=FormBorderStyle.None; DoubleBuffered=true;
        BackColor=X3Art.Ink; Text="RF Omega Protocol · ×3"; StartPosition=FormStartPosition.CenterScreen;
        // Sizes the client to the working area of the screen under the cursor before any layout
        // runs, because ScaleFactor depends on ClientSize.
        ClientSize=LauncherWindowLayout.Fit(Screen.FromPoint(Cursor.Position).WorkingArea.Size,this.Dpi(),DesignSize,false,preferences.CompactLauncher); MinimumSize=Size.Empty;
        // Each resource image is copied into a new Bitmap so the stream and the first image can be
        // released at once.
        using(var s=GetType().Assembly.GetManifestResourceStream("launcher_background.png")) if(s!=null) using(var img=Image.FromStream(s)) background=new Bitmap(img);
        // logoSource is the cropped area of the logo with visible content, so only that part is
        // stretched into the logo box when painting.
        using(var s=GetType().Assembly.GetManifestResourceStream("launcher_logo.png")) if(s!=null) using(var img=Image.FromStream(s)) { logo=new Bitmap(img); logoSource=ContentBounds((Bitmap)logo); }
        BuildControls();
        // The saved login is shown only when RememberLogin is set, and the password box is checked
        // only when both remember flags are set.
        login.Text=preferences.RememberLogin?preferences.Login:""; remember.Checked=preferences.RememberLogin; rememberPassword.Checked=preferences.RememberLogin&&preferences.RememberPassword;
        // The password file is read only when remember-password is checked; loadingPreferences is
        // cleared after this so setting these values does not fire the save or uncheck logic in
        // the handlers.
        if(!preview&&rememberPassword.Checked) password.Text=RememberedPassword.Read(PasswordPath,"x3",login.Text); loadingPreferences=false;
        core.StatusChanged+=OnCoreStatus; statusTimer.Tick+=async(_,_)=>await RefreshStatusAsync(); Resize+=(_,_)=>ApplyLayout();
        // A left press in the top 62 design units (the title strip) releases mouse capture and
        // sends the window a message so the strip works as a drag handle; this is skipped when the
        // Mono runtime type is present.
        MouseDown+=(_,e)=>{ if(e.Button==MouseButtons.Left&&e.Y<62*ScaleFactor&&Type.GetType("Mono.Runtime") is null){ReleaseCapture();SendMessage(Handle,0xA1,2,0);} };
        // Closing is refused while an update or launch is running; otherwise credentials and
        // preferences are saved first, except in preview.
        FormClosing+=(_,e)=>{ if(busy) { e.Cancel=true; MessageBox.Show(this,T("busy"),Text); } else if(!preview){ SaveCredentials(); SavePreferences(); } };
        // Preview shows a finished state at once because OnShown never runs an update there.
        ApplyLanguage(); ApplyLayout(); if(preview){ready=true;statusKey="ready";progress=1;}
    }
    /// <summary>
    /// Handles the window messages the system sends about DPI and display changes.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // The message id is copied before base processing, since base.WndProc may change m.
        var message=m.Msg; base.WndProc(ref m);
        // For the two matched message codes the window is fitted again to its design size, after
        // the current message is done; the deferred action checks IsDisposed again because the
        // form may close first.
        if(!preview&&(message==0x02E0||message==0x007E)&&IsHandleCreated&&!IsDisposed)
            BeginInvoke(new Action(()=>{if(!IsDisposed)LauncherWindowLayout.Apply(this,DesignSize,false,preferences.CompactLauncher);}));
    }
    /// <summary>
    /// Registers a control with its design-space rectangle and base font size; it gets real bounds
    /// only when ApplyLayout runs.
    /// </summary>
    private void Add(Control control,Rectangle bounds,float size=20)
    {
        control.ForeColor=Color.WhiteSmoke; layout.Add((control,bounds,size)); Controls.Add(control);
    }
    /// <summary>
    /// Creates and wires every child control, giving each its full-layout rectangle; CompactBounds
    /// must have a matching entry for each control added here.
    /// </summary>
    private void BuildControls()
    {
        login.BorderStyle=password.BorderStyle=BorderStyle.None; login.BackColor=password.BackColor=Color.FromArgb(16,27,35);
        // Both boxes accept at most 12 characters.
        login.MaxLength=password.MaxLength=12; password.UseSystemPasswordChar=true;
        Add(login,new(137,429,419,32),22); Add(password,new(137,544,412,32),22);
        login.AccessibleName=T("login"); password.AccessibleName=T("password");
        eye.Bare=true; eye.Glyph="eyeOff"; Add(eye,new(550,531,56,51),20);
        // Switches password masking and keeps the eye glyph and its accessible name in step, so
        // the name always names the action the next click will take.
        eye.Click+=(_,_)=>{password.UseSystemPasswordChar=!password.UseSystemPasswordChar;eye.Glyph=password.UseSystemPasswordChar?"eyeOff":"eye";eye.AccessibleName=T(password.UseSystemPasswordChar?"showPassword":"hidePassword");eye.Invalidate();};
        remember.BackColor=Color.Transparent;remember.FlatStyle=FlatStyle.Flat;Add(remember,new(51,602,275,33),20);
        // Unchecking remember login also unchecks remember password, which in turn clears the
        // stored password through its own handler.
        remember.CheckedChanged+=(_,_)=>{if(loadingPreferences)return;preferences.RememberLogin=remember.Checked;if(!remember.Checked)rememberPassword.Checked=false;if(!preview)SavePreferences();};
        rememberPassword.BackColor=Color.Transparent;rememberPassword.FlatStyle=FlatStyle.Flat;Add(rememberPassword,new(340,602,290,33),20);
        // Checking remember password forces remember login on, since a password is never kept
        // without its login; unchecking it deletes the password file at once.
        rememberPassword.CheckedChanged+=(_,_)=>{if(loadingPreferences)return;if(rememberPassword.Checked)remember.Checked=true;preferences.RememberPassword=rememberPassword.Checked;if(!preview){if(!rememberPassword.Checked)RememberedPassword.Clear(PasswordPath);SavePreferences();}};
        // Any edit to the login unchecks remember password, so a stored password is never kept
        // under a login it was not typed with.
        login.TextChanged+=(_,_)=>{if(!loadingPreferences)rememberPassword.Checked=false;};
        forgot.Bare=true; Add(forgot,new(420,490,208,34),19); forgot.Click+=(_,_)=>OpenPage("/x3/forgot-password");
        account.Glyph="user"; account.Arrow=true; Add(account,new(50,654,280,59),17); account.Click+=(_,_)=>OpenPage("/x3/account");
        community.Glyph="users"; community.Arrow=true; Add(community,new(342,654,276,59),17); community.Click+=(_,_)=>OpenPage("/x3/community");
        // AcceptButton makes Enter in the text boxes start LaunchAsync.
        play.Gold=true; Add(play,new(1134,759,496,109),48); play.Click+=async(_,_)=>await LaunchAsync(); AcceptButton=play;
        check.Bare=true; check.Glyph="refresh"; Add(check,new(46,827,290,48),18); check.Click+=async(_,_)=>await UpdateAsync();
        reportDownload.Bare=true; reportDownload.Glyph="download"; Add(reportDownload,new(356,827,370,48),18);
        reportDownload.Click+=(_,_)=>SaveDownloadReport();
        language.Bare=false; Add(language,new(1376,12,83,42),18); language.Click+=(_,_)=>ShowLanguages();
        settings.Bare=true; settings.Glyph="gear"; Add(settings,new(1477,9,56,43),20); settings.Click+=(_,_)=>OpenSettings();
        minimize.Bare=true; minimize.Glyph="minus"; Add(minimize,new(1556,9,50,43),20); minimize.Click+=(_,_)=>WindowState=FormWindowState.Minimized;
        close.Bare=true; close.Glyph="close"; Add(close,new(1608,9,52,43),20); close.Click+=(_,_)=>Close();
    }
    /// <summary>
    /// Turns each stored design rectangle into pixels and rebuilds fonts for the current scale.
    /// Example at f = 0.75: play's (1134,759,496,109) becomes (850,569,372,81) after truncation,
    /// and its 48-pixel bold font becomes 36 pixels.
    /// </summary>
    private void ApplyLayout()
    {
        var f=ScaleFactor;
        SuspendLayout();
        foreach(var item in layout)
        {
            // In compact mode the rectangle comes from CompactBounds instead of the stored
            // full-layout one.
            var bounds=preferences.CompactLauncher?CompactBounds(item.c):item.r;
            item.c.Bounds=new Rectangle((int)(bounds.X*f),(int)(bounds.Y*f),(int)(bounds.Width*f),(int)(bounds.Height*f));
            Font current;ownedFonts.TryGetValue(item.c,out current!);
            // Compact mode uses fixed base sizes of 28 for play and 18 for the rest; the result
            // never drops below 8 pixels, so 17 at scale 0.4 (6.8) becomes 8.
            var next=new Font("Segoe UI",Math.Max(8,(preferences.CompactLauncher?(item.c==play?28:18):item.size)*f),item.c==play?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);
            // An equal font is thrown away and the old one kept; otherwise the new font is
            // assigned before the old one is disposed, so the control never points at a disposed
            // font.
            if(current!=null&&current.Equals(next))next.Dispose();else {item.c.Font=next;ownedFonts[item.c]=next;current?.Dispose();}
            // Buttons also get the scale so their own drawing matches.
            if(item.c is X3Button button) button.UiScale=f;
        }
        ResumeLayout();Invalidate();
    }
    /// <summary>
    /// Returns the 820×650 design rectangle for each control in compact mode, found by reference
    /// comparison.
    /// </summary>
    private Rectangle CompactBounds(Control c)
    {
        if(c==login)return new(48,159,700,32); if(c==password)return new(48,249,650,32); if(c==eye)return new(716,240,48,48);
        if(c==remember)return new(38,315,350,32); if(c==rememberPassword)return new(410,315,370,32); if(c==forgot)return new(570,205,210,30);
        if(c==account)return new(38,365,355,50); if(c==community)return new(410,365,370,50); if(c==play)return new(490,551,290,62);
        if(c==check)return new(30,548,340,36); if(c==reportDownload)return new(30,591,380,36); if(c==language)return new(556,10,74,38); if(c==settings)return new(638,9,45,40); if(c==minimize)return new(689,9,45,40); if(c==close)return new(756,9,45,40);
        // Reached only for a control that has no compact entry above.
        throw new InvalidOperationException("Missing compact control layout");
    }
    /// <summary>
    /// Draws the compact layout in 820×650 design units: title, status line, label and field
    /// panels, progress text and a flat progress bar.
    /// </summary>
    private void PaintCompact(Graphics g)
    {
        // Graphics state is saved and restored so the scale transform does not leak into later
        // painting of the same Graphics.
        var state=g.Save();
        try
        {
            g.Clear(X3Art.Ink);g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(ScaleFactor,ScaleFactor);
            X3Art.Text(g,"Ω  RF OMEGA PROTOCOL · ×3",new RectangleF(30,9,505,42),24,X3Art.Ice,true);
            using(var line=new Pen(X3Art.Border)){g.DrawRectangle(line,0,0,819,649);g.DrawLine(line,0,62,820,62);}
            X3Art.Text(g,"◷  "+T("status")+" "+(serverState=="online"?"Online":T(serverState))+"    "+T("online")+" "+(online?.ToString()??"—"),new RectangleF(38,77,742,35),20,X3Art.Ice);
            X3Art.Text(g,T("login"),new RectangleF(38,116,650,30),20);X3Art.Text(g,T("password"),new RectangleF(38,206,500,30),20);
            X3Art.Panel(g,new RectangleF(38,147,742,56));X3Art.Panel(g,new RectangleF(38,237,742,56));
            X3Art.Text(g,T(statusKey)+(progressDetail.Length>0?" · "+progressDetail:""),new RectangleF(38,443,742,31),18);X3Art.Text(g,progressFile,new RectangleF(38,479,742,24),15);
            using(var rail=new SolidBrush(X3Art.Border))g.FillRectangle(rail,38,521,742,9);
            // Progress is clamped to 0..1 before scaling to the 742-unit rail, so 0.5 fills 371
            // units and out-of-range values never overflow it.
            using(var fill=new SolidBrush(X3Art.Gold))g.FillRectangle(fill,38,521,(float)(742*Math.Clamp(progress,0,1)),9);
            // Dims the whole window while the settings dialog is open.
            if(modal){ using var dim=new SolidBrush(Color.FromArgb(160,0,0,0)); g.FillRectangle(dim,0,0,820,650); }
        }finally{g.Restore(state);}
    }
    /// <summary>
    /// Pushes text for the current language into every control and repaints, so painted labels also
    /// pick up the new language.
    /// </summary>
    private void ApplyLanguage()
    {
        login.PlaceholderText=T("loginHint");
        password.PlaceholderText=T("passwordHint");
        remember.Text=T("remember"); rememberPassword.Text=T("rememberPassword"); forgot.Text=T("forgot");
        account.Text=T("account"); community.Text=T("community");
        play.Text=T("play")+"   →"; reportDownload.Text=T("downloadReport"); check.Text=T("verify");
        // The language button shows the language code itself, not translated text.
        language.Text=Language+" ⌄";
        settings.AccessibleName=T("settings"); close.AccessibleName=T("close"); minimize.AccessibleName=T("minimizeWindow");
        eye.AccessibleName=T(password.UseSystemPasswordChar?"showPassword":"hidePassword");
        login.AccessibleName=T("login"); password.AccessibleName=T("password");
        Invalidate();
    }
    /// <summary>
    /// Builds the language menu once on first use and later reuses it; it opens just under the
    /// language button and is not shown again while already open.
    /// </summary>
    private void ShowLanguages()
    {
        if(languageMenu==null)
        {
            languageMenu=new ContextMenuStrip{BackColor=X3Art.Ink,ForeColor=X3Art.Ice};
            foreach(var value in new[]{"RU","EN","ZH"})
            {
                // The ZH item shows extra text while the selected value stays "ZH".
                languageMenu.Items.Add(value=="ZH"?"ZH · 启动器语言":value,null,(_,_)=>SelectLanguage(value));
            }
        }
        if(!languageMenu.Visible)languageMenu.Show(language,new Point(0,language.Height));
    }
    /// <summary>
    /// Sets the launcher language and, when client files exist, the game's language too; a failure
    /// is logged and shown but leaves the form running.
    /// </summary>
    private void SelectLanguage(string selected)
    {
        try
        {
            // The game language is written first, so a failure here leaves the launcher language
            // unchanged.
            if(!preview&&core.HasClientFiles)core.SaveGameLanguage(selected);
            preferences.Language=selected;
            if(!preview)SavePreferences();
            ApplyLanguage();
        }
        catch(Exception ex)
        {
            OmegaDiagnosticJournal.Record(DiagnosticOperation.SaveSettings,ex);
            MessageBox.Show(this,T("failed")+"\n"+ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Copies the trimmed login into preferences only when remember login is checked, otherwise
    /// stores an empty login, then writes preferences to disk.
    /// </summary>
    private void SavePreferences()
    {
        preferences.Login=remember.Checked?login.Text.Trim():"";preferences.RememberPassword=rememberPassword.Checked;preferences.Save();
    }
    /// <summary>
    /// Writes or clears the stored password to match the remember-password box.
    /// </summary>
    private void SaveCredentials()
    {
        if(preview)return;
        var stored=rememberPassword.Checked
            ?RememberedPassword.TrySave(PasswordPath,"x3",login.Text,password.Text)
            :RememberedPassword.Clear(PasswordPath);
        // When storing or clearing fails, the box is unchecked and the user warned; unchecking
        // runs its handler, which tries to clear the file again and saves preferences.
        if(!stored)
        {
            rememberPassword.Checked=false;
            MessageBox.Show(this,T("passwordSaveFailed"),Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// All window background, text and panels are drawn here by hand rather than by child controls;
    /// the compact layout is handed to PaintCompact.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if(preferences.CompactLauncher){PaintCompact(e.Graphics);return;}
        var state=e.Graphics.Save();
        try
        {
        var g=e.Graphics; g.Clear(X3Art.Ink);g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.ScaleTransform(ScaleFactor,ScaleFactor);
        // Scales the background to cover 1670×940 and centres it; a 1920×1080 image gets
        // max(0.8698, 0.8704) = 0.8704, giving about 1671×940 and a half-unit crop on each side.
        if(background!=null){float scale=Math.Max(1670f/background.Width,940f/background.Height),w=background.Width*scale,h=background.Height*scale;g.DrawImage(background,new RectangleF((1670-w)/2,(940-h)/2,w,h));}
        using(var dark=new SolidBrush(Color.FromArgb(140,10,21,28)))g.FillRectangle(dark,0,0,1670,62);
        using(var line=new Pen(X3Art.Border)){g.DrawLine(line,0,62,1670,62);g.DrawRectangle(line,0,0,1669,939);}
        X3Art.Text(g,"Ω",new RectangleF(45,-8,70,72),60,X3Art.Ice);
        X3Art.Text(g,"R F  O M E G A  P R O T O C O L",new RectangleF(116,10,480,42),19,Color.FromArgb(220,226,232));
        // Draws only the cropped logo region; without a logo resource two text lines are drawn in
        // its place.
        if(logo!=null)g.DrawImage(logo,new Rectangle(112,89,413,103),logoSource,GraphicsUnit.Pixel);
        else{X3Art.Text(g,"OMEGA",new RectangleF(100,73,450,88),83,Color.FromArgb(227,233,239),true,true);X3Art.Text(g,"P R O T O C O L",new RectangleF(113,148,410,51),35,X3Art.Ice,false,true);}
        using(var glow=new Pen(Color.FromArgb(40,255,185,20),8))using(var capsule=X3Art.Round(new RectangleF(185,202,266,44),4))g.DrawPath(glow,capsule);
        using(var capsule=X3Art.Round(new RectangleF(185,202,266,44),4))using(var fill=new SolidBrush(Color.FromArgb(185,34,26,8)))using(var outline=new Pen(X3Art.Gold,2))
        {
            g.FillPath(fill,capsule);g.DrawPath(outline,capsule);
        }
        X3Art.Text(g,T("server"),new RectangleF(190,202,256,44),28,X3Art.Gold,true,true);
        X3Art.Text(g,T("slogan"),new RectangleF(61,253,510,33),20,X3Art.Ice,false,true);
        X3Art.Panel(g,new RectangleF(50,301,568,61));X3Art.Icon(g,"status",new RectangleF(67,313,36,36));X3Art.Text(g,T("status"),new RectangleF(126,315,86,32),18,X3Art.Ice);
        // The scheduled state uses a smaller font, presumably to fit its longer text in the same
        // box.
        X3Art.Text(g,serverState=="online"?"Online":T(serverState),new RectangleF(215,315,167,32),serverState=="scheduled"?15:20);using(var line=new Pen(X3Art.Border))g.DrawLine(line,384,315,384,347);
        X3Art.Icon(g,"users",new RectangleF(402,316,37,33));X3Art.Text(g,T("online"),new RectangleF(462,315,88,32),17,X3Art.Ice);X3Art.Text(g,online?.ToString()??"—",new RectangleF(556,315,55,32),21);
        X3Art.Text(g,T("login"),new RectangleF(50,376,500,34),22);X3Art.Text(g,T("password"),new RectangleF(50,490,500,34),22);
        X3Art.Panel(g,new RectangleF(50,410,567,67));X3Art.Panel(g,new RectangleF(50,524,567,67));X3Art.Icon(g,"user",new RectangleF(70,427,36,38));X3Art.Icon(g,"lock",new RectangleF(70,541,36,38));
        using(var footer=new LinearGradientBrush(new Rectangle(0,728,1670,212),Color.FromArgb(242,14,25,32),Color.FromArgb(245,7,17,24),90))g.FillRectangle(footer,0,728,1670,212);
        using(var line=new Pen(X3Art.Border)){g.DrawLine(line,0,728,1670,728);g.DrawLine(line,0,890,1670,890);}        
        X3Art.Icon(g,ready?"check":"refresh",new RectangleF(48,751,39,39),X3Art.Gold);
        X3Art.Text(g,T(statusKey)+(progressDetail.Length>0?" · "+progressDetail:""),new RectangleF(109,742,978,28),20);X3Art.Text(g,progressFile,new RectangleF(109,771,978,22),15);
        using(var track=X3Art.Round(new RectangleF(51,801,1039,12),6))using(var rail=new SolidBrush(Color.FromArgb(42,45,39)))g.FillPath(rail,track);
        // The fill is drawn only when wider than 12 design units, twice the 6-unit corner radius,
        // so tiny values such as 0.01 (about 10 units) leave the rail empty.
        float width=(float)(Math.Clamp(progress,0,1)*1039); if(width>12)using(var fill=X3Art.Round(new RectangleF(51,801,width,12),6))using(var gradient=new LinearGradientBrush(new Rectangle(51,801,1040,13),Color.FromArgb(255,215,71),Color.FromArgb(243,166,23),90))
        {g.FillGradientPath(gradient,fill);using(var edge=new Pen(Color.FromArgb(255,222,113)))g.DrawPath(edge,fill);}
        X3Art.Text(g,"RF Omega Protocol · ×3",new RectangleF(48,896,800,38),17,Color.FromArgb(121,152,177));
        if(modal){ using var dim=new SolidBrush(Color.FromArgb(160,0,0,0)); g.FillRectangle(dim,0,0,1670,940); }
        }
        finally { e.Graphics.Restore(state); }
    }
    /// <summary>
    /// On first show, outside preview, the window is fitted to the screen, status polling starts,
    /// and an update runs at once.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);if(preview)return;
        LauncherWindowLayout.Apply(this,DesignSize,true,preferences.CompactLauncher);
        serverState="checking";ready=false;SetBusy(false);
        // The status refresh is not awaited, so it runs alongside the update; Task.Yield lets the
        // form finish showing before UpdateAsync opens any dialog.
        statusTimer.Start();_=RefreshStatusAsync();await Task.Yield();
        if(!IsDisposed)await UpdateAsync();
    }
    /// <summary>
    /// Fetches the public server status and stores state and player count for painting; any failure
    /// shows the server as unavailable and clears the count.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        // statusBusy stops timer ticks from starting a second request while one is still running.
        if(preview||statusBusy||IsDisposed||lifetime.IsCancellationRequested)return;
        statusBusy=true;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,"https://game-portal.example/x3/api/public/server-status");
            request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};
            using var response=await Http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,lifetime.Token);
            response.EnsureSuccessStatusCode();
            // The client's timeout covers only the send up to the headers, so reading the body
            // gets its own 8-second limit that also stops when the form's lifetime is cancelled.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
            // The buffer is one byte larger than the 16 KB limit: a body of exactly 16384 bytes is
            // accepted, while any longer one fills the extra byte and is rejected below.
            var bytes=new byte[16*1024+1];var length=0;
            while(length<bytes.Length){var read=await stream.ReadAsync(bytes.AsMemory(length),timeout.Token);if(read==0)break;length+=read;}
            if(length>16*1024)throw new InvalidDataException("Status response too large");
            using var document=JsonDocument.Parse(bytes.AsMemory(0,length));
            var parsed=LauncherServerStatus.ParsePublic(document.RootElement,response.Headers.Date,response.Headers.Age);
            // Results are dropped if the form was closed while waiting, so a disposed form is
            // never touched.
            if(!IsDisposed&&!lifetime.IsCancellationRequested){lastServerStatus=parsed;serverState=parsed.State;online=parsed.PlayersOnline;Invalidate();}
        }
        catch(Exception)
        {
            if(!IsDisposed&&!lifetime.IsCancellationRequested){serverState="unavailable";online=null;Invalidate();}
        }
        finally{statusBusy=false;}
    }
    /// <summary>
    /// Runs the self-update, client update and integrity check in order through LauncherUpdateFlow,
    /// showing progress, and marks the form ready on success; appearanceOnly is passed on to the
    /// flow and to the client update.
    /// </summary>
    private async Task UpdateAsync(bool appearanceOnly = false)
    {
        // Resets progress and starts a new download diagnostics record before anything else, so a
        // report shows only this run.
        if(preview||busy)return;SetBusy(true);ready=false;statusKey="update";progress=0;progressDetail="";progressFile="";LauncherDownloadDiagnostics.Begin();
        try
        {
            // Without the marker file in the launcher folder the user must first choose an install
            // folder; cancelling sets the status to verify and ends without an error.
            if(!File.Exists(Path.Combine(core.LauncherDir,".omega-server-x3")))
            {
                using var dialog=new FolderBrowserDialog();dialog.Description=T("installFolderHint");dialog.UseDescriptionForTitle=true;dialog.ShowNewFolderButton=true;
                if(dialog.ShowDialog(this)!=DialogResult.OK){statusKey="verify";return;}
                // A folder conflict is shown as a translated message instead of the original one.
                try { X3Install.SelectRoot(core,X3Install.ResolveSelectedRoot(dialog.SelectedPath)); }
                catch(InvalidOperationException) { throw new InvalidOperationException(T("folderConflict")); }
            }
            // Maps each progress report to screen text. Example: fraction 0.456 with 5242880 of
            // 10485760 bytes at 2097152 B/s gives "45% · 5.0/10.0 MB · 2.0 MB/s", and file 3 of 10
            // gives "3/10 · name".
            IProgress<UpdateProgress> report=new Progress<UpdateProgress>(p => { if(IsDisposed)return;progress=p.Fraction;statusKey=p.Message switch{"Downloading"=>"downloading","Checking"=>"checkingFiles","Verifying"=>"verifyingFiles","Retrying"=>"retryingDownload","Installing"=>"installingFiles","Cleaning"=>"cleaningFiles","Security"=>"securityCheck",_=>"update"};progressDetail=$"{Math.Clamp((int)(p.Fraction*100),0,100)}%";if(p.FileSize>0)progressDetail+=$" · {p.FileBytes/1048576.0:F1}/{p.FileSize/1048576.0:F1} MB";if(p.BytesPerSecond>0)progressDetail+=$" · {p.BytesPerSecond/1048576.0:F1} MB/s";progressFile=p.FileName.Length>0?$"{p.Current}/{p.Total} · {p.FileName}":"";Invalidate();});
            if (!await LauncherUpdateFlow.RunAsync(
                appearanceOnly,
                () => new LauncherSelfUpdater().CheckAndStartAsync(
                    core.LauncherManifestUrl,
                    Environment.ProcessPath ?? Application.ExecutablePath,
                    lifetime.Token,
                    report.Report,
                    core.LauncherDir,
                    core.ClientDir),
                () => Task.Run(
                    () => core.UpdateClientAsync(report.Report, lifetime.Token, appearanceOnly),
                    lifetime.Token),
                () => Task.Run(() =>
                {
                    // The security step reports a fixed 0.98 fraction and is also recorded in the
                    // download diagnostics.
                    var securityProgress=new UpdateProgress(0,0,"Security",0.98,"",0,0,0);
                    LauncherDownloadDiagnostics.Record(securityProgress);
                    report.Report(securityProgress);
                    var verification = OmegaSecurityManifestVerifier.Verify(
                        core.ClientDir,
                        Environment.ProcessPath ?? Application.ExecutablePath);
                    // A failed check throws and lists the paths of every violation, so the catch
                    // below shows them and the form is not marked ready.
                    if (!verification.Passed)
                        throw new InvalidOperationException(
                            "Client integrity verification failed: " +
                            string.Join(", ", verification.Violations.Select(v => v.Path)));
                }, lifetime.Token)))
            {
                // When the flow returns false, credentials and preferences are saved and the
                // launcher closes instead of going on.
                SaveCredentials();SavePreferences();ready=false;SetBusy(false);Close();return;
            }
            // After a successful run the game language is written again and the status goes to
            // ready.
            core.SaveGameLanguage(preferences.Language);ready=true;progress=1;statusKey="ready";progressDetail="";progressFile="";LauncherDownloadDiagnostics.Record(new UpdateProgress(0,0,"Ready",1,"",0,0,0));        }
        catch(Exception ex)
        {
            // Any failure is recorded in the download diagnostics, the journal and the core log,
            // then shown unless the form is already gone.
            LauncherDownloadDiagnostics.Fail(ex);OmegaDiagnosticJournal.Record(DiagnosticOperation.ClientUpdate,ex);statusKey="failed";ready=false;core.LogDiagnostic("X3_UPDATE_FAILED "+ex.GetType().Name);if(!IsDisposed)MessageBox.Show(this,T("failed")+"\n"+ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        finally { if(!IsDisposed)SetBusy(false);}
    }
    /// <summary>
    /// Saves a JSON report with the launcher version, download diagnostics, journal events and the
    /// last server status reply; a write failure is journalled and shown.
    /// </summary>
    private void SaveDownloadReport()
    {
        using var dialog=new SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="RF-Omega-X3-download.json"};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        try {
            OmegaDiagnostics.Save(dialog.FileName,new{Schema=1,Edition="x3",CreatedAt=DateTimeOffset.UtcNow,LauncherVersion=typeof(X3LauncherForm).Assembly.GetName().Version?.ToString(),Download=LauncherDownloadDiagnostics.Snapshot(),Events=OmegaDiagnosticJournal.Snapshot(),ServerStatus=lastServerStatus});
            MessageBox.Show(this,T("reportSaved"),T("diagnostics"),MessageBoxButtons.OK,MessageBoxIcon.Information);
        } catch(Exception ex) {
            OmegaDiagnosticJournal.Record(DiagnosticOperation.SaveReport,ex);MessageBox.Show(this,T("reportFailed"),T("diagnostics"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Runs an update first when not ready and stops if that fails, then checks both fields, saves
    /// credentials and logs in on a background thread.
    /// </summary>
    private async Task LaunchAsync()
    {
        if(preview||busy)return;if(!ready){await UpdateAsync();if(!ready||IsDisposed)return;}
        if(login.Text.Length==0||password.Text.Length==0){MessageBox.Show(this,T("credentials"),Text);return;}
        SaveCredentials();SavePreferences();var user=login.Text.Trim();var secret=password.Text;
        SetBusy(true);statusKey="launching";progressDetail="";
        try
        {
            core.SaveGameLanguage(preferences.Language);
            // LoginAddress is split at its first colon only, so "host:7000" gives host "host" and
            // port 7000.
            var endpoint=core.LoadGameSettings().LoginAddress.Split(':',2);
            var ok=await Task.Run(()=>core.LoginAndLaunch(user,secret,endpoint[0],int.Parse(endpoint[1])));
            statusKey=ok?"launched":"failed";
            // A failed login shows the last status message the core raised through StatusChanged.
            if(ok)CompleteLaunch();else MessageBox.Show(this,T("failed")+"\n"+lastCoreStatus,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        catch(Exception ex){OmegaDiagnosticJournal.Record(DiagnosticOperation.Login,ex);statusKey="failed";MessageBox.Show(this,T("failed")+"\n"+ex.Message,Text);}
        finally{secret="";if(!IsDisposed)SetBusy(false);}
    }
    private void CompleteLaunch()
    {
        if(preferences.MinimizeOnPlay)
            WindowState = FormWindowState.Minimized;
    }
    /// <summary>
    /// Only play, verify, settings, language and the credential controls are disabled; page links,
    /// the report button, minimize and close stay usable, and closing is blocked separately by
    /// FormClosing.
    /// </summary>
    private void SetBusy(bool value){busy=value;play.Enabled=!value;check.Enabled=settings.Enabled=language.Enabled=!value;login.Enabled=password.Enabled=remember.Enabled=rememberPassword.Enabled=!value;Invalidate();}
    private void OnCoreStatus(string status) => lastCoreStatus=status;
    private void OpenPage(string path)
    {
        // The path loses its first three characters and gets a language prefix: "/x3/account" with
        // EN opens the base address plus "/en/account"; RU gets no prefix.
        if(preview)return;var prefix=Language=="EN"?"/en":Language=="ZH"?"/zh-cn":"";
        try{Process.Start(new ProcessStartInfo("https://game-portal.example/x3"+prefix+path[3..]){UseShellExecute=true});}
        catch(Exception ex){OmegaDiagnosticJournal.Record(DiagnosticOperation.OpenWebsite,ex);MessageBox.Show(this,T("failed")+"\n"+ex.Message,Text);} 
    }
    /// <summary>
    /// Shows settings modally with the window dimmed; on OK it applies the returned preferences,
    /// lays out again and can queue an update.
    /// </summary>
    private void OpenSettings()
    {
        if(busy)return; modal=true;Invalidate();
        using var dialog=new X3SettingsForm(core,preferences,preview); dialog.ScaleTo(ScaleFactor); dialog.StartPosition=FormStartPosition.CenterParent;
        try
        {
            if(dialog.ShowDialog(this)==DialogResult.OK)
            {
                // Setting remember.Checked runs its handler, which can uncheck remember password
                // and save preferences.
                preferences=dialog.Result;LauncherWindowLayout.Apply(this,DesignSize,true,preferences.CompactLauncher);ApplyLayout();remember.Checked=preferences.RememberLogin;ApplyLanguage();
                // A new install root or changed appearance clears ready, so Play must run an
                // update first.
                if(dialog.RootChanged || dialog.AppearanceChanged){ready=false;statusKey="verify";progress=0;}
            }
        } finally {modal=false;Invalidate();}
        // An update runs when a verify was asked for, or on OK after an appearance change; it is
        // appearance-only only when appearance changed with no verify request and no root change.
        if(dialog.RequestVerify || (dialog.DialogResult==DialogResult.OK && dialog.AppearanceChanged))
            _=UpdateAsync(!dialog.RequestVerify && !dialog.RootChanged && dialog.AppearanceChanged);
    }
    /// <summary>
    /// Draws the form background and then its children into one bitmap, saved to the given path.
    /// </summary>
    internal void RenderTo(string path) { using var bitmap=new Bitmap(ClientSize.Width,ClientSize.Height); DrawToBitmap(bitmap,ClientRectangle); this.DrawChildrenTo(bitmap); bitmap.Save(path); }
    /// <summary>
    /// Finds the smallest rectangle holding every pixel with alpha above 100 and red, green and
    /// blue all above 70; reads each pixel one by one, so its cost grows with the logo's area.
    /// </summary>
    private static Rectangle ContentBounds(Bitmap image)
    {
        int left=image.Width,top=image.Height,right=0,bottom=0;
        for(int y=0;y<image.Height;y++)for(int x=0;x<image.Width;x++)
        {
            var c=image.GetPixel(x,y);
            if(c.A>100 && c.R>70 && c.G>70 && c.B>70){left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x);bottom=Math.Max(bottom,y);}
        }
        return Rectangle.FromLTRB(left,top,right+1,bottom+1);
    }
    /// <summary>
    /// owning is decided before base.Dispose marks the form disposed; the fonts are released only
    /// after base.Dispose, because child controls still point at them until then.
    /// </summary>
    protected override void Dispose(bool disposing){var owning=disposing&&!IsDisposed;if(owning){languageMenu?.Dispose();languageMenu=null;core.StatusChanged-=OnCoreStatus;statusTimer.Dispose();lifetime.Cancel();lifetime.Dispose();background?.Dispose();logo?.Dispose();}base.Dispose(disposing);if(owning){foreach(var f in ownedFonts.Values)f.Dispose();ownedFonts.Clear();}}
}
