/*
 * Runs a borderless remote-desktop window that can share this machine and view another one through
 * a relay server reached by PeerClient. NetworkLoop keeps a single connection alive and reconnects
 * after each drop. Server messages are marshalled to the UI thread and dispatched by
 * HandleMessage, which sets the session state (session, role, control, busy). Capture, rendering,
 * input and Cleanup all read that state. As host, a background task captures and sends frames and
 * incoming input is applied. As viewer, the latest received frame is decoded on a 60 ms timer into
 * a ViewerWindow. The remaining methods build, lay out and theme the shell, keep recent peers,
 * check for updates and expose internal preview and verify hooks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace QuariRia;
internal sealed class MainWindow:Form
{
    /// <summary>
    /// ReleaseCapture and SendMessage are used together in the top bar's MouseDown handler so that
    /// Windows performs the window drag.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr wparam,IntPtr lparam);
    /// <summary>
    /// Binds SendMessageW with a string lParam so a text box can receive a cue-banner string
    /// (EM_SETCUEBANNER, sent as 0x1501 below).
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SendMessageW",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SetCue(IntPtr handle,int message,IntPtr wparam,string text);
    /// <summary>
    /// shutdown is cancelled in FormClosing, which ends the reconnect delay and the first update
    /// wait. Field(true) makes the identity and secret boxes read-only.
    /// </summary>
    readonly Settings settings;readonly CancellationTokenSource shutdown=new();readonly TextBox identity=Field(true);
    readonly TextBox temporary=Field(true);readonly TextBox target=Field(false);readonly TextBox password=Field(false);
    readonly TextBox permanent=Field(true);readonly Label status=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,AutoEllipsis=true};readonly Button connect=Button("اتصال");
    readonly Button stop=Button("قطع اتصال");readonly Button copyPermanent=Button("کپی رمز دسترسی دائمی");
    readonly CheckBox unattended=new(){Text="دسترسی بدون حضور کاربر",AutoSize=true};
    readonly CheckBox startup=new(){Text="اجرای خودکار پس از ورود به ویندوز",AutoSize=true};
    /// <summary>
    /// heartbeat sends a ping every 5 s and also enforces the idle timeout. rendering drains
    /// pendingFrame every 60 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer heartbeat=new(){Interval=5000};readonly System.Windows.Forms.Timer rendering=new(){Interval=60};
    /// <summary>
    /// An empty session means no active session. busy blocks new connect attempts while a request
    /// or session is pending. initializing suppresses the checkbox handlers while the code changes
    /// their values itself.
    /// </summary>
    PeerClient? client;string session="",role="",pendingRequest="";bool control,closing,busy,initializing=true;
    /// <summary>
    /// pendingFrame is written by the PeerClient Frame callback without marshalling and taken by
    /// RenderFrame with Interlocked.Exchange, so only the newest undrawn frame is kept. lastMessage
    /// feeds the heartbeat timeout.
    /// </summary>
    CancellationTokenSource? capturing;byte[]? pendingFrame;DateTime lastMessage=DateTime.UtcNow;
    ViewerWindow? viewer;Form? sharing,prompt;
    /// <summary>
    /// These controls are assigned in BuildShell and its helpers; null! only silences nullable
    /// warnings until then.
    /// </summary>
    bool light;int page;Panel topbar=null!,rail=null!,content=null!,accessPage=null!;MelvazaPanel card=null!,idCard=null!,inputCard=null!,notice=null!;
    Label heading=null!,subtitle=null!,recentHeading=null!,countLabel=null!,emptyText=null!,emptyIcon=null!,version=null!,noticeText=null!;
    MelvazaPanel countBadge=null!,searchCard=null!;MelvazaButton gridView=null!,listView=null!;TextBox recentSearch=null!;bool listMode;MelvazaButton theme=null!;
    readonly List<MelvazaButton> navigation=[];readonly List<string> recentIds=[];FlowLayoutPanel recentCards=null!;
    /// <summary>
    /// 21,600,000 ms is a six-hour period between automatic update checks.
    /// </summary>
    MelvazaButton updateButton=null!;Label updateStatus=null!;readonly System.Windows.Forms.Timer updateTimer=new(){Interval=21_600_000};
    UpdateInfo? availableUpdate;bool checkingUpdate;
    /// <summary>
    /// initializing becomes false only after BuildShell, so checkbox values loaded from settings
    /// cannot trigger ChangeAccess or ChangeStartup. Passing network=false gives a UI-only preview:
    /// Shown then starts no timers, hotkey or connection.
    /// </summary>
    public MainWindow(Settings settings,bool network=true){this.settings=settings;BuildShell();initializing=false;
        if(!network)status.Text="پیش‌نمایش رابط — بدون اتصال به سرور";
        connect.Click+=async(_,_)=>await ConnectRemote();stop.Click+=async(_,_)=>await StopRemote();
        unattended.CheckedChanged+=async(_,_)=>await ChangeAccess();startup.CheckedChanged+=(_,_)=>ChangeStartup();
        // This work runs on Shown because the hotkey needs a window handle. Hotkey id 1 is the id
        // WndProc checks for WM_HOTKEY, and modifier value 3 goes with the Ctrl + Alt + F12 label
        // on the access page.
        Shown+=(_,_)=>{if(network){Desktop.RegisterHotKey(Handle,1,3u,(uint)Keys.F12);heartbeat.Start();rendering.Start();NetworkLoop();StartUpdates();}};
        // If no message has arrived for more than 25 s, the client is disposed and the session
        // cleaned up. Otherwise a ping is sent. Example: the last message at t=0 is followed by
        // pings on ticks up to t=25; the tick at t=30 exceeds the limit and drops the client.
        heartbeat.Tick+=async(_,_)=>{if(client?.Open==true){if((DateTime.UtcNow-lastMessage).TotalSeconds>25){client.Dispose();Cleanup();return;}await Send(Data.Packet("ping"));}};
        rendering.Tick+=(_,_)=>RenderFrame();
        // closing is set first so that Ui, NetworkLoop, Send and Cleanup stop touching controls
        // that are being torn down.
        FormClosing+=(_,_)=>{closing=true;shutdown.Cancel();heartbeat.Stop();rendering.Stop();updateTimer.Stop();updateTimer.Dispose();Cleanup();client?.Dispose();Desktop.UnregisterHotKey(Handle,1);};
    }
    static TextBox Field(bool readOnly)=>new(){ReadOnly=readOnly,Dock=DockStyle.Top,RightToLeft=RightToLeft.No,TextAlign=HorizontalAlignment.Left,Font=new("Segoe UI",12),BackColor=Color.FromArgb(43,44,48),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,Margin=new(3,3,3,8)};
    /// <summary>
    /// Returns a MelvazaButton typed as Button; BuildShell later casts connect back to set Accent.
    /// </summary>
    static Button Button(string text)=>new MelvazaButton(){Text=text,Height=37,Dock=DockStyle.Top,BackColor=Color.FromArgb(235,67,35),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Margin=new(3,5,3,5)};
    static Label Caption(string text)=>new(){Text=text,AutoSize=true,Margin=new(3,6,3,3)};
    static GroupBox Group(string title)=>new(){Text=title,Dock=DockStyle.Fill,ForeColor=Color.WhiteSmoke,Padding=new(14,20,14,12),Margin=new(6)};
    static TableLayoutPanel Stack()=>new(){Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,GrowStyle=TableLayoutPanelGrowStyle.AddRows};
    /// <summary>
    /// Places the control in a new row by post-incrementing RowCount, so the panel grows one row
    /// per call.
    /// </summary>
    static void Add(TableLayoutPanel panel,Control control){control.Anchor=AnchorStyles.Left|AnchorStyles.Right;panel.Controls.Add(control,0,panel.RowCount++);}
    static void Website()=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.maker.example/"){UseShellExecute=true});
    /// <summary>
    /// Empty text is skipped. Clipboard.SetText can throw when the clipboard is busy, so the
    /// failure is shown in the status line instead.
    /// </summary>
    void Copy(string text){try{if(!string.IsNullOrEmpty(text))Clipboard.SetText(text);}catch{status.Text="کپی در کلیپ‌بورد ممکن نشد.";}}
    /// <summary>
    /// Posts the action to the UI thread with BeginInvoke. Nothing is posted once the form is
    /// closing, disposed or without a handle. InvalidOperationException covers a handle that is
    /// destroyed between the check and the call.
    /// </summary>
    void Ui(Action action){if(!closing&&!IsDisposed&&IsHandleCreated){try{BeginInvoke(action);}catch(InvalidOperationException){}}}
    protected override void WndProc(ref Message m){
        // On WM_NCHITTEST (0x0084) the screen point packed in LParam is unpacked, with short casts
        // keeping negative coordinates on monitors left of or above the primary. Points within 6
        // px of an edge are then classified.
        if(m.Msg==0x0084&&WindowState==FormWindowState.Normal){Point c=PointToClient(new((short)(m.LParam.ToInt64()&0xFFFF),(short)((m.LParam.ToInt64()>>16)&0xFFFF)));const int b=6;bool l=c.X<b,r=c.X>=ClientSize.Width-b,t=c.Y<b,bo=c.Y>=ClientSize.Height-b;
            // The codes are the Win32 hit-test values: 12 top, 13 top-left, 14 top-right, 15
            // bottom, 16 bottom-left, 17 bottom-right, 10 left, 11 right. Example: client point
            // (2,300) in a 1120x720 window gives l=true with t and bo false, so 10 (resize left).
            // Code 0 falls through to the default handling.
            int code=t?l?13:r?14:12:bo?l?16:r?17:15:l?10:r?11:0;if(code!=0){m.Result=(IntPtr)code;return;}}
        // WM_HOTKEY (0x0312) with id 1 is the emergency stop. StopRemote runs without being
        // awaited because WndProc is synchronous.
        if(m.Msg==0x0312&&m.WParam.ToInt32()==1)StopRemote();
        base.WndProc(ref m);
    }
    /// <summary>
    /// Each pass creates a new PeerClient and makes it current. Every event handler compares
    /// against that instance with ReferenceEquals, so late events from a replaced client are
    /// ignored.
    /// </summary>
    async void NetworkLoop(){while(!closing){PeerClient current=new();client=current;var ended=new TaskCompletionSource<bool>();
        current.Message+=p=>Ui(()=>{if(ReferenceEquals(client,current))HandleMessage(p);});
        // This handler runs without marshalling and only stamps lastMessage and swaps in the
        // frame. A frame that has not yet been rendered is replaced.
        current.Frame+=frame=>{if(ReferenceEquals(client,current)){lastMessage=DateTime.UtcNow;Interlocked.Exchange(ref pendingFrame,frame);}};
        // Completing ended lets the loop move on to the retry delay. The UI reset is posted
        // separately and clears the shown id and temporary secret, which stay invalid until the
        // next registration.
        current.Closed+=()=>{ended.TrySetResult(true);Ui(()=>{if(ReferenceEquals(client,current)){Cleanup();connect.Enabled=false;identity.Clear();temporary.Clear();status.Text="ارتباط قطع شد؛ تلاش برای اتصال مجدد…";}});};
        // After a successful Connect the loop waits on ended until Closed fires. A failed connect
        // cleans up and reports the error, and finally disposes that client either way.
        try{status.Text="در حال اتصال به سرور مستقل…";await current.Connect(new Uri(Program.Server),settings.Device,Environment.MachineName);lastMessage=DateTime.UtcNow;await ended.Task;}catch(Exception){if(!closing){Cleanup();status.Text="سرور در دسترس نیست؛ تلاش مجدد…";}}finally{current.Dispose();}
        if(closing)break;
        // There is a 4-second pause between attempts; cancelling shutdown ends the loop instead of
        // retrying.
        try{await Task.Delay(4000,shutdown.Token);}catch(OperationCanceledException){break;}}}
    /// <summary>
    /// client is read once so a reconnect in between cannot redirect the packet. A send failure
    /// disposes that particular client and resets the session.
    /// </summary>
    async Task Send(Dictionary<string,object?> p){var current=client;if(current==null||!current.Open)return;try{await current.Send(p);}catch(Exception){current.Dispose();if(!closing){Cleanup();status.Text="ارتباط قطع شد.";}}}
    /// <summary>
    /// Sends the server the current unattended setting; the access key is sent only while
    /// unattended access is enabled and is empty otherwise.
    /// </summary>
    async Task ConfigureAccess(){var packet=Data.Packet("access");packet["enabled"]=settings.Unattended;packet["key"]=settings.Unattended?settings.AccessKey:"";await Send(packet);}
    async Task ChangeAccess()
    {
        // Programmatic changes to the checkbox return here because initializing is set around
        // them.
        if(initializing)return;bool enabling=unattended.Checked;
        // The confirmation dialog defaults to the second button (No), so only an explicit Yes
        // enables unattended access. Declining flips the checkbox back inside an initializing
        // guard so this method does not run again.
        if(enabling&&MessageBox.Show(this,"دارندهٔ رمز دائمی می‌تواند بدون تأیید مجدد صفحه را ببیند و سیستم را کنترل کند. فعال شود؟","دسترسی بدون حضور",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
        {
            initializing=true;unattended.Checked=false;initializing=false;return;
        }
        // Any session is stopped before the key changes. Enabling generates a fresh key and
        // disabling clears it, which is why turning the option off and on again rotates the
        // permanent key.
        await StopRemote();settings.Unattended=enabling;settings.AccessKey=enabling?Data.RandomHex(16):"";
        // If saving fails, unattended access is rolled back to off in memory so the server is not
        // given a key that was not persisted.
        try{settings.Save();}catch(Exception){settings.Unattended=false;settings.AccessKey="";status.Text="ذخیرهٔ امن تنظیمات ممکن نشد؛ دسترسی دائمی غیرفعال است.";}
        // The checkbox is re-synced from settings under the guard, because the save failure above
        // may have changed the outcome.
        initializing=true;unattended.Checked=settings.Unattended;initializing=false;permanent.Text=settings.AccessKey;
        copyPermanent.Enabled=settings.Unattended;await ConfigureAccess();
    }
    /// <summary>
    /// Writes the quoted executable path to the current user's Run key, so paths with spaces still
    /// launch. DeleteValue with false does not throw when the value is already absent.
    /// </summary>
    void ChangeStartup(){if(initializing)return;try{using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if(startup.Checked)key?.SetValue("QuariRiaIndependent","\""+Application.ExecutablePath+"\"");else key?.DeleteValue("QuariRiaIndependent",false);}
    catch(Exception){status.Text="تنظیم اجرای خودکار ذخیره نشد.";}}
    async Task ConnectRemote()
    {
        // The target id is normalised and must come out as exactly 9 characters before the
        // password dialog is shown.
        var peer=Data.NormalizeId(target.Text);
        if(peer.Length!=9){status.Text="شناسهٔ ۹ رقمی مقصد را وارد کنید.";target.Focus();return;}
        if(!AskPassword())return;
        // The secret is trimmed, has inner spaces removed and is upper-cased, then the password
        // box is cleared at once. Example: " ab12 cd34 ef56 " becomes "AB12CD34EF56", 12
        // characters, which is accepted. An empty secret asks the host for approval instead.
        var secret=password.Text.Trim().Replace(" ","").ToUpperInvariant();password.Clear();
        if(peer.Length!=9||(secret.Length!=0&&secret.Length!=12&&secret.Length!=32)){status.Text="رمز را خالی بگذارید یا رمز معتبر مقصد را وارد کنید.";return;}
        // busy and the connection are checked again because the state may have changed while the
        // modal dialog was open.
        if(busy||client?.Open!=true)return;busy=true;connect.Enabled=false;stop.Enabled=true;
        var p=Data.Packet("connect");p["id"]=peer;p["secret"]=secret;await Send(p);
    }
    async void HandleMessage(Dictionary<string,object?> p)
    {
        try
        {
            // Every dispatched message counts as activity for the 25-second heartbeat timeout.
            lastMessage=DateTime.UtcNow;
            switch(Data.Text(p,"type"))
            {
                // The server's acknowledgement of the access setting; connect is enabled only when
                // no request or session is pending.
                case "access":connect.Enabled=!busy;status.Text=Data.Flag(p,"enabled")?"آمادهٔ اتصال — دسترسی دائمی فعال است":"آمادهٔ اتصال — اتصال فقط با تأیید شما";break;
                case "waiting":status.Text="منتظر تأیید سیستم مقصد…";break;
                // A registration brings the id and temporary secret. Access is configured after
                // each one so every new connection carries the current unattended setting.
                case "registered":identity.Text=Data.Text(p,"id");temporary.Text=Data.Text(p,"secret");await ConfigureAccess();break;
                case "request":
                    // requestId is captured before any dialog. A request is auto-accepted only
                    // when the server marks it unattended and unattended access is enabled
                    // locally. Otherwise the user is asked.
                    busy=true;stop.Enabled=true;connect.Enabled=false;pendingRequest=Data.Text(p,"request");var requestId=pendingRequest;
                    DialogResult answer=Data.Flag(p,"unattended")&&settings.Unattended?DialogResult.Yes:Consent(Data.Text(p,"peer"),Data.Text(p,"name"));
                    // ShowDialog runs a nested message loop, so Cleanup or a newer request can
                    // change pendingRequest while the dialog is open. In that case this answer is
                    // dropped.
                    if(requestId!=pendingRequest)break;
                    // Control permission equals acceptance: an accepted request always grants
                    // control here, and the host can revoke it later from the sharing window.
                    var r=Data.Packet(answer==DialogResult.Yes?"accept":"reject");r["request"]=requestId;r["control"]=answer==DialogResult.Yes;await Send(r);break;
                case "started":
                    // The session id must be 32 characters and is passed through Data.Hex. A
                    // thrown exception reaches the catch at the end, which tears the session down.
                    pendingRequest="";if(prompt!=null)prompt.Close();session=Data.Text(p,"session");if(session.Length!=32)throw new InvalidOperationException("Session");
                    Data.Hex(session);role=Data.Text(p,"role");control=Data.Flag(p,"control");busy=true;stop.Enabled=true;connect.Enabled=false;
                    // The host role opens the sharing window and starts capture. The viewer role
                    // records the peer and opens a ViewerWindow whose callback sends input tagged
                    // with this session.
                    if(role=="host")
                    {
                        ShowSharing(Data.Text(p,"peer"));StartCapture(session);status.Text=control?"اشتراک فعال — کنترل موس و کیبورد مجاز است":"اشتراک فعال — فقط مشاهده";
                    }
                    else if(role=="viewer")
                    {
                        RememberPeer(Data.Text(p,"peer"));
                        viewer=new ViewerWindow(control,SendInput,()=>StopRemote(),light);viewer.Show(this);status.Text="متصل به \u202A"+Data.Text(p,"peer")+"\u202C";
                    }
                    break;
                case "input":
                    // Input is applied only on the host, only while control is allowed, and only
                    // when the packet names the current session.
                    if(role=="host"&&control&&Data.Text(p,"session")==session)
                    {
                        // If Desktop.Apply throws, the session is stopped rather than left running
                        // with control that does not work.
                        bool invalid=false;try{Desktop.Apply(p);}catch{invalid=true;}
                        if(invalid){await StopRemote();status.Text="کنترل در این صفحهٔ ویندوز ممکن نیست؛ نشست قطع شد.";}
                    }break;
                // When a session ends the server issues a new temporary secret, so a secret that
                // was used cannot connect again.
                case "ended":Cleanup();temporary.Text=Data.Text(p,"secret");status.Text="نشست پایان یافت؛ رمز موقت عوض شد.";break;
                // An error before any session resets the request state so the user can retry.
                // During a session only the message changes.
                case "error":if(session=="")
                    {
                        busy=false;connect.Enabled=true;stop.Enabled=false;
                    }
                    var code=Data.Text(p,"code");status.Text=code=="rate_limit"?"تلاش‌ها زیاد است؛ یک دقیقه صبر کنید.":
                        code=="unavailable"?"مقصد در دسترس نیست یا رمز صحیح نیست.":"درخواست پذیرفته نشد: \u202A"+code+"\u202C";break;
            }
        }
        catch(Exception){Cleanup();if(client!=null)client.Dispose();status.Text="نشست به‌علت خطای ارتباط متوقف شد.";}
    }
    /// <summary>
    /// prompt is stored so Cleanup can close an open consent dialog; finally clears it however the
    /// dialog ends.
    /// </summary>
    DialogResult Consent(string peer,string name){using var dialog=new ConsentWindow(peer,light,Icon,name);prompt=dialog;try{return dialog.ShowDialog(this);}finally{prompt=null;}}
    /// <summary>
    /// Toggling control calls Desktop.Release before control changes, as does Cleanup. Closing the
    /// sharing window while a session is active stops the session.
    /// </summary>
    void ShowSharing(string peer){sharing=new SharingWindow(peer,control,light,Icon,enabled=>{Desktop.Release();control=enabled;status.Text=enabled?"اشتراک فعال — کنترل مجاز است":"اشتراک فعال — فقط مشاهده";},()=>StopRemote());
        sharing.FormClosing+=(_,_)=>{if(session!="")StopRemote();};sharing.Show(this);}
    void StartCapture(string currentSession)
    {
        // Any earlier capture is cancelled first. sender is fixed to the client current at start,
        // so frames are not sent on a later connection.
        capturing?.Cancel();capturing=new CancellationTokenSource();var token=capturing.Token;var sender=client;
        _=Task.Run(async()=>
        {
            try
            {
                while(!token.IsCancellationRequested)
                {
                    // The capture is tied to the session id. Frames larger than 1,048,576 bytes
                    // are skipped rather than sent. The 200 ms delay caps the rate at about five
                    // frames a second, and capture and send time lower it further.
                    byte[] image=Desktop.Capture(currentSession);token.ThrowIfCancellationRequested();
                    if(image.Length<=1048576)await sender!.SendFrame(image);
                    await Task.Delay(200,token);
                }
            }
            catch(OperationCanceledException){}
            catch(Exception){Ui(async()=>{if(session==currentSession){await StopRemote();status.Text="گرفتن تصویر یا ارسال آن ممکن نشد.";}});}
        });
    }
    void RenderFrame()
    {
        // The pending frame is taken and cleared in one atomic step. It is discarded when this
        // window is not an active viewer.
        var frame=Interlocked.Exchange(ref pendingFrame,null);if(frame==null||role!="viewer"||viewer==null||session=="")return;
        // Decoding uses the session id. A null image is skipped, while a decode exception stops
        // the session.
        try{var image=Desktop.Decode(frame,session);if(image!=null)viewer.Display(image);}
        catch{_=StopRemote();status.Text="تصویر نامعتبر؛ نشست متوقف شد.";}
    }
    /// <summary>
    /// Input packets are stamped with the session id and sent only by a viewer that has control.
    /// </summary>
    async void SendInput(Dictionary<string,object?> packet){if(role=="viewer"&&control&&session!=""){packet["session"]=session;await Send(packet);}}
    /// <summary>
    /// Local state is reset before the stop packet is sent; Send does nothing when there is no open
    /// connection.
    /// </summary>
    async Task StopRemote(){Cleanup();await Send(Data.Packet("stop"));}
    /// <summary>
    /// Cleanup can be called repeatedly. Each window field is nulled before Finish or Close, and
    /// session is already empty, so the windows' own close handlers calling back in do not loop.
    /// </summary>
    void Cleanup(){session="";role="";control=false;pendingRequest="";busy=false;capturing?.Cancel();capturing=null;Interlocked.Exchange(ref pendingFrame,null);Desktop.Release();
        if(prompt!=null){Form f=prompt;prompt=null;f.Close();}if(viewer!=null){var v=viewer;viewer=null;v.Finish();}if(sharing!=null){var s=sharing;sharing=null;s.Close();}
        // After cleanup, connect is enabled only while the server connection is open; controls are
        // left alone while the form is closing.
        if(!closing){stop.Enabled=false;connect.Enabled=client?.Open==true;}}
    /// <summary>
    /// This and the next four properties form the light and dark palette that ApplyTheme reads
    /// through the light flag.
    /// </summary>
    Color Surface=>light?Color.White:Color.FromArgb(30,30,30);
    Color Secondary=>light?Color.FromArgb(245,245,245):Color.FromArgb(42,42,42);
    Color Ink=>light?Color.FromArgb(25,25,25):Color.FromArgb(245,245,245);
    Color Brand=>light?Color.FromArgb(255,36,1):Color.FromArgb(255,74,43);
    Color Line=>light?Color.FromArgb(230,230,230):Color.FromArgb(58,58,58);
    Label TextLabel(string text,float size=14,bool bold=false)=>new MelvazaLabel{Text=text,Font=BrandFont.Get(size,bold),AutoSize=false,TextAlign=ContentAlignment.MiddleLeft,RightToLeft=RightToLeft.Yes};
    MelvazaButton ActionButton(string text,Action action,bool accent=false)
    {
        var result=new MelvazaButton{Text=text,Font=BrandFont.Get(15,true),Accent=accent};result.Click+=(_,_)=>action();return result;
    }
    /// <summary>
    /// The label, icon and container all open the website, so a click anywhere on the wordmark
    /// works. The icon sits at the right end of the rectangle.
    /// </summary>
    void Wordmark(Control parent,Rectangle rect)
    {
        var box=new Panel{Bounds=rect,Anchor=AnchorStyles.Top|AnchorStyles.Right,Cursor=Cursors.Hand};
        var icon=new PictureBox{Image=Icon.ToBitmap(),Bounds=new(rect.Width-30,4,24,24),SizeMode=PictureBoxSizeMode.Zoom,Cursor=Cursors.Hand};
        var word=TextLabel("میزکار راه دور",16,true);word.SetBounds(0,0,rect.Width-35,32);word.Cursor=Cursors.Hand;
        word.Click+=(_,_)=>Website();icon.Click+=(_,_)=>Website();box.Click+=(_,_)=>Website();box.Controls.Add(word);box.Controls.Add(icon);parent.Controls.Add(box);
    }
    /// <summary>
    /// Builds the borderless shell, the connect card, the recent-hosts area, the access page and
    /// the status line, then lays out and shows page 0.
    /// </summary>
    void BuildShell()
    {
        Text="میزکار راه دور";ClientSize=new(1120,720);
        MinimumSize=new(800,620);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.None;
        Font=BrandFont.Get(14);RightToLeft=RightToLeft.No;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;DoubleBuffered=true;
        topbar=new(){Dock=DockStyle.Top,Height=34};rail=new(){Dock=DockStyle.Right,Width=220,Padding=new(12,16,12,12)};
        content=new(){Dock=DockStyle.Fill};
        // Docked controls are laid out starting from the last one added, so topbar takes the full
        // width first, rail takes the right side below it, and content fills the rest.
        Controls.Add(content);Controls.Add(rail);Controls.Add(topbar);
        // ReleaseCapture followed by WM_NCLBUTTONDOWN (0x00A1) with HTCAPTION (2) makes Windows
        // drag the window as if its title bar were pressed.
        topbar.MouseDown+=(_,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0x00A1,(IntPtr)2,IntPtr.Zero);}};
        topbar.DoubleClick+=(_,_)=>ToggleMaximize();
        var close=new WindowCaptionButton("close","بستن",()=>Close()){Location=Point.Empty};
        var maximize=new WindowCaptionButton("maximize","بزرگ‌نمایی پنجره",ToggleMaximize){Location=new(46,0)};
        var minimize=new WindowCaptionButton("minimize","کوچک کردن",()=>WindowState=FormWindowState.Minimized){Location=new(92,0)};
        Resize+=(_,_)=>{maximize.Glyph=WindowState==FormWindowState.Maximized?"restore":"maximize";maximize.Invalidate();};
        topbar.Controls.Add(close);topbar.Controls.Add(maximize);topbar.Controls.Add(minimize);
        // Positions are measured from the initial 1120-pixel width and anchored right, so they
        // follow the right edge when the window is resized.
        Wordmark(topbar,new(ClientSize.Width-155,0,149,32));
        var home=ActionButton("صفحه اصلی",()=>Navigate(0));home.IconGlyph="home";home.SetBounds(ClientSize.Width-312,1,150,32);home.Anchor=AnchorStyles.Top|AnchorStyles.Right;topbar.Controls.Add(home);
        var appearance=ActionButton("تنظیمات",()=>Navigate(2));appearance.IconGlyph="settings";appearance.SetBounds(ClientSize.Width-428,1,110,32);appearance.Anchor=AnchorStyles.Top|AnchorStyles.Right;topbar.Controls.Add(appearance);

        var names=new[]{"اتصال","دفترچه آدرس","تنظیمات"};var icons=new[]{"link","book","settings"};
        // index copies i so that each navigation lambda captures its own page number.
        for(int i=0;i<names.Length;i++){int index=i;var b=ActionButton(names[i],()=>Navigate(index));b.IconGlyph=icons[i];b.SetBounds(12,16+i*46,196,40);rail.Controls.Add(b);navigation.Add(b);}
        light=settings.Light;
        // The theme toggle persists the choice before restyling.
        theme=ActionButton("تم روشن",()=>{light=!light;settings.Light=light;SaveAppearance();ApplyTheme();});theme.SetBounds(12,158,196,40);rail.Controls.Add(theme);
        var line=new Panel{Bounds=new(16,214,188,1),Tag="line"};rail.Controls.Add(line);
        version=TextLabel("نسخهٔ "+Application.ProductVersion,12);version.SetBounds(14,224,192,25);rail.Controls.Add(version);
        var access=ActionButton("دسترسی به این سیستم",()=>Navigate(2));access.SetBounds(12,261,196,42);rail.Controls.Add(access);
        BuildUpdates();
        // Controls[^1] is the container Wordmark has just added; anchoring it to the bottom keeps
        // it pinned as the rail grows.
        Wordmark(rail,new(25,rail.Height-52,170,34));rail.Controls[^1].Anchor=AnchorStyles.Bottom|AnchorStyles.Right;

        card=new MelvazaPanel();content.Controls.Add(card);
        heading=TextLabel("اتصال به میزبان",19,true);subtitle=TextLabel("شناسهٔ میزبان مقصد را وارد کنید تا نشست برقرار شود.",14,true);
        card.Controls.Add(heading);card.Controls.Add(subtitle);
        // identity is taken out of Field's docked, bordered style and shown large and centred
        // inside the id card.
        idCard=new(){Radius=11};card.Controls.Add(idCard);identity.Dock=DockStyle.None;identity.BorderStyle=BorderStyle.None;identity.Font=BrandFont.Get(22,true);identity.TextAlign=HorizontalAlignment.Center;identity.TabStop=false;idCard.Controls.Add(identity);
        var idCopy=ActionButton("کپی شناسه",()=>Copy(identity.Text));idCopy.SetBounds(8,8,82,32);idCopy.Font=BrandFont.Get(11,true);idCard.Controls.Add(idCopy);
        inputCard=new(){Radius=11};card.Controls.Add(inputCard);target.Dock=DockStyle.None;target.BorderStyle=BorderStyle.None;target.Font=BrandFont.Get(16);target.AccessibleName="شناسه میزبان";target.MaxLength=32;inputCard.Controls.Add(target);
        target.GotFocus+=(_,_)=>{inputCard.Line=Brand;inputCard.Invalidate();};target.LostFocus+=(_,_)=>{inputCard.Line=Line;inputCard.Invalidate();};
        // Enter starts a connection, and SuppressKeyPress keeps the key out of the text box.
        target.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await ConnectRemote();}};
        connect.Dock=DockStyle.None;connect.Font=BrandFont.Get(15,true);((MelvazaButton)connect).Accent=true;connect.Enabled=false;card.Controls.Add(connect);
        // stop is visible only while it is enabled.
        stop.Dock=DockStyle.None;stop.Font=BrandFont.Get(12,true);stop.Enabled=false;stop.Visible=false;content.Controls.Add(stop);stop.EnabledChanged+=(_,_)=>stop.Visible=stop.Enabled;
        recentHeading=TextLabel("میزبان‌های اخیر",17,true);content.Controls.Add(recentHeading);
        countBadge=new(){Radius=14,Padding=new(7,2,7,2)};content.Controls.Add(countBadge);
        countLabel=TextLabel("۰ مورد",12,true);countLabel.TextAlign=ContentAlignment.MiddleCenter;countLabel.Dock=DockStyle.Fill;countBadge.Controls.Add(countLabel);
        gridView=ActionButton("▦",()=>{listMode=false;BuildRecentCards();ApplyTheme();});gridView.AccessibleName="نمایش شبکه‌ای";content.Controls.Add(gridView);
        listView=ActionButton("☰",()=>{listMode=true;BuildRecentCards();ApplyTheme();});listView.AccessibleName="نمایش فهرستی";content.Controls.Add(listView);
        gridView.Text="";listView.Text="";gridView.IconGlyph="grid";listView.IconGlyph="list";
        searchCard=new(){Radius=10};content.Controls.Add(searchCard);
        // The cue banner needs a window handle, so it is sent on HandleCreated. Each text change
        // rebuilds and restyles the filtered cards.
        recentSearch=Field(false);recentSearch.Dock=DockStyle.None;recentSearch.BorderStyle=BorderStyle.None;recentSearch.Font=BrandFont.Get(14);recentSearch.AccessibleName="جستجوی شناسه میزبان";recentSearch.HandleCreated+=(_,_)=>SetCue(recentSearch.Handle,0x1501,IntPtr.Zero,"جستجوی شناسه");recentSearch.TextChanged+=(_,_)=>{BuildRecentCards();ApplyTheme();};searchCard.Controls.Add(recentSearch);
        emptyIcon=new EmptyStateIcon();content.Controls.Add(emptyIcon);
        emptyText=TextLabel("اوه، هیچ جلسهٔ اخیری وجود ندارد!\nزمان برنامه‌ریزی جلسهٔ جدید است",15);emptyText.TextAlign=ContentAlignment.MiddleCenter;content.Controls.Add(emptyText);
        recentCards=new(){AutoScroll=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};content.Controls.Add(recentCards);
        notice=new(){Radius=13};noticeText=TextLabel("ⓘ   برای دسترسی بدون حضور، برنامه باید روی مقصد باز باشد.",12);notice.Controls.Add(noticeText);content.Controls.Add(notice);
        status.RightToLeft=RightToLeft.Yes;status.TextAlign=ContentAlignment.MiddleLeft;status.Dock=DockStyle.None;status.Font=BrandFont.Get(12);status.Text="در حال اتصال به سرور…";content.Controls.Add(status);
        // The access page must exist before LayoutShell runs, because LayoutShell sets its bounds.
        BuildAccessPage();Resize+=(_,_)=>LayoutShell();
        recentIds.AddRange(settings.Recent);
        BuildRecentCards();LayoutShell();Navigate(0);
    }
    /// <summary>
    /// MaximizedBounds is set to the monitor's working area so the borderless window does not cover
    /// the taskbar when maximised.
    /// </summary>
    void ToggleMaximize(){MaximizedBounds=Screen.FromControl(this).WorkingArea;WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;}
    void LayoutShell()
    {
        // The null check covers Resize events raised before BuildShell finishes. Content smaller
        // than 400 pixels in either direction is left unchanged.
        if(card==null)return;int width=content.ClientSize.Width,height=content.ClientSize.Height;if(width<400||height<400)return;
        // Below 700 px the id card and the input row stack vertically on a taller card. Example at
        // width 1000: cardWidth is 900, half is 444, idCard starts at x=478 with width 444, and
        // inputCard starts at 120 with width 346.
        bool compact=width<700;card.SetBounds(28,26,width-56,compact?218:170);heading.SetBounds(22,17,card.Width-44,29);subtitle.SetBounds(22,47,card.Width-44,25);int cardWidth=card.Width-44;
        if(compact){idCard.SetBounds(22,86,cardWidth,48);inputCard.SetBounds(120,150,cardWidth-98,44);connect.SetBounds(22,150,86,44);}
        else{int half=(cardWidth-12)/2;idCard.SetBounds(22+half+12,86,half,48);inputCard.SetBounds(120,88,half-98,44);connect.SetBounds(22,88,86,44);}
        identity.SetBounds(94,7,Math.Max(70,idCard.Width-104),34);target.SetBounds(12,8,inputCard.Width-24,28);
        // The empty state is centred between the recent header and the notice. Example: height 694
        // with the wide card gives recentY=222 and center=(222+46+694-126)/2=418.
        int recentY=card.Bottom+26;recentHeading.SetBounds(width-200,recentY,172,34);countBadge.SetBounds(width-266,recentY+3,58,28);gridView.SetBounds(28,recentY,32,32);listView.SetBounds(64,recentY,32,32);searchCard.SetBounds(104,recentY,Math.Max(100,Math.Min(180,width-390)),32);recentSearch.SetBounds(10,7,searchCard.Width-20,20);stop.SetBounds(28,height-41,110,32);int center=(recentY+46+height-126)/2;emptyIcon.SetBounds(width/2-40,center-55,80,58);emptyText.SetBounds(width/2-210,center+3,420,64);
        // The card area's height has a 50-pixel minimum; with the example above it is
        // 694-222-175=297.
        recentCards.SetBounds(28,recentY+48,width-56,Math.Max(50,height-recentY-175));
        // In list mode the existing cards and their children are widened in place instead of being
        // rebuilt on every resize.
        if(listMode)foreach(Control c in recentCards.Controls){c.Width=Math.Max(220,recentCards.Width-28);foreach(Control child in c.Controls)child.Width=c.Width-24;}
        notice.SetBounds(28,height-112,width-56,64);noticeText.SetBounds(14,8,notice.Width-28,48);status.SetBounds(150,height-40,width-178,28);
        accessPage.SetBounds(28,26,width-56,height-80);
    }
    void BuildAccessPage()
    {
        // The access page lives in the same content panel as the connect controls and is shown or
        // hidden by Navigate.
        accessPage=new MelvazaPanel{Visible=false,AutoScroll=true,Padding=new(1)};content.Controls.Add(accessPage);
        var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RightToLeft=RightToLeft.Yes,Padding=new(20)};accessPage.Controls.Add(panel);
        Add(panel,TextLabel("دسترسی به این سیستم",19,true));panel.Controls[0].Height=38;Add(panel,TextLabel("رمز موقت — اتصال با تأیید شما",14));panel.Controls[1].Height=30;
        temporary.Font=BrandFont.Get(18);Add(panel,AccessField(temporary));
        var copyBoth=ActionButton("کپی شناسه و رمز موقت",()=>Copy(identity.Text+"\r\n"+temporary.Text));copyBoth.Height=40;copyBoth.Tag="secondary";Add(panel,copyBoth);
        // permanent masks the key. The copy button below copies settings.AccessKey rather than the
        // text box contents.
        unattended.Checked=settings.Unattended;unattended.Font=BrandFont.Get(14);Add(panel,unattended);permanent.UseSystemPasswordChar=true;permanent.Text=settings.AccessKey;Add(panel,AccessField(permanent));
        copyPermanent.Enabled=settings.Unattended;copyPermanent.Font=BrandFont.Get(14);copyPermanent.Tag="secondary";copyPermanent.Click+=(_,_)=>Copy(settings.AccessKey);Add(panel,copyPermanent);
        // The startup checkbox reflects whether the Run value exists; ChangeStartup is not yet
        // attached at this point.
        using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))startup.Checked=key?.GetValue("QuariRiaIndependent")!=null;
        startup.Font=BrandFont.Get(14);Add(panel,startup);
        var warning=TextLabel("رمز دائمی را فقط به فرد مجاز بدهید.\nبرای تغییر رمز، دسترسی بدون حضور را خاموش و دوباره روشن کنید.",13);warning.Height=65;Add(panel,warning);
        var attention=TextLabel("میان‌بر توقف اضطراری",13);attention.Height=26;Add(panel,attention);
        var hotkey=TextLabel("Ctrl + Alt + F12",14,true);hotkey.RightToLeft=RightToLeft.No;hotkey.TextAlign=ContentAlignment.MiddleCenter;hotkey.Height=30;Add(panel,hotkey);
        var limits=TextLabel("این نسخه هنوز رمزنگاری سرتاسری ندارد و امکان کنترل صفحهٔ قفل یا پنجرهٔ تأیید دسترسی مدیر را فراهم نمی‌کند.",13);limits.Height=62;Add(panel,limits);
    }
    Control AccessField(TextBox field){var panel=new MelvazaPanel{Height=48,Padding=new(12,10,12,8),Margin=new(3,3,3,12),Tag="secondary"};field.BorderStyle=BorderStyle.None;field.Dock=DockStyle.Fill;panel.Controls.Add(field);return panel;}
    void Navigate(int index)
    {
        // Page 2 shows only the access page. Pages 0 and 1 share the same connect and recent
        // controls and differ only in their texts.
        page=index;accessPage.Visible=index==2;card.Visible=!(index==2);recentHeading.Visible=!(index==2);countBadge.Visible=!(index==2);gridView.Visible=!(index==2);listView.Visible=!(index==2);searchCard.Visible=!(index==2);emptyIcon.Visible=!(index==2);emptyText.Visible=!(index==2);recentCards.Visible=!(index==2);notice.Visible=!(index==2);
        if(index==1){recentHeading.Text="دفترچه آدرس";emptyText.Text="هنوز میزبانی ثبت نشده است.\nمیزبان‌ها پس از اتصال موفق در این فهرست نمایش داده می‌شوند.";}
        else{recentHeading.Text="میزبان‌های اخیر";emptyText.Text="اوه، هیچ جلسهٔ اخیری وجود ندارد!\nزمان برنامه‌ریزی جلسهٔ جدید است";}
        // Visibility is first set from the unfiltered list; BuildRecentCards then recomputes it
        // with the search filter applied.
        if(index!=2){emptyText.Visible=emptyIcon.Visible=recentIds.Count==0;recentCards.Visible=recentIds.Count>0;}
        if(index==2)accessPage.BringToFront();BuildRecentCards();ApplyTheme();
    }
    /// <summary>
    /// Style applies default colours to the whole tree recursively, and the lines after it override
    /// specific controls, so that order must be kept.
    /// </summary>
    void ApplyTheme()
    {
        BackColor=Surface;
        void Style(Control c)
        {
            c.BackColor=Surface;c.ForeColor=Ink;
            if(c is MelvazaPanel p)p.Line=Line;
            if(c is MelvazaButton b)
            {
                c.BackColor=b.Accent?Brand:Surface;c.ForeColor=b.Accent?Color.White:Ink;
            }
            if(c is TextBox)c.BackColor=Secondary;
            // Controls tagged "secondary" use the secondary surface colour; the rail loop uses the
            // "line" tag for the divider.
            if((string)c.Tag!=null&&(string)c.Tag=="secondary")c.BackColor=Secondary;
            foreach(Control child in c.Controls)Style(child);
        }
        Style(this);topbar.BackColor=light?Color.FromArgb(250,250,250):Color.FromArgb(36,37,42);foreach(Control c in topbar.Controls){c.BackColor=topbar.BackColor;foreach(Control x in c.Controls)x.BackColor=topbar.BackColor;}
        rail.BackColor=Secondary;foreach(Control c in rail.Controls){c.BackColor=Secondary;foreach(Control x in c.Controls)x.BackColor=Secondary;
            if((string)c.Tag!=null&&(string)c.Tag=="line")c.BackColor=Line;}
        // The navigation button for the current page is drawn in the brand colour.
        for(int i=0;i<navigation.Count;i++){navigation[i].BackColor=i==page?Brand:Secondary;navigation[i].ForeColor=i==page?Color.White:Ink;}
        updateButton.BackColor=updateButton.Accent?Brand:Secondary;updateButton.ForeColor=updateButton.Accent?Color.White:Ink;
        theme.Text=light?"تم تیره":"تم روشن";theme.IconGlyph=light?"moon":"sun";theme.ForeColor=Ink;theme.IconSize=22;theme.AccessibleName=theme.Text;theme.Invalidate();version.ForeColor=Brand;subtitle.ForeColor=Brand;
        idCard.BackColor=Secondary;identity.ForeColor=Brand;identity.BackColor=Secondary;foreach(Control c in idCard.Controls){c.BackColor=Secondary;c.ForeColor=Brand;}target.BackColor=Surface;countBadge.BackColor=countLabel.BackColor=Secondary;recentSearch.BackColor=Surface;gridView.BackColor=listMode?Surface:Secondary;listView.BackColor=listMode?Secondary:Surface;gridView.ForeColor=listMode?Ink:Brand;listView.ForeColor=listMode?Brand:Ink;inputCard.Line=target.Focused?Brand:Line;
        notice.BackColor=light?Color.FromArgb(255,244,239):Color.FromArgb(60,27,19);notice.Line=Brand;noticeText.BackColor=notice.BackColor;emptyText.ForeColor=emptyIcon.ForeColor=light?Color.DimGray:Color.Silver;status.ForeColor=Ink;Invalidate(true);
    }
    bool AskPassword()
    {
        // The same busy and connection checks as ConnectRemote are made before the dialog opens.
        // The method returns true only on OK and hands the text over through the hidden password
        // field.
        if(busy||client?.Open!=true)return false;using var dialog=new Form{Text="اتصال به میزبان",ClientSize=new(440,210),Font=Font,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Surface,ForeColor=Ink,RightToLeft=RightToLeft.Yes};
        var label=TextLabel("رمز مقصد (اختیاری؛ بدون رمز با تأیید میزبان)",14,true);label.SetBounds(20,20,400,35);dialog.Controls.Add(label);
        // MaxLength 64 leaves room for spacing that ConnectRemote strips out before checking the
        // length.
        var field=Field(false);field.UseSystemPasswordChar=true;field.Dock=DockStyle.None;field.SetBounds(24,70,392,32);field.MaxLength=64;field.BackColor=Secondary;field.ForeColor=Ink;dialog.Controls.Add(field);
        var ok=ActionButton("اتصال",()=>dialog.DialogResult=DialogResult.OK,true);ok.SetBounds(24,130,115,42);ok.BackColor=Brand;ok.ForeColor=Color.White;dialog.Controls.Add(ok);dialog.AcceptButton=ok;
        var cancel=ActionButton("انصراف",()=>dialog.DialogResult=DialogResult.Cancel);cancel.SetBounds(150,130,115,42);cancel.BackColor=Secondary;cancel.ForeColor=Ink;dialog.Controls.Add(cancel);dialog.CancelButton=cancel;
        dialog.Shown+=(_,_)=>field.Focus();if(dialog.ShowDialog(this)!=DialogResult.OK)return false;password.Text=field.Text;return true;
    }
    void RememberPeer(string id)
    {
        // Ids that are not 9 characters or already listed are ignored, and an existing id is not
        // moved. New ids go to the front and index 20 is dropped. Example: a full list of 20
        // becomes 21 after the insert, and the oldest entry is removed.
        if(id.Length!=9||recentIds.Contains(id))return;recentIds.Insert(0,id);if(recentIds.Count>20)recentIds.RemoveAt(20);
        // Navigate(page) refreshes the empty-state visibility for the current page after the list
        // changes.
        settings.Recent=new(recentIds);SaveAppearance();BuildRecentCards();Navigate(page);
    }
    void SaveAppearance()
    {
        try{settings.Save();}catch{status.Text="ذخیرهٔ تنظیمات نمایش ممکن نشد.";}
    }
    void BuildRecentCards()
    {
        while(recentCards.Controls.Count>0)recentCards.Controls[0].Dispose();recentCards.Controls.Clear();
        foreach(string id in recentIds)
        {
            // A card is kept when its id contains the normalised search text.
            if(recentSearch!=null&&!id.Contains(Data.NormalizeId(recentSearch.Text)))continue;
            var selected=id;var card=new MelvazaPanel{Size=new(listMode?Math.Max(220,recentCards.Width-28):210,listMode?68:105),Margin=new(6)};
            var idLabel=TextLabel(id,18,true);idLabel.RightToLeft=RightToLeft.No;idLabel.TextAlign=ContentAlignment.MiddleCenter;idLabel.Font=new("Segoe UI",18,FontStyle.Bold,GraphicsUnit.Pixel);idLabel.SetBounds(12,8,card.Width-24,32);card.Controls.Add(idLabel);
            var reconnect=ActionButton("اتصال مجدد",()=>{target.Text=selected;Navigate(0);target.Focus();});reconnect.SetBounds(12,listMode?35:57,card.Width-24,28);card.Controls.Add(reconnect);
            recentCards.Controls.Add(card);
        }
        // The badge counts all stored ids, not only those that match the filter.
        countLabel.Text=recentIds.Count.ToString()+" مورد";
        // When a search is active, the empty state says no host matched instead of showing the
        // no-sessions text.
        if(recentSearch!=null){emptyIcon.Visible=emptyText.Visible=page!=2&&recentCards.Controls.Count==0;recentCards.Visible=page!=2&&recentCards.Controls.Count>0;emptyText.Text=recentSearch.Text.Length>0?"میزبانی با این شناسه پیدا نشد.":"اوه، هیچ جلسهٔ اخیری وجود ندارد!\nزمان برنامه‌ریزی جلسهٔ جدید است";}
    }
    internal void PreviewData()
    {
        // Fills demonstration values for the UI preview without any connection.
        identity.Text="123456789";target.Text="987654321";temporary.Text="DEMO-ONLY";connect.Enabled=true;status.Text="پیش‌نمایش رابط — بدون اتصال";
        recentIds.Add("987654321");recentIds.Add("456789123");BuildRecentCards();ApplyTheme();
    }
    internal void VerifyRecentViews()
    {
        // Checks that list-mode cards fit, that a search with no match shows the empty state, and
        // that the filter survives navigation. It throws on the first failure and ends back in
        // grid mode on page 0.
        listMode=true;BuildRecentCards();foreach(Control item in recentCards.Controls)if(item.Width>recentCards.Width)throw new InvalidOperationException("Recent list overflow");
        recentSearch.Text="000000000";if(recentCards.Controls.Count!=0||!emptyText.Visible)throw new InvalidOperationException("Recent search empty state");
        Navigate(1);if(recentCards.Visible)throw new InvalidOperationException("Search lost on navigation");recentSearch.Clear();listMode=false;Navigate(0);if(recentCards.Controls.Count!=recentIds.Count)throw new InvalidOperationException("Recent search reset");
    }
    internal void PreviewTheme(bool useLight){light=useLight;ApplyTheme();}
    internal void PreviewPage(int index)
    {
        Navigate(index);
        // Throws if the access page is hidden or the connect content is still visible on page 2.
        if(index==2&&(!accessPage.Visible||card.Visible||recentCards.Visible))throw new InvalidOperationException("Settings page overlaps connection content");
    }
    internal void VerifyShellLayout()
    {
        // Each listed control must have a positive size and lie inside its parent's client area.
        // The id fields must stay left-to-right.
        foreach(Control c in new Control[]{card,idCard,inputCard,target,identity,connect,notice,status,searchCard,countBadge})if(c.Width<1||c.Height<1||c.Left<0||c.Top<0||c.Right>c.Parent.ClientSize.Width||c.Bottom>c.Parent.ClientSize.Height)throw new InvalidOperationException("UI bounds: "+c.GetType().Name);
        if(target.RightToLeft!=RightToLeft.No||identity.RightToLeft!=RightToLeft.No)throw new InvalidOperationException("ID direction");
    }
    void BuildUpdates()
    {
        // A click starts a manual check, or opens the download once an update is known; the
        // returned task is discarded.
        updateButton=ActionButton("بررسی به‌روزرسانی",()=>_=CheckUpdates(true));updateButton.SetBounds(12,315,196,42);updateButton.Font=BrandFont.Get(13,true);rail.Controls.Add(updateButton);
        updateStatus=TextLabel("",11);updateStatus.SetBounds(14,363,192,58);updateStatus.AutoEllipsis=true;rail.Controls.Add(updateStatus);
    }
    async void StartUpdates()
    {
        // The six-hour timer starts now, and a first check runs 5 s later unless the window is
        // closing.
        updateTimer.Tick+=async(_,_)=>await CheckUpdates(false);updateTimer.Start();
        try{await Task.Delay(5000,shutdown.Token);if(!closing)await CheckUpdates(false);}catch(OperationCanceledException){}
    }
    async Task CheckUpdates(bool manual)
    {
        // The checkingUpdate flag stops overlapping checks; a manual click after an update was
        // found goes straight to the download.
        if(checkingUpdate||closing)return;
        if(manual&&availableUpdate!=null){OpenUpdate();return;}
        checkingUpdate=true;updateButton.Enabled=false;if(manual)updateStatus.Text="در حال بررسی نسخهٔ جدید…";
        try
        {
            // The linked token cancels after 10 s or at shutdown. Redirects are not followed, and
            // responses over 8192 bytes fail instead of being buffered.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
            var handler=new HttpClientHandler{AllowAutoRedirect=false};
            using var http=new HttpClient(handler);timeout.CancelAfter(TimeSpan.FromSeconds(10));http.MaxResponseContentBufferSize=8192;
            using var response=await http.GetAsync(Program.Updates,timeout.Token);response.EnsureSuccessStatusCode();
            var info=UpdateInfo.Parse(await response.Content.ReadAsStringAsync());
            if(closing)return;
            // The parsed version is compared with the running product version. A newer one turns
            // the button into an accented download prompt, and a manual check opens it
            // immediately.
            if(info.IsNewer(Version.Parse(Application.ProductVersion)))
            {
                availableUpdate=info;updateButton.Text="دریافت نسخهٔ "+info.Version.ToString(4);updateButton.Accent=true;updateButton.Invalidate();updateStatus.Text="نسخهٔ جدید آماده است؛ برای به‌روزرسانی کلیک کنید.";if(manual)OpenUpdate();
            }
            else if(availableUpdate==null)updateStatus.Text="نسخهٔ شما به‌روز است.";
        }
        catch(Exception){if(manual&&!closing)updateStatus.Text="بررسی انجام نشد؛ اتصال اینترنت را بررسی کنید.";}
        finally{checkingUpdate=false;if(!closing&&!updateButton.IsDisposed)updateButton.Enabled=true;}
    }
    void OpenUpdate()
    {
        // The version is checked again before the download URL is opened through the shell.
        if(availableUpdate==null||!availableUpdate.IsNewer(Version.Parse(Application.ProductVersion)))return;
        try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(availableUpdate.DownloadUrl){UseShellExecute=true});updateStatus.Text="پس از دریافت، فایل نصب را اجرا کنید. نصب، نشست فعال را قطع می‌کند.";}
        catch(Exception){updateStatus.Text="بازکردن دانلود ممکن نشد؛ دوباره کلیک کنید.";}
    }
    internal void VerifyUpdateNotice()
    {
        // Sets the button and notice to their longest update texts, checks that they fit in the
        // rail above the bottom wordmark area, then restores the previous values.
        var saved=availableUpdate;var oldText=updateButton.Text;var oldNotice=updateStatus.Text;var oldAccent=updateButton.Accent;
        updateButton.Text="دریافت نسخهٔ "+Application.ProductVersion;updateButton.Accent=true;updateStatus.Text="نسخهٔ جدید آماده است؛ برای به‌روزرسانی کلیک کنید.";
        if(!updateButton.Visible||updateButton.Bottom>updateStatus.Top||updateStatus.Bottom>rail.ClientSize.Height-60)throw new Exception("Update notice layout");
        availableUpdate=saved;updateButton.Text=oldText;updateStatus.Text=oldNotice;updateButton.Accent=oldAccent;
    }
}
