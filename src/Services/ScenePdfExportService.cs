/*
 * Renders a list of scenes into a landscape A4 PDF as a grid of preview cards, three columns by
 * four rows, twelve per page. Export registers a PdfSharp font resolver once per process, builds
 * the fonts and computes the page count. It then hands each page to DrawPage, which draws the
 * header, that page's slice of cards and a page number. Each card shows a preview taken from bytes
 * or a file, or a placeholder, with the name shortened to fit. All text uses one family name,
 * which the resolver maps to the first of several Windows font files that exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using XFontStyleEx = PdfSharp.Drawing.XFontStyleEx;

namespace evvoVel.Services;

/// <summary>
/// Either preview source may be absent; non-empty bytes are tried before the path.
/// </summary>
public sealed record ScenePdfExportItem(string Name, string? PreviewImagePath, byte[]? PreviewImageBytes);

public static class ScenePdfExportService
{
    private const int Columns = 3;
    private const int Rows = 4;
    /// <summary>
    /// Guarded by FontResolverLock so the global resolver is assigned only once.
    /// </summary>
    private static bool _fontResolverConfigured;
    private static readonly object FontResolverLock = new();
    /// <summary>
    /// The only family the resolver answers to; every font here must use it.
    /// </summary>
    private const string PdfFontFamily = "ScenePdfCjk";

    private static void EnsureFontResolver()
    {
        lock (FontResolverLock)
        {
            if (_fontResolverConfigured)
            {
                return;
            }

            // If no font file is found, the resolver constructor throws before the flag is set, so
            // the next export tries again.
            GlobalFontSettings.FontResolver = new ScenePdfFontResolver();
            _fontResolverConfigured = true;
        }
    }

    public static void Export(string outputPath, string title, IReadOnlyList<ScenePdfExportItem> scenes)
    {
        EnsureFontResolver();
        using var document = new PdfDocument();
        document.Info.Title = title;
        document.Info.Subject = "3D场景库列表";
        document.Info.Creator = "calneRel Virtual Set Manager";
        var titleFont = new XFont(PdfFontFamily, 16, XFontStyleEx.Bold);
        var metaFont = new XFont(PdfFontFamily, 8.5, XFontStyleEx.Regular);
        var nameFont = new XFont(PdfFontFamily, 9.5, XFontStyleEx.Bold);
        var emptyFont = new XFont(PdfFontFamily, 11d, XFontStyleEx.Regular);
        // For example, 25 scenes need ceil(25 / 12) = 3 pages. An empty list still produces one
        // page, which carries the empty-list message.
        var pages = Math.Max(1, (int)Math.Ceiling(scenes.Count / (double)(Columns * Rows)));
        for (int page = 0; page < pages; page++)
        {
            var pdfPage = document.AddPage();
            pdfPage.Size = PdfSharp.PageSize.A4;
            pdfPage.Orientation = PdfSharp.PageOrientation.Landscape;
            // Each page's graphics object is disposed before the next page is added.
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            DrawPage(graphics, pdfPage.Width.Point, pdfPage.Height.Point, title, scenes, page, pages, titleFont, metaFont, nameFont, emptyFont);
        }

        document.Save(outputPath);
    }

    private static void DrawPage(XGraphics graphics, double pageWidth, double pageHeight, string title, IReadOnlyList<ScenePdfExportItem> scenes, int pageIndex, int pageCount, XFont titleFont, XFont metaFont, XFont nameFont, XFont emptyFont)
    {
        // All sizes are in points.
        const double left = 28, top = 28, right = 28, bottom = 28, headerHeight = 42, columnGap = 12, rowGap = 10;
        var contentLeft = left;
        var contentTop = top + headerHeight;
        var contentWidth = pageWidth - left - right;
        // The extra 18 points keep the cards clear of the page-number footer.
        var contentHeight = pageHeight - contentTop - bottom - 18;
        // On a page 842 points wide, the content is 786 wide and each card is (786 − 24) / 3 = 254
        // wide.
        var cardWidth = (contentWidth - columnGap * (Columns - 1)) / Columns;
        var cardHeight = (contentHeight - rowGap * (Rows - 1)) / Rows;

        graphics.DrawString(title, titleFont, XBrushes.Black, new XRect(left, top, contentWidth, 22), XStringFormats.TopLeft);
        // The header shows the total scene count for the whole export, not just this page, and the
        // local export time.
        graphics.DrawString($"共 {scenes.Count} 个场景  ·  导出时间 {DateTime.Now:yyyy-MM-dd HH:mm}", metaFont, new XSolidBrush(XColor.FromArgb(92, 101, 116)), new XRect(left, top + 24, contentWidth, 14), XStringFormats.TopLeft);

        // Page index 1 starts at scene 12.
        var start = pageIndex * Columns * Rows;
        for (int i = 0; i < Columns * Rows; i++)
        {
            var sceneIndex = start + i;
            // The last page stops at the end of the list and leaves the remaining slots blank.
            if (sceneIndex >= scenes.Count) break;
            // Cards fill row by row: slot 4 goes to row 1, column 1.
            var row = i / Columns;
            var column = i % Columns;
            var x = contentLeft + column * (cardWidth + columnGap);
            var y = contentTop + row * (cardHeight + rowGap);
            DrawSceneCard(graphics, scenes[sceneIndex], new XRect(x, y, cardWidth, cardHeight), nameFont);
        }

        // Reached only for an empty list, which always means a single page.
        if (scenes.Count == 0)
        {
            graphics.DrawString("当前筛选条件下没有场景", emptyFont, XBrushes.Gray, new XRect(left, contentTop, contentWidth, contentHeight), XStringFormats.Center);
        }

        graphics.DrawString($"{pageIndex + 1} / {pageCount}", metaFont, new XSolidBrush(XColor.FromArgb(112, 121, 136)), new XRect(left, pageHeight - bottom - 12, contentWidth, 12), XStringFormats.TopRight);
    }

    private static void DrawSceneCard(XGraphics graphics, ScenePdfExportItem scene, XRect bounds, XFont nameFont)
    {
        // The image area is the card minus the 23-point name strip, inset by 1 point so it stays
        // inside the border.
        const double radius = 5, nameHeight = 23;
        var border = new XPen(XColor.FromArgb(219, 224, 232), 0.8);
        var imageBounds = new XRect(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - nameHeight - 1);
        graphics.DrawRoundedRectangle(new XSolidBrush(XColor.FromArgb(248, 249, 251)), bounds.X, bounds.Y, bounds.Width, bounds.Height, radius, radius);
        graphics.DrawRoundedRectangle(border, bounds.X, bounds.Y, bounds.Width, bounds.Height, radius, radius);

        // Any missing or unreadable preview gets a grey placeholder in the same area.
        if (!TryDrawPreview(graphics, scene, imageBounds))
        {
            graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(232, 235, 240)), imageBounds);
            graphics.DrawString("无预览", nameFont, new XSolidBrush(XColor.FromArgb(130, 138, 150)), imageBounds, XStringFormats.Center);
        }

        var name = string.IsNullOrWhiteSpace(scene.Name) ? "未命名场景" : scene.Name;
        graphics.DrawString(TrimToFit(graphics, name, nameFont, bounds.Width - 16), nameFont, new XSolidBrush(XColor.FromArgb(27, 37, 55)), new XRect(bounds.X + 8, bounds.Bottom - nameHeight + 3, bounds.Width - 16, nameHeight - 7), XStringFormats.CenterLeft);
    }

    private static bool TryDrawPreview(XGraphics graphics, ScenePdfExportItem scene, XRect bounds)
    {
        try
        {
            using Stream? stream = scene.PreviewImageBytes is { Length: > 0 }
                ? new MemoryStream(scene.PreviewImageBytes, writable: false)
                : null;
            // Bytes win over the path, and a path is used only if the file exists. The using
            // declarations dispose the stream and the image.
            using var image = stream != null
                ? XImage.FromStream(stream)
                : !string.IsNullOrWhiteSpace(scene.PreviewImagePath) && File.Exists(scene.PreviewImagePath)
                    ? XImage.FromFile(scene.PreviewImagePath)
                    : null;
            if (image == null)
            {
                return false;
            }

            // Scales to fit while keeping the aspect ratio, then centres the image. A 400×300
            // image in a 252×89 box uses min(0.63, 0.297) = 0.297, is drawn at about 119×89, and
            // is offset about 67 points from the left.
            var scale = Math.Min(bounds.Width / image.PointWidth, bounds.Height / image.PointHeight);
            var drawWidth = image.PointWidth * scale;
            var drawHeight = image.PointHeight * scale;
            var drawX = bounds.X + (bounds.Width - drawWidth) / 2;
            var drawY = bounds.Y + (bounds.Height - drawHeight) / 2;
            graphics.DrawImage(image, drawX, drawY, drawWidth, drawHeight);
            return true;
        }
        catch
        {
            // Any decode or draw error falls back to the placeholder.
            return false;
        }
    }

    /// <summary>
    /// Removes one character at a time from the end until the text plus "..." fits. At least one
    /// character is kept even if that still overflows, and each step costs one measurement.
    /// </summary>
    private static string TrimToFit(XGraphics graphics, string value, XFont font, double maxWidth)
    {
        if (graphics.MeasureString(value, font).Width <= maxWidth) return value;
        var length = value.Length;
        while (length > 1 && graphics.MeasureString(value[..length] + "...", font).Width > maxWidth)
        {
            length--;
        }

        return value[..length] + "...";
    }

    private sealed class ScenePdfFontResolver : IFontResolver
    {
        private const string FaceName = "ScenePdfCjk-Regular";
        private readonly string _fontPath;

        /// <summary>
        /// Uses the first of three font files under the Windows Fonts folder that exists, and
        /// throws if none of them do.
        /// </summary>
        public ScenePdfFontResolver()
        {
            var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var candidates = new[]
            {
                Path.Combine(windowsDirectory, "Fonts", "simhei.ttf"),
                Path.Combine(windowsDirectory, "Fonts", "Deng.ttf"),
                Path.Combine(windowsDirectory, "Fonts", "NotoSansSC-VF.ttf")
            };
            _fontPath = candidates.FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("未找到可用于生成 PDF 的中文字体。");
        }

        /// <summary>
        /// Reads the font file from disk on each request, and only for the single face name this
        /// resolver issues.
        /// </summary>
        public byte[]? GetFont(string faceName)
        {
            return string.Equals(faceName, FaceName, StringComparison.Ordinal)
                ? File.ReadAllBytes(_fontPath)
                : null;
        }

        /// <summary>
        /// Matches the family name without regard to case. One regular font file serves every
        /// style, so the bold and italic flags ask PdfSharp to simulate those styles.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return string.Equals(familyName, PdfFontFamily, StringComparison.OrdinalIgnoreCase)
                ? new FontResolverInfo(FaceName, isBold, isItalic)
                : null;
        }
    }
}
