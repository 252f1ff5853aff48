using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace QuariRia
{
    internal static class Checks
    {
        internal static int SelfTest()
        {
            try
            {
                using (MainWindow window = Preview())
                {
                    foreach (bool light in new[] { false, true })
                    {
                        window.PreviewPage(0);
                        window.PreviewTheme(light);
                        window.VerifyShellLayout();
                        window.VerifyRecentViews();
                        for (int page = 0; page < 3; page++) window.PreviewPage(page);
                        window.VerifyUpdateNotice();
                    }
                    window.Close();
                }
                Console.WriteLine("Self-test passed.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Self-test failed: " + ex.Message);
                return 1;
            }
        }

        internal static async Task<int> ProtocolTest(string server)
        {
            using (PeerClient client = new PeerClient())
            {
                TaskCompletionSource<Dictionary<string, object>> registered = new TaskCompletionSource<Dictionary<string, object>>();
                client.Message += packet => { if (Data.Text(packet, "type") == "registered") registered.TrySetResult(packet); };
                client.Closed += () => registered.TrySetException(new IOException("the server closed the connection"));
                try
                {
                    await client.Connect(new Uri(server), Data.RandomHex(32), Environment.MachineName);
                    if (await Task.WhenAny(registered.Task, Task.Delay(15000)) != registered.Task) throw new TimeoutException("no registration within 15 s");
                    Dictionary<string, object> packet = await registered.Task;
                    string id = Data.Text(packet, "id");
                    if (id.Length != 9 || Data.NormalizeId(id) != id || Data.Text(packet, "secret").Length != 12) throw new InvalidDataException("invalid registration");
                    Console.WriteLine("Protocol test passed: ID " + id);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Protocol test failed: " + ex.Message);
                    return 1;
                }
            }
        }

        internal static int Render(string path)
        {
            try
            {
                using (MainWindow window = Preview())
                using (Bitmap image = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                    image.Save(path, ImageFormat.Png);
                    window.Close();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Render failed: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Fresh settings and no network, so a check never touches the saved settings or the
        /// server; the window is shown because the checks read Visible.
        /// </summary>
        private static MainWindow Preview()
        {
            MainWindow window = new MainWindow(new Settings(), false);
            window.Show();
            window.PreviewData();
            return window;
        }
    }
}
