/*
 * Holds the pieces of a remote-session client: a small helper set, protected per-user settings, a
 * WebSocket peer connection, a focusable picture surface, and two borderless session windows.
 * Settings are loaded from a DPAPI-encrypted JSON file, checked, and written back through a
 * temporary file. PeerClient connects, sends a register packet and then starts one receive loop.
 * That loop turns binary messages into Frame events and small JSON text messages into Message
 * events, and raises Closed when it ends. ConsentWindow asks the local user to accept an incoming
 * request, and SharingWindow shows an active session with one toggle that reports through
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QuariRia
{
    internal static class Data
    {
        /// <summary>
        /// Returns "" when the key is absent, so callers can check lengths without a null test; a
        /// present null value also gives "" through Convert.ToString.
        /// </summary>
        public static string Text(IDictionary<string, object> p, string key)
        {
            object content;
            if (!p.TryGetValue(key, out content)) return "";
            return Convert.ToString(content);
        }

        /// <summary>
        /// True only for a stored boolean true; a missing key, a string "true" or a number all give
        /// false.
        /// </summary>
        public static bool Flag(IDictionary<string, object> p, string key)
        {
            object content;
            return p.TryGetValue(key, out content) && content is bool && (bool)content;
        }

        public static Dictionary<string, object> Packet(string type)
        {
            return new Dictionary<string, object> { { "type", type } };
        }

        /// <summary>
        /// Produces 2*count uppercase hex characters from cryptographic random bytes, e.g. count 32
        /// gives the 64-character device id that Load later requires.
        /// </summary>
        public static string RandomHex(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Parses pairs of hex digits; an odd trailing character is ignored (length 5 gives 2
        /// bytes), and a non-hex pair throws FormatException, which Load relies on for validation.
        /// </summary>
        public static byte[] Hex(string text)
        {
            byte[] result = new byte[text.Length / 2];
            for (int index = 0; index < result.Length; index++)
            {
                result[index] = Convert.ToByte(text.Substring(index * 2, 2), 16);
            }
            return result;
        }

        /// <summary>
        /// Keeps only digits, mapping Extended Arabic-Indic and Arabic-Indic digits onto ASCII and
        /// dropping all else, so "۱۲۳-45" becomes "12345"; an input is already normalized exactly
        /// when the result equals it.
        /// </summary>
        public static string NormalizeId(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char character in text)
            {
                if (character >= '0' && character <= '9') result.Append(character);
                else if (character >= '۰' && character <= '۹') result.Append((char)('0' + character - '۰'));
                else if (character >= '٠' && character <= '٩') result.Append((char)('0' + character - '٠'));
            }
            return result.ToString();
        }
    }

    internal sealed class Settings
    {
        /// <summary>
        /// When true, Load also demands a 32-character AccessKey.
        /// </summary>
        public bool Unattended;
        public string Device = Data.RandomHex(32);
        public string AccessKey = "";
        public List<string> Recent = new List<string>();
        /// <summary>
        /// Settings live per Windows user under LocalApplicationData, and Entropy must match
        /// between Protect and Unprotect or the file cannot be read back.
        /// </summary>
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuariRiaIndependent");
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuariRiaIndependent.v1");

        /// <summary>
        /// With no file yet this returns fresh defaults with a new random device id; a corrupt,
        /// foreign-user or tampered file makes Unprotect, deserialization or the checks below throw
        /// instead.
        /// </summary>
        public static Settings Load()
        {
            string path = Path.Combine(Folder, "device.bin");
            if (!File.Exists(path)) return new Settings();
            byte[] decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            Dictionary<string, object> packet = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(decrypted));
            // Missing fields become "" or false here, so an absent device id is caught by the
            // length check below.
            Settings result = new Settings { Device = Data.Text(packet, "device"), Unattended = Data.Flag(packet, "unattended"), AccessKey = Data.Text(packet, "key") };
            result.Light = Data.Flag(packet, "light");
            object saved;
            if (packet.TryGetValue("recent", out saved) && saved is System.Collections.IEnumerable)
            {
                foreach (object entry in (System.Collections.IEnumerable)saved)
                {
                    string id = Convert.ToString(entry);
                    // Keeps at most 20 unique entries that are exactly nine ASCII digits, in
                    // stored order; later duplicates and entries past the twentieth are dropped.
                    if (id.Length == 9 && Data.NormalizeId(id) == id && !result.Recent.Contains(id) && result.Recent.Count < 20) result.Recent.Add(id);
                }
            }
            // Device must be 64 characters; a key is required only in unattended mode, but any
            // stored key is still hex-checked below.
            if (result.Device.Length != 64 || (result.Unattended && result.AccessKey.Length != 32)) throw new InvalidDataException("Invalid protected settings");
            // Called only to throw FormatException on non-hex text; the bytes are discarded.
            Data.Hex(result.Device);
            if (result.AccessKey.Length > 0) Data.Hex(result.AccessKey);
            return result;
        }

        public bool Light;

        public void Save()
        {
            // Serialization writes the same field names Load reads, so renaming one side breaks
            // reloading.
            Directory.CreateDirectory(Folder);
            string json = new JavaScriptSerializer().Serialize(new { device = Device, unattended = Unattended, key = AccessKey, light = Light, recent = Recent });
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            string path = Path.Combine(Folder, "device.bin");
            string next = path + ".tmp";
            // Writing to device.bin.tmp first means a failed write leaves the previous file
            // intact; File.Replace or Move then swaps it in.
            File.WriteAllBytes(next, encrypted);
            if (File.Exists(path)) File.Replace(next, path, null);
            else File.Move(next, path);
        }
    }

    internal sealed class PeerClient : IDisposable
    {
        /// <summary>
        /// One socket per instance; after Dispose or a failure the client cannot reconnect and a
        /// new PeerClient is needed.
        /// </summary>
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Serializes sends, since a ClientWebSocket allows only one outstanding send at a time.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled only by Dispose; every connect, send and receive token is linked to it so
        /// disposal stops them all.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        public event Action<Dictionary<string, object>> Message;
        public event Action<byte[]> Frame;
        public event Action Closed;
        public bool Open { get { return socket.State == WebSocketState.Open; } }

        /// <summary>
        /// Plain ws is accepted only for loopback hosts; the connect step is limited to 15 seconds,
        /// and the register packet must go out before the receive loop starts.
        /// </summary>
        public async Task Connect(Uri uri, string device, string name)
        {
            if (!(uri.Scheme == "wss" || (uri.Scheme == "ws" && uri.IsLoopback))) throw new InvalidOperationException("TLS required");
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(8);
            using (CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                connect.CancelAfter(15000);
                await socket.ConnectAsync(uri, connect.Token);
            }
            Dictionary<string,object> packet = Data.Packet("register");
            packet["text_input"]=true; packet["version"]=1;
            packet["name"]=name; packet["device"]=device;
            await Send(packet);
            // Not awaited: Receive is async void and runs until the socket closes, reporting its
            // end only through the Closed event.
            Receive();
        }

        public Task Send(Dictionary<string, object> packet)
        {
            string json = new JavaScriptSerializer().Serialize(packet);
            return SendBytes(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);
        }

        public Task SendFrame(byte[] frame)
        {
            return SendBytes(frame, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// The 5-second limit covers both waiting for the lock and the send itself; a timeout while
        /// waiting throws before the try, so the lock is not released without being held.
        /// </summary>
        private async Task SendBytes(byte[] data, WebSocketMessageType type)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(5000);
                await sending.WaitAsync(timeout.Token);
                try
                {
                    await socket.SendAsync(new ArraySegment<byte>(data), type, true, timeout.Token);
                }
                catch
                {
                    // Any failed send aborts the whole socket, which in turn ends the receive loop
                    // and raises Closed.
                    socket.Abort();
                    throw;
                }
                finally { sending.Release(); }
            }
        }

        private async void Receive()
        {
            // Messages arrive in 32 KB pieces and are reassembled in a MemoryStream until
            // EndOfMessage.
            byte[] buffer = new byte[32 * 1024];
            try
            {
                while (Open && !lifetime.IsCancellationRequested)
                {
                    using (MemoryStream payload = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token);
                            // A close message ends the loop through the finally block, so Closed
                            // is still raised.
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            // Caps any reassembled message at 1 MB; larger ones end the
                            // connection.
                            if (payload.Length + result.Count > 1024 * 1024) throw new InvalidDataException("Frame limit");
                            payload.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        byte[] data = payload.ToArray();
                        // Binary messages pass raw to Frame; text messages are limited to 4096
                        // bytes before being parsed as JSON.
                        if (result.MessageType == WebSocketMessageType.Binary) { if (Frame != null) Frame(data); }
                        else
                        {
                            if (data.Length > 4096) throw new InvalidDataException("Message limit");
                            Dictionary<string, object> packet = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                            // A text payload of JSON null deserializes to null and is dropped
                            // here.
                            if (Message != null && packet != null) Message(packet);
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                socket.Abort();
                if (Closed != null) Closed();
            }
        }

        public void Dispose()
        {
            // Cancelling first makes a pending ReceiveAsync throw, so the loop exits and Closed
            // fires.
            lifetime.Cancel();
            socket.Abort();
        }
    }

    internal sealed class RemoteCanvas : PictureBox
    {
        /// <summary>
        /// PictureBox is normally not selectable; enabling it lets the canvas take keyboard focus
        /// and key events.
        /// </summary>
        internal RemoteCanvas()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        /// <summary>
        /// Taking focus on click makes later key presses go to the canvas instead of another
        /// control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }
    }

    internal static class SessionStyle
    {
        /// <summary>
        /// Each helper picks a light or dark colour from the same flag, so controls built from them
        /// match the chosen theme.
        /// </summary>
        internal static Color Surface(bool light) { return light ? Color.White : Color.FromArgb(30, 30, 30); }
        internal static Color Secondary(bool light) { return light ? Color.FromArgb(245, 245, 245) : Color.FromArgb(42, 42, 42); }
        internal static Color Ink(bool light) { return light ? Color.FromArgb(25, 25, 25) : Color.WhiteSmoke; }
        internal static MelvazaButton Button(string text, string icon, bool light)
        {
            // Buttons get a fixed 126x38 size and no tab stop; callers resize them or turn TabStop
            // back on where needed.
            return new MelvazaButton { Text = text, IconGlyph = icon, Font = BrandFont.Get(14, true), BackColor = Secondary(light), ForeColor = Ink(light), Size = new Size(126, 38), TabStop = false };
        }
        internal static Label Label(string text, Rectangle bounds, bool light, int size = 15, bool bold = false)
        {
            // Labels default to right-to-left text; callers showing left-to-right text such as a
            // peer id switch that off.
            return new MelvazaLabel { Text = text, Bounds = bounds, ForeColor = Ink(light), BackColor = Surface(light), Font = BrandFont.Get(size, bold), RightToLeft = RightToLeft.Yes, TextAlign = ContentAlignment.MiddleLeft };
        }
    }

    // Caption-bar replacement for modal dialogs. The native title bar is hidden.
    internal sealed class ConsentWindow : Form
    {
        internal readonly Button AcceptRequest;
        internal readonly Button RejectRequest;
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        private readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// The form sets DialogResult itself, so the caller reads Yes for accept and Cancel for
        /// reject or close.
        /// </summary>
        internal ConsentWindow(string peer, bool light, Icon icon, string peerName = null)
        {
            Text = "رهیار — درخواست اتصال"; Icon=icon; ClientSize = new Size(286, 480); Font=BrandFont.Get(14, false); BackColor=light ? Color.White : Color.FromArgb(24, 25, 29); ForeColor=SessionStyle.Ink(light); FormBorderStyle=FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            // Line breaks are stripped so a multi-line name cannot push text out of the
            // single-line labels.
            string requesterName = string.IsNullOrWhiteSpace(peerName) ? "دستگاه مقصد" : peerName.Replace("\r", "").Replace("\n", "");

            Panel titleBar = new Panel { Bounds = new Rectangle(0,0,286,29), BackColor = SessionStyle.Secondary(light)};
            Controls.Add(titleBar);
            // Pressing the left button on the custom bar releases mouse capture and sends a
            // message to the form's own handle, so the bar stands in for the hidden native caption
            // when moving the window.
            titleBar.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero); } };
            // Closing from the caption gives Cancel, the same result as the reject button.
            WindowCaptionButton cancel = new WindowCaptionButton("close", "لغو درخواست", delegate { DialogResult = DialogResult.Cancel; });
            cancel.SetBounds(0,0,40,29);
            titleBar.Controls.Add(cancel);
            WindowCaptionButton minimize = new WindowCaptionButton("minimize", "کوچک کردن", delegate { WindowState = FormWindowState.Minimized; });
            minimize.SetBounds(40,0,40,29);
            titleBar.Controls.Add(minimize);
            Label title = SessionStyle.Label("رهیار", new Rectangle(144, 0, 101, 28), light, 14);
            title.BackColor = titleBar.BackColor;
            titleBar.Controls.Add(title);
            PictureBox logo = new PictureBox { Image=icon.ToBitmap(), SizeMode=PictureBoxSizeMode.Zoom, Bounds=new Rectangle(248,4,20,20) };
            titleBar.Controls.Add(logo);
            Label windowTitle = SessionStyle.Label(requesterName, new Rectangle(88,0,54,28), light, 12);
            windowTitle.BackColor = BackColor; windowTitle.AutoEllipsis = true;
            titleBar.Controls.Add(windowTitle);
            // The logo bitmap is a copy made by ToBitmap and the tooltip is form-owned, so both
            // are disposed when the form closes.
            FormClosed += delegate { logo.Image.Dispose(); hints.Dispose(); };

            MelvazaPanel red = new MelvazaPanel { Bounds = new Rectangle(14, 43, 258, 92), Radius=14, BackColor=Color.FromArgb(229,39,4), Line=Color.FromArgb(229,39,4) };
            Controls.Add(red);
            MelvazaPanel badge = new MelvazaPanel { Bounds = new Rectangle(172,10,72,70), Radius = 15, BackColor = Color.FromArgb(0,77,80), Line=Color.FromArgb(0, 77, 80), Padding=new Padding(9) };
            red.Controls.Add(badge);
            // The badge shows the first character of requesterName. The line above guarantees at least
            // one character only when peerName is null or whitespace. A peerName made only of line
            // breaks becomes "" here, and Substring then throws.
            Label initial = SessionStyle.Label(requesterName.Substring(0,1).ToUpperInvariant(), Rectangle.Empty, false, 35);
            initial.Font=new Font("Segoe UI",35,FontStyle.Bold,GraphicsUnit.Pixel); initial.Dock=DockStyle.Fill; initial.BackColor=badge.BackColor; initial.TextAlign=ContentAlignment.MiddleCenter;
            badge.Controls.Add(initial);
            Label requester = SessionStyle.Label(requesterName, new Rectangle(10,7,154,28), false, 18);
            requester.BackColor=red.BackColor; requester.AutoEllipsis=true; red.Controls.Add(requester);
            Label remote = SessionStyle.Label(peer, new Rectangle(10,34,154,22), false, 13);
            remote.RightToLeft=RightToLeft.No; remote.TextAlign=ContentAlignment.MiddleRight; remote.BackColor=red.BackColor; red.Controls.Add(remote);
            Label requestText = SessionStyle.Label("درخواست دسترسی به دستگاه شما", new Rectangle(8,62,158,22), false, 10); requestText.BackColor=red.BackColor; red.Controls.Add(requestText);

            MelvazaPanel grid = new MelvazaPanel { Bounds = new Rectangle(14,148,258,163), Radius = 13, BackColor = light?Color.FromArgb(248,248,248):Color.FromArgb(22,23,26), Line=light?Color.Gainsboro:Color.FromArgb(20,21,24) };
            Controls.Add(grid);
            Label accessTitle = SessionStyle.Label("دسترسی‌ها", new Rectangle(12,3,234,28), light, 16);
            accessTitle.TextAlign=ContentAlignment.MiddleCenter; accessTitle.BackColor=grid.BackColor; grid.Controls.Add(accessTitle);
            Label visibleControl = SessionStyle.Label("مشاهده و کنترل موس و صفحه‌کلید", new Rectangle(14,323,258,30), light, 12, true);
            visibleControl.TextAlign=ContentAlignment.MiddleCenter; visibleControl.BackColor=BackColor; Controls.Add(visibleControl);
            string[] icons = {"file","audio","clipboard","keyboard","privacy","block","video","restart" };
            string[] labels = {"انتقال فایل","صدا","کلیپ‌بورد","کنترل ماوس و صفحه‌کلید","حریم خصوصی","مسدود کردن ورودی میزبان","ضبط نشست","راه‌اندازی مجدد" };
            // Eight buttons in a 4x2 grid on 60-pixel steps: index 5 sits at column 1, row 1,
            // which gives (75, 94). All are disabled and display only.
            for (int index = 0; index < icons.Length; index++)
            {
                MelvazaButton button = SessionStyle.Button("", icons[index], light);
                button.IconSize = 24; button.SetBounds(15 + (index%4)*60, 34 + (index/4)*60, 48, 48);
                button.AccessibleName = labels[index]; button.TabStop=index==3;
                button.DisabledInk=Color.White;
                grid.Controls.Add(button);
                // Index 3, the mouse-and-keyboard entry, is the one highlighted with the accent
                // colour and a tooltip, since accepting grants that access.
                if(index==3) { button.Enabled=false; button.BackColor=Color.FromArgb(255,50,8); button.ForeColor=Color.White; hints.SetToolTip(button,"با زدن پذیرش و کنترل، این دسترسی مجاز می‌شود."); }
                else { button.Enabled=false; button.BackColor=Color.FromArgb(97,97,97); }
            }
            Label bodyText = SessionStyle.Label("با پذیرش، طرف مقابل صفحه را می‌بیند\nو می‌تواند با موس و کیبورد کنترل کند.", new Rectangle(14,357,258,39), light, 11);
            bodyText.BackColor=BackColor; bodyText.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(bodyText);
            MelvazaButton indicator = SessionStyle.Button("دسترسی مدیر — آماده نیست", "shield", light); indicator.SetBounds(14,401,258,28); indicator.Enabled=false; Controls.Add(indicator);
            MelvazaButton accept = SessionStyle.Button("پذیرش و کنترل", null, light); accept.SetBounds(146,438,126,30); accept.BackColor=Color.FromArgb(255,50,8); accept.ForeColor=Color.White; accept.TabStop=true;
            // Only this click yields Yes; no key press maps to it.
            accept.Click += delegate { DialogResult=DialogResult.Yes; };
            MelvazaButton reject = SessionStyle.Button("لغو", null, light); reject.SetBounds(14,438,124,30); reject.DialogResult=DialogResult.Cancel; reject.TabStop=true;
            AcceptRequest=accept; RejectRequest=reject;
            // Both AcceptButton and CancelButton point at reject, so Enter and Escape each cancel
            // and accepting needs an explicit click.
            Controls.Add(accept); Controls.Add(reject); AcceptButton=reject; CancelButton=reject;
        }
    }

    internal sealed class SharingWindow : Form
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// granted sets whether the keyboard toggle is usable at all; change receives the new
        /// permission on each toggle, and stop is called only by the end button.
        /// </summary>
        internal SharingWindow(string peer, bool granted, bool light, Icon icon, Action<bool> change, Action stop)
        {
            Text="رهیار — اتصال فعال"; Icon=icon; ClientSize=new Size(300,490); TopMost=false; FormBorderStyle=FormBorderStyle.None; MaximizeBox=false; MinimizeBox=true; ShowInTaskbar=true; AutoScaleMode=AutoScaleMode.None; BackColor=SessionStyle.Surface(light); ForeColor=SessionStyle.Ink(light); Font=BrandFont.Get(14, false);
            // With no border the width equals the 300-pixel client width, so the window sits 16
            // pixels in from the top-right corner of the primary screen's working area.
            StartPosition=FormStartPosition.Manual; Rectangle work=Screen.PrimaryScreen.WorkingArea; Location=new Point(work.Right-Width-16, work.Top+16);
            Panel titleBar=new Panel { Dock=DockStyle.Top, Height=34, BackColor=SessionStyle.Secondary(light) }; Controls.Add(titleBar);
            // Same drag handling as the consent window: a left press on the title bar is forwarded
            // to the form's handle.
            titleBar.MouseDown+=delegate(object sender,MouseEventArgs args) { if(args.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);} };
            // This caption button only closes the form and does not call stop.
            WindowCaptionButton close=new WindowCaptionButton("close","بستن و قطع اتصال", delegate { Close(); }); close.Location=Point.Empty; titleBar.Controls.Add(close);
            WindowCaptionButton minimize=new WindowCaptionButton("minimize","کوچک کردن", delegate { WindowState=FormWindowState.Minimized; }); minimize.Location=new Point(46,0); titleBar.Controls.Add(minimize);
            Label title=SessionStyle.Label("رهیار", new Rectangle(145,1,110,31), light, 15); title.BackColor=titleBar.BackColor; titleBar.Controls.Add(title);
            PictureBox logo=new PictureBox{Image=icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(267,6,22,22)}; titleBar.Controls.Add(logo); FormClosed+=delegate{logo.Image.Dispose();};
            MelvazaPanel red=new MelvazaPanel{Bounds=new Rectangle(14,50,272,94),Radius=10,BackColor=Color.FromArgb(229,39,4),Line=Color.FromArgb(229,39,4)}; Controls.Add(red);
            MelvazaPanel badge=new MelvazaPanel{Bounds=new Rectangle(188,12,70,70),Radius=15,BackColor=Color.FromArgb(0,77,80),Line=Color.FromArgb(0,77,80)}; red.Controls.Add(badge);
            Label initial=SessionStyle.Label("M", new Rectangle(0,0,70,70),false,35); initial.BackColor=badge.BackColor; initial.TextAlign=ContentAlignment.MiddleCenter; badge.Controls.Add(initial);
            Label user=SessionStyle.Label("سیستم متصل",new Rectangle(10,10,170,28),false,19,true); user.BackColor=red.BackColor; red.Controls.Add(user);
            Label remote=SessionStyle.Label(peer,new Rectangle(10,40,170,26),false,18); remote.RightToLeft=RightToLeft.No; remote.TextAlign=ContentAlignment.MiddleRight; remote.BackColor=red.BackColor; red.Controls.Add(remote);
            Label active=SessionStyle.Label("اشتراک‌گذاری فعال",new Rectangle(10,66,170,22),false,14); active.BackColor=red.BackColor; red.Controls.Add(active);
            MelvazaPanel grid=new MelvazaPanel{Bounds=new Rectangle(14,158,272,160),Radius=10,BackColor=SessionStyle.Secondary(light),Line=light?Color.Gainsboro:Color.FromArgb(58,58,58)}; Controls.Add(grid);
            Label accessTitle=SessionStyle.Label("دسترسی‌ها",new Rectangle(12,3,248,28),light,16,true); accessTitle.TextAlign=ContentAlignment.MiddleCenter; accessTitle.BackColor=grid.BackColor; grid.Controls.Add(accessTitle);
            ToolTip hints=new ToolTip(); FormClosed+=delegate{hints.Dispose();};
            string[] icons={"file","audio","clipboard","keyboard","privacy","block","video","restart"}; string[] labels={"انتقال فایل","صدا","کلیپ‌بورد","کنترل ماوس و صفحه‌کلید","حریم خصوصی","مسدود کردن ورودی میزبان","ضبط نشست","راه‌اندازی مجدد"};
            // Captured by the click and update delegates below, so the toggle state lives in this
            // local for the form's lifetime.
            bool allowed=granted;
            // Same 4x2 grid as the consent window, shifted to x 22; only index 3 can be enabled,
            // and only when granted.
            for(int index=0;index<icons.Length;index++) { MelvazaButton button=SessionStyle.Button("",icons[index],light); button.IconSize=24; button.SetBounds(22+(index%4)*60,34+(index/4)*60,48,48); button.AccessibleName=labels[index]; button.DisabledInk=Color.White; grid.Controls.Add(button); hints.SetToolTip(button,labels[index]); if(index==3) {
                    button.Enabled=granted; Action update=delegate { button.BackColor=allowed?Color.FromArgb(255,50,8):Color.FromArgb(97,97,97); button.ForeColor=Color.White; button.Invalidate(); };
                    // Each click flips allowed, recolours, and reports granted && allowed; with
                    // granted true, a first click reports false and a second reports true.
                    // update() runs once at build time to set the starting colour.
                    button.Click+=delegate { allowed=!allowed; update(); change(granted && allowed); }; update(); }
                else { button.Enabled=false; button.BackColor=Color.FromArgb(97,97,97); }
            }
            Label text=SessionStyle.Label("کوچک‌کردن پنجره، اتصال را قطع نمی‌کند.\nبرای پایان، «قطع اتصال» را بزنید.",new Rectangle(14,337,272,54),light,14); text.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(text);
            Label stopHelp=SessionStyle.Label("توقف: Ctrl + Alt + F12",new Rectangle(14,405,272,28),light,12); stopHelp.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(stopHelp);
            // The end button is the only control here that calls stop.
            MelvazaButton end=SessionStyle.Button("قطع اتصال","close",light); end.SetBounds(14,441,272,34); end.BackColor=Color.FromArgb(255,74,43); end.ForeColor=Color.White; end.Click+=delegate { stop(); }; Controls.Add(end);
        }
    }
}
