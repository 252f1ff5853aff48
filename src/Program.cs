/*
 * Three command-line switches run a check and return its exit code without opening a window.
 * Otherwise a session-local named mutex allows one instance, and the settings load before the main
 * window runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace QuariRia {
    internal static class Program {
        // QUARIRIA_SERVER points the program at another relay, such as a local one on loopback.
        public static readonly string Server = Environment.GetEnvironmentVariable("QUARIRIA_SERVER") ?? "wss://desk.example/independent/ws";
        // QUARIRIA_UPDATES points the update check at another server, such as the relay stand-in.
        public static readonly string Updates = Environment.GetEnvironmentVariable("QUARIRIA_UPDATES") ?? "https://desk.maker.example/downloads/windows-latest.json";

        [STAThread]
        private static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--self-test") return Checks.SelfTest();
            // With no address given, the protocol test uses Server. Main waits on its task
            // synchronously because Main is not async.
            if (args.Length > 0 && args[0] == "--protocol-test") return Checks.ProtocolTest(args.Length > 1 ? args[1] : Server).GetAwaiter().GetResult();
            // Without a second argument, "--render-preview" is not matched and control falls
            // through to a normal start.
            if (args.Length > 1 && args[0] == "--render-preview") return Checks.Render(args[1]);
            bool first;
            using (var mutex = new Mutex(false, @"Local\QuariRiaIndependent", out first)) {
                if (!first) { MessageBox.Show("zentalio‌دسک مستقل از قبل باز است."); return 1; }
                Desktop.SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Any exception from font checks, settings or the window becomes a message box and
                // exit code 1, and the using block still releases the mutex.
                try {
                    Typography.Verify();
                    var settings = Settings.Load(); settings.Save();
                    Application.Run(new MainWindow(settings, true));
                } catch (Exception ex) { MessageBox.Show("شروع برنامه ممکن نشد.\n" + ex.Message, "QuariRia"); return 1; }
            }
            return 0;
        }
    }
}
