using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuariRia
{
    internal sealed class ViewerWindow : Form
    {
        private readonly RemoteCanvas canvas = new RemoteCanvas { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Action<Dictionary<string, object>> send;
        private bool finished;
        private bool typing;
        private readonly HashSet<Keys> held = new HashSet<Keys>();

        internal ViewerWindow(bool control, Action<Dictionary<string, object>> send, Action stop, bool light)
        {
            this.send = send;
            Text = control ? "رهیار — کنترل سیستم مقصد" : "رهیار — مشاهدهٔ سیستم مقصد";
            ClientSize = new Size(1024, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = canvas.BackColor = SessionStyle.Surface(light);
            ForeColor = SessionStyle.Ink(light);
            Controls.Add(canvas);
            ActiveControl = canvas;
            if (control)
            {
                canvas.MouseMove += (sender, e) => Pointer(Packet("move"), e.Location);
                canvas.MouseDown += (sender, e) => Button(e, true);
                canvas.MouseUp += (sender, e) => Button(e, false);
                canvas.MouseWheel += (sender, e) => { Dictionary<string, object> packet = Packet("wheel"); packet["delta"] = e.Delta; send(packet); };
                // Arrow keys and Tab would otherwise move the focus instead of reaching the canvas.
                canvas.PreviewKeyDown += (sender, e) => e.IsInputKey = true;
                canvas.KeyDown += (sender, e) => Key(e, true);
                canvas.KeyUp += (sender, e) => Key(e, false);
                canvas.KeyPress += (sender, e) =>
                {
                    if (!typing || char.IsControl(e.KeyChar)) return;
                    Dictionary<string, object> packet = Packet("text");
                    packet["text"] = e.KeyChar.ToString();
                    send(packet);
                };
            }
            // Finish marks the window finished before closing it, so only a close by hand stops the
            // session, and only once.
            FormClosed += delegate
            {
                if (canvas.Image != null) canvas.Image.Dispose();
                if (finished) return;
                finished = true;
                stop();
            };
        }

        internal void Display(Image image)
        {
            Image previous = canvas.Image;
            canvas.Image = image;
            if (previous != null) previous.Dispose();
        }

        internal void Finish()
        {
            if (finished) return;
            finished = true;
            Close();
        }

        private static Dictionary<string, object> Packet(string kind)
        {
            Dictionary<string, object> packet = Data.Packet("input");
            packet["kind"] = kind;
            return packet;
        }

        /// <summary>
        /// The canvas zooms the frame to fit and centres it, so a point is mapped through that box
        /// into fractions of the remote screen, held to its edges. Nothing is sent before the first
        /// frame.
        /// </summary>
        private void Pointer(Dictionary<string, object> packet, Point point)
        {
            Image image = canvas.Image;
            if (image == null || image.Width < 1 || image.Height < 1) return;
            double scale = Math.Min((double)canvas.ClientSize.Width / image.Width, (double)canvas.ClientSize.Height / image.Height);
            double width = image.Width * scale, height = image.Height * scale;
            double x = (point.X - (canvas.ClientSize.Width - width) / 2) / width;
            double y = (point.Y - (canvas.ClientSize.Height - height) / 2) / height;
            packet["x"] = Math.Max(0, Math.Min(1, x));
            packet["y"] = Math.Max(0, Math.Min(1, y));
            send(packet);
        }

        private void Button(MouseEventArgs e, bool down)
        {
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : null;
            if (button == null) return;
            Dictionary<string, object> packet = Packet("button");
            packet["button"] = button;
            packet["down"] = down;
            Pointer(packet, e.Location);
        }

        /// <summary>
        /// A key that types a printable character, with neither Ctrl nor Alt held, goes as text
        /// from KeyPress alone; every other key goes as its virtual-key code.
        /// </summary>
        private void Key(KeyEventArgs e, bool down)
        {
            e.Handled = true;
            Keys code = e.KeyCode;
            if (down)
            {
                typing = !e.Control && !e.Alt && ((code >= Keys.D0 && code <= Keys.Z) || code == Keys.Space || (code >= Keys.NumPad0 && code <= Keys.Divide) || (code >= Keys.Oem1 && code <= Keys.Oem102));
                if (typing) return;
                held.Add(code);
            }
            // Only a key whose press went out as a key is released on the other side.
            else if (!held.Remove(code)) return;
            Dictionary<string, object> packet = Packet("key");
            packet["key"] = (int)code;
            packet["down"] = down;
            send(packet);
        }
    }
}
