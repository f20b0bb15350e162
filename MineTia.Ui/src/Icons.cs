/*
 * Builds inline SVG icons as MarkupString values, which Blazor writes into the page as raw markup.
 * Each glyph method hands its own drawing body to Svg. Svg wraps it in one shared outer svg
 * element with a 24-unit viewBox, a currentColor stroke and rounded caps and joins, so the size
 * argument only scales the drawing and the colour follows the surrounding text. Logo is built
 * apart from Svg with fixed settings.
 */
namespace MineTia.Ui;

/// <summary>Inline SVG glyphs (24-unit stroke icons drawn in currentColor).</summary>
public static class Icons
{
    /// <summary>
    /// Size sets only the width and height attributes while the viewBox stays 0 0 24 24, so Svg(16,
    /// ...) draws the same 24-unit body shrunk to 16 pixels. Cls is appended after the fixed ico
    /// class; a null cls interpolates as empty and gives class="ico ". The aria-hidden attribute
    /// stops screen readers from announcing the glyph, so a button that shows only an icon needs
    /// its own title or text.
    /// </summary>
    static MarkupString Svg(int size, string? cls, string body) => new(
        $"<svg class=\"ico {cls}\" width=\"{size}\" height=\"{size}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
        $"stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{body}</svg>");

    /// <summary>
    /// Unlike the glyph methods, the logo does not go through Svg. It has a fixed 18-pixel size, a
    /// heavier 2.2 stroke width, and no ico class or aria-hidden attribute. Being a property, it
    /// builds a new MarkupString on each read.
    /// </summary>
    public static MarkupString Logo => new(
        "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linejoin=\"round\">" +
        "<path d=\"M3 20V5l5 7 4-7 4 7 5-7v15\"/></svg>");

    /// <summary>
    /// Every glyph method defaults to 16 pixels and no extra class. Callers pass a size to scale
    /// it, as AlertsCenter does with Info(16) for its bell button, and a class to style one use.
    /// </summary>
    public static MarkupString Activity(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M22 12h-4l-3 9L9 3l-3 9H2\"/>");
    public static MarkupString Book(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M4 19.5A2.5 2.5 0 0 1 6.5 17H20V2H6.5A2.5 2.5 0 0 0 4 4.5v15z\"/><path d=\"M6.5 17A2.5 2.5 0 0 0 4 19.5 2.5 2.5 0 0 0 6.5 22H20v-5\"/>");
    public static MarkupString Columns(int size = 16, string? cls = null) => Svg(size, cls, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M9 3v18M15 3v18\"/>");
    public static MarkupString Copy(int size = 16, string? cls = null) => Svg(size, cls, "<rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\"/><path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"/>");
    public static MarkupString Dollar(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M12 1v22M17 5H9.5a3.5 3.5 0 0 0 0 7h5a3.5 3.5 0 0 1 0 7H6\"/>");
    public static MarkupString Filter(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M22 3H2l8 9.46V19l4 2v-8.54L22 3z\"/>");
    public static MarkupString Folder(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"/>");
    public static MarkupString Gear(int size = 16, string? cls = null) => Svg(size, cls, "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 2v3M12 19v3M4.2 4.2l2.1 2.1M17.7 17.7l2.1 2.1M2 12h3M19 12h3M4.2 19.8l2.1-2.1M17.7 6.3l2.1-2.1\"/>");
    public static MarkupString Grid(int size = 16, string? cls = null) => Svg(size, cls, "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\"/><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\"/><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\"/><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\"/>");
    public static MarkupString Heart(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M20.8 4.6a5.5 5.5 0 0 0-7.8 0L12 5.7l-1-1.1a5.5 5.5 0 0 0-7.8 7.8l1 1.1L12 21l7.8-7.5 1-1.1a5.5 5.5 0 0 0 0-7.8z\"/>");
    public static MarkupString Info(int size = 16, string? cls = null) => Svg(size, cls, "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 16v-4M12 8h.01\"/>");
    public static MarkupString PanelB(int size = 16, string? cls = null) => Svg(size, cls, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M3 15h18\"/>");
    public static MarkupString PanelL(int size = 16, string? cls = null) => Svg(size, cls, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M9 3v18\"/>");
    public static MarkupString Pencil(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M17 3a2.8 2.8 0 1 1 4 4L7.5 20.5 2 22l1.5-5.5L17 3z\"/>");
    public static MarkupString Plus(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M12 5v14M5 12h14\"/>");
    public static MarkupString Radio(int size = 16, string? cls = null) => Svg(size, cls, "<circle cx=\"12\" cy=\"12\" r=\"2\"/><path d=\"M16.2 7.8a6 6 0 0 1 0 8.5M7.8 16.2a6 6 0 0 1 0-8.5M19 5a10 10 0 0 1 0 14M5 19A10 10 0 0 1 5 5\"/>");
    public static MarkupString Refresh(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M23 4v6h-6M1 20v-6h6\"/><path d=\"M3.5 9a9 9 0 0 1 14.9-3.4L23 10M1 14l4.6 4.4A9 9 0 0 0 20.5 15\"/>");
    public static MarkupString Scroll(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"/><path d=\"M14 2v6h6M16 13H8M16 17H8M10 9H8\"/>");
    public static MarkupString Search(int size = 16, string? cls = null) => Svg(size, cls, "<circle cx=\"11\" cy=\"11\" r=\"8\"/><path d=\"M21 21l-4.35-4.35\"/>");
    public static MarkupString Sigma(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M18 7V4H6l6 8-6 8h12v-3\"/>");
    public static MarkupString Star(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z\"/>");
    public static MarkupString Sun(int size = 16, string? cls = null) => Svg(size, cls, "<circle cx=\"12\" cy=\"12\" r=\"5\"/><path d=\"M12 1v2M12 21v2M4.2 4.2l1.4 1.4M18.4 18.4l1.4 1.4M1 12h2M21 12h2M4.2 19.8l1.4-1.4M18.4 5.6l1.4-1.4\"/>");
    public static MarkupString Swap(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M17 1l4 4-4 4\"/><path d=\"M3 11V9a4 4 0 0 1 4-4h14M7 23l-4-4 4-4\"/><path d=\"M21 13v2a4 4 0 0 1-4 4H3\"/>");
    public static MarkupString Ticket(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M2 9a3 3 0 0 0 0 6v3a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-3a3 3 0 0 0 0-6V6a2 2 0 0 0-2-2H4a2 2 0 0 0-2 2z\"/><path d=\"M13 5v2M13 17v2M13 11v2\"/>");
    /// <summary>
    /// Each call formats its markup anew; nothing is cached between renders.
    /// </summary>
    public static MarkupString X(int size = 16, string? cls = null) => Svg(size, cls, "<path d=\"M18 6L6 18M6 6l12 12\"/>");
}
