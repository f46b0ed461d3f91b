/*
 * Prints receipt text through the WPF print dialog by turning it into a FlowDocument in which most
 * lines print as monospaced text and lines holding [[POSX_TEXT|…]], [[POSX_IMAGE|…]] or
 * [[POSX_TABLE|…]] markers become styled paragraphs, images or tables. PrintAsync checks the job,
 * clamps the copy count and calls PrintOneCopy for each copy; PrintOneCopy picks the queue, builds
 * the document with AddContentBlocks and prints it. AddContentBlocks buffers plain lines and
 * flushes them before each marker block, so output order follows the input. All work runs
 * synchronously, and PrintAsync converts the exceptions it catches into failed PrintResults.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Printing;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Services.Printing;

public class WindowsTextPrinterAdapter : IPrinterAdapter
{
    public IReadOnlyList<string> GetAvailablePrinters()
    {
        try
        {
            // Returns queue full names sorted ordinally by default string order; any failure while
            // listing queues yields an empty list instead of an exception.
            using var server = new LocalPrintServer();
            return server.GetPrintQueues()
                .Select(queue => queue.FullName)
                .OrderBy(x => x)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        // Missing or blank content fails before any printer is touched.
        if (job == null)
            return Task.FromResult(PrintResult.Failure("Print job is missing."));
        if (string.IsNullOrWhiteSpace(job.Content))
            return Task.FromResult(PrintResult.Failure("Print job content is empty."));

        try
        {
            // Copies outside 1–5 are pulled into range, so 0 prints one copy and 9 prints five.
            var copies = Math.Clamp(job.Copies, 1, 5);
            for (var copy = 0; copy < copies; copy++)
            {
                // Cancellation is only checked between copies; a copy already sent is not
                // interrupted, and earlier copies stay printed when a later one is cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                PrintOneCopy(job);
            }

            return Task.FromResult(PrintResult.Success($"Printed {copies} receipt copy/copies."));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult(PrintResult.Failure("Printing was cancelled."));
        }
        catch (PrintQueueException ex)
        {
            return Task.FromResult(PrintResult.Failure("Printer unavailable: " + ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Task.FromResult(PrintResult.Failure("Printer permission denied: " + ex.Message));
        }
        catch (Exception ex)
        {
            return Task.FromResult(PrintResult.Failure("Printing failed: " + ex.Message));
        }
    }

    private static void PrintOneCopy(PrintJob job)
    {
        // A fresh dialog per copy; with no printer name its default queue is used.
        var dialog = new PrintDialog();
        if (!string.IsNullOrWhiteSpace(job.PrinterName))
        {
            using var server = new LocalPrintServer();
            // The name may match either the queue's full name or its short name, ignoring case.
            var queue = server.GetPrintQueues().FirstOrDefault(x =>
                string.Equals(x.FullName, job.PrinterName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Name, job.PrinterName, StringComparison.OrdinalIgnoreCase));
            if (queue == null)
                throw new PrintQueueException(0, "Printer '" + job.PrinterName + "' was not found.", job.PrinterName);
            dialog.PrintQueue = queue;
        }

        // Consolas at 11 matches the default FontSizeFor size, and an infinite column width keeps
        // the receipt in a single column.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            PagePadding = new Thickness(12),
            ColumnWidth = double.PositiveInfinity
        };

        AddContentBlocks(document, job.Content);

        // Page size comes from the chosen queue's printable area, so it is set after the queue
        // assignment above.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // A blank job name falls back to a fixed receipt title.
        dialog.PrintDocument(paginator, string.IsNullOrWhiteSpace(job.JobName) ? "POS Express Receipt" : job.JobName);
    }

    private static void AddContentBlocks(FlowDocument document, string content)
    {
        var textLines = new List<string>();
        // CRLF is normalised so splitting on '\n' leaves no stray '\r'. Markers are detected on
        // the trimmed line, but plain lines are kept raw so leading spaces used for alignment
        // survive. Lines "A", "B", a table marker, then "C" become paragraph "A\nB", the table,
        // then paragraph "C". A marker line that fails to parse is printed as literal text.
        foreach (var rawLine in (content ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            if (TryParseTextMarker(rawLine.Trim(), out var styledText))
            {
                FlushText(document, textLines);
                AddStyledText(document, styledText);
            }
            else if (TryParseImageMarker(rawLine.Trim(), out var image))
            {
                FlushText(document, textLines);
                AddImage(document, image);
            }
            else if (TryParseTableMarker(rawLine.Trim(), out var table))
            {
                FlushText(document, textLines);
                AddTable(document, table);
            }
            else
            {
                textLines.Add(rawLine);
            }
        }

        FlushText(document, textLines);
    }

    /// <summary>
    /// All buffered lines go into one margin-free paragraph and the list is cleared for reuse; an
    /// empty buffer adds nothing.
    /// </summary>
    private static void FlushText(FlowDocument document, List<string> lines)
    {
        if (lines.Count == 0)
            return;

        document.Blocks.Add(new Paragraph(new Run(string.Join(Environment.NewLine, lines))) { Margin = new Thickness(0) });
        lines.Clear();
    }

    private static void AddStyledText(FlowDocument document, EmbeddedPrintText text)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0), TextAlignment = Alignment(text.Alignment) };
        // Each line of a text marker becomes its own run, separated by LineBreaks, all sharing the
        // marker's style and alignment.
        foreach (var line in (text.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            if (paragraph.Inlines.Count > 0)
                paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(StyledRun(line, text.Style));
        }

        document.Blocks.Add(paragraph);
    }

    private static void AddImage(FlowDocument document, EmbeddedPrintImage image)
    {
        try
        {
            using var memory = new MemoryStream(image.Data);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, which lets the MemoryStream be
            // disposed when this block ends; Freeze then makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memory;
            bitmap.EndInit();
            bitmap.Freeze();

            // Width is capped at 220 while keeping aspect ratio; alignment "right" or "center"
            // (any case) is honoured, and anything else aligns left.
            var picture = new Image
            {
                Source = bitmap,
                MaxWidth = 220,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = image.Alignment.Equals("right", StringComparison.OrdinalIgnoreCase)
                    ? System.Windows.HorizontalAlignment.Right
                    : image.Alignment.Equals("center", StringComparison.OrdinalIgnoreCase)
                        ? System.Windows.HorizontalAlignment.Center
                        : System.Windows.HorizontalAlignment.Left
            };

            document.Blocks.Add(new BlockUIContainer(picture) { Margin = new Thickness(0, 0, 0, 4) });
        }
        catch (Exception ex)
        {
            // A broken image is logged and skipped so the rest of the receipt still prints.
            Debug.WriteLine("BelreVia print image skipped source=" + image.SourceKey + ": " + ex);
        }
    }

    private static void AddTable(FlowDocument document, EmbeddedPrintTable table)
    {
        if (table.Rows.Count == 0)
            return;

        // Column count is the widest row counting each cell's span, with spans below 1 counted as
        // 1; rows of spans 1,1,1 and 2,1 both give 3, and narrower rows leave trailing columns
        // empty.
        var columnCount = table.Rows.Max(row => row.Cells.Sum(cell => Math.Max(1, cell.ColSpan)));
        if (columnCount <= 0)
            return;

        var flowTable = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 2, 0, 3)
        };

        var widths = NormalizeWidths(table.Widths, columnCount);
        foreach (var width in widths)
            flowTable.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });

        var group = new TableRowGroup();
        foreach (var row in table.Rows)
        {
            var flowRow = new TableRow();
            foreach (var cell in row.Cells)
            {
                var paragraph = new Paragraph { Margin = new Thickness(0), TextAlignment = Alignment(cell.Alignment) };
                // A cell with no Lines falls back to a single line built from its Text, Alignment
                // and Style.
                var lines = cell.Lines.Count > 0
                    ? cell.Lines
                    : new List<EmbeddedPrintText> { new EmbeddedPrintText { Text = cell.Text ?? string.Empty, Alignment = cell.Alignment, Style = cell.Style } };
                foreach (var line in lines)
                {
                    if (paragraph.Inlines.Count > 0)
                        paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(StyledRun(line.Text, line.Style));
                }

                var tableCell = new TableCell(paragraph)
                {
                    Padding = new Thickness(Math.Clamp(table.Padding, 0, 8)),
                    BorderThickness = table.Border ? new Thickness(0.75) : new Thickness(0),
                    BorderBrush = table.Border ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent,
                    ColumnSpan = Math.Max(1, cell.ColSpan)
                };
                flowRow.Cells.Add(tableCell);
            }

            group.Rows.Add(flowRow);
        }

        flowTable.RowGroups.Add(group);
        document.Blocks.Add(flowTable);
    }

    /// <summary>
    /// Star widths are relative. Non-positive entries are dropped, extras beyond the column count
    /// cut, and missing ones padded with 1: widths [50, 0, 30] for 3 columns become [50, 30, 1].
    /// With no usable widths, two or three columns get preset ratios that favour the first column,
    /// and any other count gets equal widths.
    /// </summary>
    private static List<double> NormalizeWidths(IReadOnlyList<double> widths, int columnCount)
    {
        var result = widths.Where(width => width > 0).Take(columnCount).ToList();
        if (result.Count == 0)
        {
            result = columnCount switch
            {
                2 => new List<double> { 65, 35 },
                3 => new List<double> { 58, 14, 28 },
                _ => Enumerable.Repeat(1d, columnCount).ToList()
            };
        }

        while (result.Count < columnCount)
            result.Add(1);
        return result;
    }

    /// <summary>
    /// Null or unrecognised alignment falls back to Left.
    /// </summary>
    private static System.Windows.TextAlignment Alignment(string align) => align?.Equals("right", StringComparison.OrdinalIgnoreCase) == true ? System.Windows.TextAlignment.Right
        : align?.Equals("center", StringComparison.OrdinalIgnoreCase) == true ? System.Windows.TextAlignment.Center
        : System.Windows.TextAlignment.Left;

    private static Run StyledRun(string text, EmbeddedPrintStyle style)
    {
        // A null style is replaced with a new EmbeddedPrintStyle, so unstyled cells and lines
        // still render.
        style ??= new EmbeddedPrintStyle();
        var run = new Run(text ?? string.Empty)
        {
            FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
            FontSize = FontSizeFor(style.Size)
        };
        if (style.Underline)
            run.TextDecorations = TextDecorations.Underline;
        return run;
    }

    /// <summary>
    /// Sizes are matched after trimming and lower-casing; unknown or blank sizes use 11, the
    /// document's base size.
    /// </summary>
    private static double FontSizeFor(string size) => (size ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "small" => 9,
        "large" => 14,
        "double" => 18,
        _ => 11
    };

    public static bool TryParseImageMarker(string line, out EmbeddedPrintImage image)
    {
        // The out value is set before any check, so callers never get a null image even when
        // parsing fails.
        image = new EmbeddedPrintImage(string.Empty, string.Empty, string.Empty, Array.Empty<byte>());
        const string prefix = "[[POSX_IMAGE|";
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(prefix, StringComparison.Ordinal) || !line.EndsWith("]]", StringComparison.Ordinal))
            return false;

        // The body between the prefix and the closing "]]" must split on '|' into exactly four
        // fields; the first three may carry a literal pipe as "%7C", and the last is Base64 image
        // data.
        var body = line.Substring(prefix.Length, line.Length - prefix.Length - 2);
        var parts = body.Split('|');
        if (parts.Length != 4)
            return false;

        try
        {
            var bytes = Convert.FromBase64String(parts[3]);
            image = new EmbeddedPrintImage(Unescape(parts[0]), Unescape(parts[1]), Unescape(parts[2]), bytes);
            // Zero-length data counts as a failed parse, so the line falls through to the other
            // parsers and is printed as text.
            return bytes.Length > 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("BelreVia print image marker invalid: " + ex);
            return false;
        }
    }

    public static bool TryParseTextMarker(string line, out EmbeddedPrintText text)
    {
        text = new EmbeddedPrintText();
        const string prefix = "[[POSX_TEXT|";
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(prefix, StringComparison.Ordinal) || !line.EndsWith("]]", StringComparison.Ordinal))
            return false;

        var encoded = line.Substring(prefix.Length, line.Length - prefix.Length - 2);
        try
        {
            // The payload is Base64 of UTF-8 JSON; a null deserialisation becomes an empty object,
            // and blank Text counts as not a marker.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            text = JsonSerializer.Deserialize<EmbeddedPrintText>(json) ?? new EmbeddedPrintText();
            return !string.IsNullOrWhiteSpace(text.Text);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("BelreVia print text marker invalid: " + ex);
            return false;
        }
    }

    public static bool TryParseTableMarker(string line, out EmbeddedPrintTable table)
    {
        table = new EmbeddedPrintTable();
        const string prefix = "[[POSX_TABLE|";
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(prefix, StringComparison.Ordinal) || !line.EndsWith("]]", StringComparison.Ordinal))
            return false;

        var encoded = line.Substring(prefix.Length, line.Length - prefix.Length - 2);
        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            table = JsonSerializer.Deserialize<EmbeddedPrintTable>(json) ?? new EmbeddedPrintTable();
            // A table with no rows is reported as a failed parse.
            return table.Rows.Count > 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("BelreVia print table marker invalid: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Only "%7C" is restored to "|"; no other escape is decoded.
    /// </summary>
    private static string Unescape(string value) => (value ?? string.Empty).Replace("%7C", "|");
}
