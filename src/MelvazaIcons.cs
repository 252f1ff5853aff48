/*
 * Turns a fixed set of icon names into Unicode code points and draws the matching glyph through
 * Typography.Draw, centred in a rectangle the caller gives.
 */
using System;
using System.Drawing;

namespace QuariRia {
    /// <summary>
    /// Maps fixed icon names to glyphs of the bundled icon font and draws them scaled to a box.
    /// </summary>
    internal static class MelvazaIcons {
        /// <summary>
        /// Matching is exact and case-sensitive, so a name that is unlisted, cased differently or
        /// null reaches the default branch and throws ArgumentException instead of falling back to
        /// any glyph.
        /// </summary>
        private static int Codepoint(string name) {
            switch (name) {
                case "close": return 0xE16A; case "minimize": return 0xE3E8; case "maximize": return 0xE1AE;
                case "restore": return 0xE1AF;
                case "home": return 0xE318; case "link": return 0xE380; case "book": return 0xE3DD;
                case "swap": return 0xE625; case "settings": return 0xE57F; case "sun": return 0xE10B;
                case "moon": return 0xE108; case "grid": return 0xE6B6; case "list": return 0xE6B5;
                case "fullscreen": return 0xE2CB; case "exit-fullscreen": return 0xE2CC;
                case "disconnect": return 0xE381; case "monitor": return 0xE1C3; case "camera": return 0xE130;
                // Code points above 0xFFFF, such as 0xF026A, lie outside the Basic Multilingual
                // Plane, so the string built in Draw holds a surrogate pair of two chars.
                case "keyboard": return 0xE351; case "zoom": return 0xE567; case "file": return 0xF026A;
                case "audio": return 0xF029A; case "clipboard": return 0xF587; case "privacy": return 0xE6BE;
                case "block": return 0xE0E1; case "video": return 0xF027E; case "restart": return 0xF0106;
                case "shield": return 0xE569;
                default: throw new ArgumentException("Unknown icon: " + name);
            }
        }
        internal static void Draw(Graphics g, string name, Rectangle bounds, Color color) {
            // The pixel font size equals the box height, so a 24-pixel-high box gives a 24-pixel
            // font. The font is disposed once drawing returns, and a zero or negative height makes
            // the Font constructor throw.
            using (var font = new Font("Segoe UI", bounds.Height, FontStyle.Regular, GraphicsUnit.Pixel)) {
                Typography.Draw(g, char.ConvertFromUtf32(Codepoint(name)), font, color, bounds,
                    ContentAlignment.MiddleCenter, false, false, true);
            }
        }
    }
}
