/*
 * Renders text and icon glyphs with WPF typography from fonts shipped in a fonts folder beside the
 * executable, then paints the result onto GDI+ surfaces. Verify confirms that the bundled faces
 * resolve to files inside that folder. Draw formats text, rasterizes it into a premultiplied
 * bitmap and draws that bitmap unscaled. Rendered bitmaps are kept in a 128-entry cache keyed on
 * every drawing input and evicted oldest-first.
 */
using System;using System.Collections.Generic;
using System.Drawing; using System.Drawing.Imaging; using System.Globalization;
using System.IO; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Forms;
namespace QuariRia {
 static class Typography {
  /// <summary>
  /// Declared before the family fields so static initialization sets it first, because LoadFamily
  /// reads it.
  /// </summary>
  static readonly string directory = Path.Combine(System.Windows.Forms.Application.StartupPath, "fonts");
  static readonly System.Windows.Media.FontFamily family = LoadFamily("Vazirmatn");
  static readonly System.Windows.Media.FontFamily icons = LoadFamily("Material Icons");
  /// <summary>
  /// The queue records insertion order for eviction, and the cache owns its bitmaps and disposes
  /// them.
  /// </summary>
  static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(); static readonly Queue<string> order=new Queue<string>();
  /// <summary>
  /// The trailing separator makes the Uri denote a folder, so the "./#name" reference looks for the
  /// family inside it.
  /// </summary>
  static System.Windows.Media.FontFamily LoadFamily(string name) { return new System.Windows.Media.FontFamily(new Uri(directory + Path.DirectorySeparatorChar), "./#" + name); }
  static Typeface Face(bool bold, bool icon) { return new Typeface(icon ? icons : family, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal); }
  /// <summary>
  /// Regular and bold must each resolve to a file whose full path lies under the fonts directory,
  /// so a same-named font found elsewhere fails the check. The icon font must map code point
  /// 0xF026A. Any failure throws InvalidOperationException with a user-facing message.
  /// </summary>
  internal static void Verify() { foreach (bool bold in new[] { false, true }) { GlyphTypeface gt; if (!Face(bold, false).TryGetGlyphTypeface(out gt) || !gt.FontUri.IsFile || !Path.GetFullPath(gt.FontUri.LocalPath).StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("فونت\u200Cهای همراه برنامه پیدا نشدند؛ برنامه را دوباره نصب یا کل فایل ZIP را استخراج کنید."); } GlyphTypeface icon; if (!Face(false, true).TryGetGlyphTypeface(out icon) || !icon.CharacterToGlyphMap.ContainsKey(0xF026A)) throw new InvalidOperationException("فایل آیکون\u200Cهای همراه برنامه پیدا نشد؛ برنامه را دوباره نصب یا کل فایل ZIP را استخراج کنید."); }
  internal static void Draw(Graphics g,string text,Font font,System.Drawing.Color color,Rectangle bounds,ContentAlignment alignment,bool rtl,bool wrap=true,bool icon=false){
   if(string.IsNullOrEmpty(text)||bounds.Width<1||bounds.Height<1)return;
   // Converts points to WPF units at 96 per inch, so 9pt becomes 12.
   double size=font.SizeInPoints*96/72;
   // Every input that changes the pixels is in the key, so a hit can reuse the bitmap as is.
   string key=text+"\0"+size+"|"+font.Bold+"|"+color.ToArgb()+"|"+bounds.Size+"|"+alignment+"|"+rtl+"|"+wrap+"|"+icon;
   Bitmap frame;
   if(!cache.TryGetValue(key,out frame)){
    DrawingVisual visual=new DrawingVisual();TextOptions.SetTextFormattingMode(visual,TextFormattingMode.Display);TextOptions.SetTextRenderingMode(visual,TextRenderingMode.Grayscale);
    SolidColorBrush brush=new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A,color.R,color.G,color.B));
    FormattedText formatted=new FormattedText(text,CultureInfo.GetCultureInfo(rtl?"fa-IR":"en-US"),rtl?System.Windows.FlowDirection.RightToLeft:System.Windows.FlowDirection.LeftToRight,Face(font.Bold,icon),size,brush,1);
    // Text lines get 1.25 times the font size, while icons get exactly the size. Without wrapping,
    // output is limited to one line.
    formatted.LineHeight=size*(icon?1:1.25);formatted.MaxTextWidth=bounds.Width;formatted.MaxTextHeight=bounds.Height;formatted.Trimming=wrap?TextTrimming.CharacterEllipsis:TextTrimming.WordEllipsis;if(!wrap)formatted.MaxLineCount=1;
    formatted.TextAlignment=alignment==ContentAlignment.TopCenter||alignment==ContentAlignment.MiddleCenter||alignment==ContentAlignment.BottomCenter?TextAlignment.Center:alignment==ContentAlignment.TopRight||alignment==ContentAlignment.MiddleRight||alignment==ContentAlignment.BottomRight?TextAlignment.Right:TextAlignment.Left;
    // Middle alignment centres the text block and bottom alignment pushes it down, clamped at 0
    // when the text is taller than the bounds. For example, a height of 40 with text 20 tall gives
    // 10 for middle and 20 for bottom.
    double dy=alignment==ContentAlignment.MiddleLeft||alignment==ContentAlignment.MiddleCenter||alignment==ContentAlignment.MiddleRight?Math.Max(0,(bounds.Height-formatted.Height)/2):alignment==ContentAlignment.BottomLeft||alignment==ContentAlignment.BottomCenter||alignment==ContentAlignment.BottomRight?Math.Max(0,bounds.Height-formatted.Height):0;
    using(DrawingContext context=visual.RenderOpen())context.DrawText(formatted,new System.Windows.Point(0,dy));
    // At 96 DPI one unit is one pixel. Pbgra32 has the same byte layout as Format32bppPArgb, so
    // pixels copy across without conversion.
    RenderTargetBitmap bitmap=new RenderTargetBitmap(bounds.Width,bounds.Height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);
    frame=new Bitmap(bounds.Width,bounds.Height,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    // Int32Rect.Empty copies the whole bitmap into a buffer of stride times height bytes.
    BitmapData data=frame.LockBits(new Rectangle(System.Drawing.Point.Empty,frame.Size),ImageLockMode.WriteOnly,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);try{bitmap.CopyPixels(Int32Rect.Empty,data.Scan0,data.Stride*frame.Height,data.Stride);}finally{frame.UnlockBits(data);}
    // Reached only on a cache miss, so the key is new. When the cache is full, the oldest entry is
    // disposed and removed first.
    if(cache.Count>=128){string evicted=order.Dequeue();cache[evicted].Dispose();cache.Remove(evicted);}cache.Add(key,frame);order.Enqueue(key);
   }g.DrawImageUnscaled(frame,bounds.Location);
  }
 }
}
