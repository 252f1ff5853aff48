using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuariRia
{
    internal static class Desktop
    {
        private const uint InputMouse = 0, InputKeyboard = 1;
        private const uint MouseMove = 0x0001, MouseWheel = 0x0800, MouseAbsolute = 0x8000;
        private const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyUnicode = 0x0004;
        private static readonly HashSet<ushort> HeldKeys = new HashSet<ushort>();
        private static readonly HashSet<string> HeldButtons = new HashSet<string>();

        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr handle, int id);
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

        // The union begins at the pointer-aligned offset, 4 in a 32-bit process and 8 in a 64-bit
        // one, because MouseInput holds a pointer-sized field.
        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            internal uint Type;
            internal InputUnion Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] internal MouseInput Mouse;
            [FieldOffset(0)] internal KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            internal int X, Y;
            internal uint Data, Flags, Time;
            internal IntPtr Extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            internal ushort Key, Scan;
            internal uint Flags, Time;
            internal IntPtr Extra;
        }

        internal static byte[] Capture(string session)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (Bitmap image = new Bitmap(screen.Width, screen.Height))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(image)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                stream.Write(Data.Hex(session), 0, 16);
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The decoded image is copied so that it no longer depends on the stream it was read from.
        /// </summary>
        internal static Image Decode(byte[] frame, string session)
        {
            byte[] expected = Data.Hex(session);
            for (int index = 0; index < 16; index++)
            {
                if (frame[index] != expected[index]) return null;
            }
            using (MemoryStream stream = new MemoryStream(frame, 16, frame.Length - 16))
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }

        internal static void Apply(Dictionary<string, object> packet)
        {
            bool down = Data.Flag(packet, "down");
            switch (Data.Text(packet, "kind"))
            {
                case "move":
                    Send(Pointer(packet, MouseMove));
                    break;
                case "button":
                    string button = Data.Text(packet, "button");
                    uint flag = ButtonDown(button);
                    Send(Pointer(packet, MouseMove | (down ? flag : flag * 2)));
                    if (down) HeldButtons.Add(button); else HeldButtons.Remove(button);
                    break;
                case "wheel":
                    Input wheel = new Input { Type = InputMouse };
                    wheel.Data.Mouse.Flags = MouseWheel;
                    wheel.Data.Mouse.Data = unchecked((uint)Convert.ToInt32(packet["delta"], CultureInfo.InvariantCulture));
                    Send(wheel);
                    break;
                case "key":
                    ushort key = Convert.ToUInt16(packet["key"], CultureInfo.InvariantCulture);
                    Send(Key(key, '\0', down ? 0 : KeyUp));
                    if (down) HeldKeys.Add(key); else HeldKeys.Remove(key);
                    break;
                case "text":
                    List<Input> strokes = new List<Input>();
                    foreach (char character in Data.Text(packet, "text"))
                    {
                        strokes.Add(Key(0, character, KeyUnicode));
                        strokes.Add(Key(0, character, KeyUnicode | KeyUp));
                    }
                    Send(strokes.ToArray());
                    break;
            }
        }

        internal static void Release()
        {
            List<Input> inputs = new List<Input>();
            foreach (ushort key in HeldKeys) inputs.Add(Key(key, '\0', KeyUp));
            foreach (string button in HeldButtons)
            {
                Input up = new Input { Type = InputMouse };
                up.Data.Mouse.Flags = ButtonDown(button) * 2;
                inputs.Add(up);
            }
            HeldKeys.Clear();
            HeldButtons.Clear();
            if (inputs.Count > 0) SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(Input)));
        }

        /// <summary>
        /// Absolute coordinates run from 0 to 65535 across the primary screen, whatever its size.
        /// </summary>
        private static Input Pointer(Dictionary<string, object> packet, uint flags)
        {
            Input input = new Input { Type = InputMouse };
            input.Data.Mouse.X = (int)Math.Round(Convert.ToDouble(packet["x"], CultureInfo.InvariantCulture) * 65535);
            input.Data.Mouse.Y = (int)Math.Round(Convert.ToDouble(packet["y"], CultureInfo.InvariantCulture) * 65535);
            input.Data.Mouse.Flags = flags | MouseAbsolute;
            return input;
        }

        /// <summary>
        /// Each button's up flag is twice its down flag.
        /// </summary>
        private static uint ButtonDown(string button)
        {
            switch (button)
            {
                case "left": return 0x0002;
                case "right": return 0x0008;
                case "middle": return 0x0020;
                default: throw new ArgumentException("Unknown button: " + button);
            }
        }

        private static Input Key(ushort key, char character, uint flags)
        {
            Input input = new Input { Type = InputKeyboard };
            input.Data.Keyboard.Key = key;
            input.Data.Keyboard.Scan = character;
            // Page Up to Delete, the arrows among them, are extended keys of the keyboard.
            input.Data.Keyboard.Flags = flags | (key >= 0x21 && key <= 0x2E ? KeyExtended : 0);
            return input;
        }

        private static void Send(params Input[] inputs)
        {
            if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) == 0) throw new Win32Exception();
        }
    }
}
