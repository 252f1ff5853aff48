using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace QuariRia
{
    public class WindowTests
    {
        [Fact]
        public void MainWindowLaysOutItsShell()
        {
            using (MainWindow window = new MainWindow(new Settings(), false))
            {
                window.VerifyShellLayout();
            }
        }

        [Fact]
        public void ViewerWindowShowsFramesAndStopsOnlyWhenClosedByHand()
        {
            int stops = 0;
            ViewerWindow closed = new ViewerWindow(true, packet => { }, () => stops++, false);
            closed.Show();
            Bitmap first = new Bitmap(64, 48);
            closed.Display(first);
            closed.Display(new Bitmap(64, 48));
            Application.DoEvents();
            Assert.Throws<System.ArgumentException>(() => first.Width);
            closed.Close();
            Assert.Equal(1, stops);

            ViewerWindow finished = new ViewerWindow(false, packet => { }, () => stops++, true);
            finished.Show();
            Application.DoEvents();
            finished.Finish();
            Assert.True(finished.IsDisposed);
            Assert.Equal(1, stops);
        }
    }
}
