/*
 * Windows Forms tests of MainWindow, ViewerWindow and the Checks self-test and render commands.
 * Each test instance hooks Application.ThreadException in its constructor and unhooks it in
 * Dispose, where any recorded exception fails the test, so errors raised through the message loop
 * are not lost. Tests that wait on background work pump the loop themselves with
 * Application.DoEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuariRia
{
    public class WindowTests : IDisposable
    {
        private readonly List<Exception> failures = new List<Exception>();

        /// <summary>
        /// Mono lacks PresentationCore and user32 and hands those failures to ThreadException;
        /// exactly those are ignored, any other exception fails the test.
        /// </summary>
        public WindowTests()
        {
            Application.ThreadException += Unexpected;
        }

        private void Unexpected(object sender, ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            // Only two kinds are expected: PresentationCore load failures (type-load or
            // missing-file errors whose message names it) and missing entry points. Every other
            // exception is recorded.
            bool presentation = (ex is TypeLoadException || ex is FileNotFoundException) && ex.Message.Contains("PresentationCore");
            if (!presentation && !(ex is EntryPointNotFoundException)) failures.Add(ex);
        }

        public void Dispose()
        {
            Application.ThreadException -= Unexpected;
            // xUnit builds a new instance per test and disposes it afterwards, so this assertion
            // fails exactly the test whose UI code raised the exception.
            Assert.Empty(failures);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth first, each child followed by all of its descendants, so controls nested
            // inside panels are found too.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        [Fact]
        public void MainWindowLaysOutItsShell()
        {
            using (MainWindow window = new MainWindow(new Settings(), false))
            {
                window.VerifyShellLayout();
            }
        }

        [Fact]
        public void SelfTestPassesInBothThemesOnEveryPage()
        {
            // SelfTest returns 0 on success, like a process exit code.
            Assert.Equal(0, Checks.SelfTest());
        }

        [Fact]
        public void RenderPreviewWritesAPictureOfTheWindow()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Render writes an image whose size must equal that of a freshly built MainWindow.
                Assert.Equal(0, Checks.Render(path));
                using (MainWindow window = new MainWindow(new Settings(), false))
                using (Image image = Image.FromFile(path))
                {
                    Assert.Equal(window.Size, image.Size);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdateButtonOffersTheNewerVersionThatTheServerPublishes()
        {
            using (MainWindow window = new MainWindow(new Settings(), false))
            {
                window.Show();
                // Single throws unless exactly one button in the whole window carries this label.
                MelvazaButton update = All(window).OfType<MelvazaButton>().Single(button => button.Text == "بررسی به‌روزرسانی");
                update.PerformClick();
                Stopwatch clock = Stopwatch.StartNew();
                // The click leaves the button disabled while it works. This loop pumps messages
                // for up to 15 seconds until the button is enabled again, and the label is checked
                // after that.
                while (!update.Enabled && clock.Elapsed < TimeSpan.FromSeconds(15))
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("دریافت نسخهٔ 1.0.0.1", update.Text);
                window.Close();
            }
        }

        [Fact]
        public void ViewerWindowShowsFramesAndStopsOnlyWhenClosedByHand()
        {
            int stops = 0;
            // The stops counter records each call of the stop callback across both windows.
            ViewerWindow closed = new ViewerWindow(true, packet => { }, () => stops++, false);
            closed.Show();
            Bitmap first = new Bitmap(64, 48);
            closed.Display(first);
            closed.Display(new Bitmap(64, 48));
            Application.DoEvents();
            // Displaying a second bitmap disposes the first, so reading Width on it throws
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => first.Width);
            closed.Close();
            // Closing by hand calls the stop callback exactly once.
            Assert.Equal(1, stops);

            ViewerWindow finished = new ViewerWindow(false, packet => { }, () => stops++, true);
            finished.Show();
            Application.DoEvents();
            // Finish disposes the window without calling the stop callback, so the count stays at
            // one.
            finished.Finish();
            Assert.True(finished.IsDisposed);
            Assert.Equal(1, stops);
        }
    }
}
