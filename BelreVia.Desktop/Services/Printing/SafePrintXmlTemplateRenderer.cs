/*
 * Turns a print template written in a small XML dialect into a text stream for a receipt, a
 * preparation ticket, a delta ticket or a table-change ticket. Each public entry point builds a
 * PrintXmlContext of string values from the order, the settings and the ticket. TryRender then
 * parses the XML through ParseSafe, which rejects DTDs, tags and attributes outside the allowlists
 * and some attribute values, and walks the root's children with RenderElement. Plain text is
 * padded to 32 or 42 characters. Styled text, tables and images become bracketed marker lines
 * carrying Base64 data for a later stage. Placeholders of the form ${key} and "if" conditions
 * resolve against the context, and items elements repeat their children once per line or payment
 * row.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BelreVia.Desktop.Services.Printing;

public static class SafePrintXmlTemplateRenderer
{
    /// <summary>
    /// ParseSafe requires every element, the root included, to have a local name in this set,
    /// compared ignoring case. A nested receipt or ticket is accepted and reaches the last branch
    /// of RenderElement, which only renders its children.
    /// </summary>
    private static readonly HashSet<string> AllowedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "receipt", "ticket", "text", "table", "row", "col", "line", "items", "image", "barcode", "qrcode"
    };

    /// <summary>
    /// Per-tag attribute allowlist: one attribute missing from its tag's set fails the whole
    /// template. Every tag accepts "if". Table takes "widths" but not "width", while col takes
    /// "width" and "colspan". This dictionary lists the same eleven tags as AllowedTags, so the
    /// lookup in ParseSafe always finds an entry for a tag that passed the first check.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> AllowedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["receipt"] = new(StringComparer.OrdinalIgnoreCase) { "width", "direction", "compact", "if" },
        ["ticket"] = new(StringComparer.OrdinalIgnoreCase) { "width", "direction", "compact", "if" },
        ["text"] = new(StringComparer.OrdinalIgnoreCase) { "value", "align", "bold", "underline", "italic", "size", "if" },
        ["table"] = new(StringComparer.OrdinalIgnoreCase) { "border", "padding", "widths", "if" },
        ["row"] = new(StringComparer.OrdinalIgnoreCase) { "if" },
        ["col"] = new(StringComparer.OrdinalIgnoreCase) { "value", "align", "width", "bold", "underline", "italic", "size", "colspan", "if" },
        ["line"] = new(StringComparer.OrdinalIgnoreCase) { "char", "if" },
        ["items"] = new(StringComparer.OrdinalIgnoreCase) { "source", "if" },
        ["image"] = new(StringComparer.OrdinalIgnoreCase) { "source", "align", "if" },
        ["barcode"] = new(StringComparer.OrdinalIgnoreCase) { "value", "if" },
        ["qrcode"] = new(StringComparer.OrdinalIgnoreCase) { "value", "if" }
    };

    /// <summary>
    /// An image source must equal one of these keys, ignoring case. Surrounding spaces or a ${...}
    /// placeholder fail. A listed source with no image data is skipped at render time rather than
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedImageSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "company.logo", "branch.logo", "template.header_image", "template.footer_image"
    };

    /// <summary>
    /// Accepted items sources, which ForSource maps to row lists. Routed and ticket lines resolve
    /// to the same list as order lines, so these three names are interchangeable inside a template.
    /// </summary>
    private static readonly HashSet<string> AllowedItemSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "order.lines", "routed.lines", "ticket.lines", "delta.lines", "order.payments"
    };

    /// <summary>
    /// Matches ${key} where key uses only letters, digits, underscores and dots, for example
    /// ${order.total}. Text such as ${order total} or ${order-total} does not match and is printed
    /// literally.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\$\{(?<key>[a-zA-Z0-9_.]+)\}", RegexOptions.Compiled);

    public static bool TryRenderReceipt(CachedPrintTemplate template, PosPrintOrder order, PrintSettings settings, out string content, out string warning)
    {
        // No ticket is passed, so ticket.destination, table.old and table.new resolve empty,
        // delta.lines has no rows, and the line sources read the order's own lines.
        var ctx = BuildOrderContext(order, settings, template, null, null, null);
        LogReceiptDiagnostics(template, order, ctx);
        return TryRender(template, ctx, Width(settings), out content, out warning);
    }

    // Design-time XML validator: no order context needed, runs the same XmlReader + tag/attribute
    // allowlist the real renderer applies before producing output.
    public static bool IsSafeTemplateXml(string xmlBody, out string warning)
    {
        // Success leaves the warning empty. Any exception from parsing or the allowlist checks
        // becomes a false result with that exception's message.
        warning = string.Empty;
        try
        {
            // Only the exceptions matter here, so the parsed document is discarded. Placeholders
            // and "if" conditions are not resolved, so a key that will render empty still passes.
            _ = ParseSafe(xmlBody);
            return true;
        }
        catch (Exception ex)
        {
            warning = ex.Message;
            return false;
        }
    }

    public static bool TryRenderPreparationTicket(CachedPrintTemplate template, RoutedPrintTicket ticket, PrintSettings settings, out string content, out string warning)
    {
        // The routed ticket's lines replace the order's lines for every line source, and its
        // destination name fills ticket.destination.
        var ctx = BuildOrderContext(ticket.Order, settings, template, ticket, null, null);
        return TryRender(template, ctx, Width(settings), out content, out warning);
    }

    public static bool TryRenderPreparationDeltaTicket(CachedPrintTemplate template, PreparationDeltaPrintTicket ticket, PrintSettings settings, out string content, out string warning)
    {
        // The delta ticket supplies the delta.lines rows and the destination. Order lines still
        // come from the order itself.
        var ctx = BuildOrderContext(ticket.Order, settings, template, null, ticket, null);
        return TryRender(template, ctx, Width(settings), out content, out warning);
    }

    public static bool TryRenderTableChangeTicket(CachedPrintTemplate template, TableChangePrintTicket ticket, PrintSettings settings, out string content, out string warning)
    {
        // The table-change ticket supplies table.old, table.new and the destination. The line
        // sources still read the order's lines.
        var ctx = BuildOrderContext(ticket.Order, settings, template, null, null, ticket);
        return TryRender(template, ctx, Width(settings), out content, out warning);
    }

    /// <summary>
    /// Returns false in two ways. A missing template or blank body gives an empty warning. A
    /// template that fails to parse or render gives a warning naming the template code. Any
    /// exception during rendering is caught here, so the public methods never throw for template
    /// content.
    /// </summary>
    private static bool TryRender(CachedPrintTemplate template, PrintXmlContext context, int width, out string content, out string warning)
    {
        content = string.Empty;
        warning = string.Empty;

        if (template is null || string.IsNullOrWhiteSpace(template.XmlBody))
        {
            return false;
        }

        try
        {
            // Parsing and validation finish before any output is built, so a rejected template
            // produces no partial content.
            var document = ParseSafe(template.XmlBody);
            var builder = new StringBuilder();

            // Only the root's children are rendered. The root is never passed to RenderElement, so
            // an "if" on the root is not evaluated, and among its attributes only compact is read.
            foreach (var element in document.Root?.Elements() ?? Enumerable.Empty<XElement>())
            {
                RenderElement(element, builder, context, width);
            }

            // Unless compact on the root is true, 1 or yes, the output ends with one extra blank
            // line.
            if (!IsTrue(document.Root?.Attribute("compact")?.Value))
            {
                builder.AppendLine();
            }

            content = builder.ToString();
            return true;
        }
        catch (Exception ex)
        {
            // The full exception, including the stack trace, goes only to the debug output. The
            // warning carries the template code and the message.
            warning = $"Print template '{template.Code}' is invalid and embedded fallback rendering was used: {ex.Message}";
            System.Diagnostics.Debug.WriteLine($"{warning}{Environment.NewLine}{ex}");
            return false;
        }
    }

    private static XDocument ParseSafe(string xml)
    {
        // With DTD processing prohibited, a document containing a DOCTYPE makes the reader throw.
        // With no resolver, no external resource is fetched during the load.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        using var textReader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(textReader, settings);
        var document = XDocument.Load(xmlReader, LoadOptions.None);
        // An empty or rootless body ends here as an exception, which callers report as an invalid
        // template.
        var root = document.Root ?? throw new InvalidOperationException("Template XML is empty.");

        if (!IsTag(root, "receipt") && !IsTag(root, "ticket"))
        {
            throw new InvalidOperationException("Template root must be receipt or ticket.");
        }

        // Descendants of the document include the root, so the root's tag and attributes pass
        // through the same checks as every nested element.
        foreach (var node in document.Descendants())
        {
            // Only the local name is compared, so a namespace prefix on an element does not change
            // which tag it counts as.
            var name = node.Name.LocalName;

            if (!AllowedTags.Contains(name))
            {
                throw new InvalidOperationException($"Unsupported template tag: {name}");
            }

            // Namespace declarations are exposed as attributes too, so an xmlns attribute on any
            // element fails the allowlist below.
            foreach (var attribute in node.Attributes())
            {
                var attrName = attribute.Name.LocalName;

                if (!AllowedAttributes.TryGetValue(name, out var allowedForTag) || !allowedForTag.Contains(attrName))
                {
                    throw new InvalidOperationException($"Unsupported attribute '{attrName}' on {name}.");
                }

                var value = attribute.Value ?? string.Empty;

                // Applies to every attribute value, not only sources, while element text content
                // is not checked. Values starting with a drive path, ./, ../ or /, and values
                // containing file: or one of the script-style markers anywhere, are rejected. For
                // example, value="1/2" passes and value="/2" fails.
                if (Regex.IsMatch(value, @"(javascript:|python:|eval\s*\(|exec\s*\(|__import__|^[a-zA-Z]:\\|^\.\.?[\\/]|^/|file:)", RegexOptions.IgnoreCase))
                {
                    throw new InvalidOperationException($"Unsafe value for '{attrName}' on {name}.");
                }

                // Exact set lookup ignoring case, so source=" company.logo" with a leading space
                // is rejected.
                if (IsTag(node, "image") &&
                    attrName.Equals("source", StringComparison.OrdinalIgnoreCase) &&
                    !AllowedImageSources.Contains(value))
                {
                    throw new InvalidOperationException($"Unsupported image source: {value}");
                }

                if (IsTag(node, "items") &&
                    attrName.Equals("source", StringComparison.OrdinalIgnoreCase) &&
                    !AllowedItemSources.Contains(value))
                {
                    throw new InvalidOperationException($"Unsupported items source: {value}");
                }

                // The numeric checks cover table padding, col colspan and col width, and only when
                // the value is not blank. The grouping means width is checked only on col tags.
                // For example, colspan="0", colspan="13" and width="abc" each throw. Later,
                // ParseBoundedInt still clamps these values when rendering.
                if ((attrName.Equals("padding", StringComparison.OrdinalIgnoreCase) ||
                     attrName.Equals("colspan", StringComparison.OrdinalIgnoreCase) ||
                     IsTag(node, "col") && attrName.Equals("width", StringComparison.OrdinalIgnoreCase)) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so "
                    // +3 " parses as 3.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    {
                        throw new InvalidOperationException($"Attribute '{attrName}' on {name} must be a number.");
                    }

                    if (attrName.Equals("padding", StringComparison.OrdinalIgnoreCase) && (parsed < 0 || parsed > 8))
                    {
                        throw new InvalidOperationException("Table padding must be between 0 and 8.");
                    }

                    if (attrName.Equals("colspan", StringComparison.OrdinalIgnoreCase) && (parsed < 1 || parsed > 12))
                    {
                        throw new InvalidOperationException("Column colspan must be between 1 and 12.");
                    }

                    if (attrName.Equals("width", StringComparison.OrdinalIgnoreCase) && (parsed < 1 || parsed > 12))
                    {
                        throw new InvalidOperationException("Column width must be between 1 and 12.");
                    }
                }

                // Checked through IsSafeWidths. An empty or all-comma widths value splits into no
                // parts and passes.
                if (IsTag(node, "table") &&
                    attrName.Equals("widths", StringComparison.OrdinalIgnoreCase) &&
                    !IsSafeWidths(value))
                {
                    throw new InvalidOperationException("Table widths must be comma-separated positive numbers.");
                }
            }
        }

        // The document is returned unchanged. Rendering reads the same tree that was validated.
        return document;
    }

    private static void RenderElement(XElement element, StringBuilder builder, PrintXmlContext context, int width)
    {
        // An element whose "if" is false is skipped together with its whole subtree.
        if (!ShouldRender(element, context))
        {
            return;
        }

        if (IsTag(element, "text"))
        {
            // A value attribute wins even when it is empty. value="" yields empty text, which
            // AppendText drops. Without the attribute, element.Value joins the text of all
            // descendants.
            var text = Resolve(element.Attribute("value")?.Value ?? element.Value, context);
            AppendText(builder, text, width, element.Attribute("align")?.Value, StyleFrom(element));
            return;
        }

        if (IsTag(element, "line"))
        {
            var marker = element.Attribute("char")?.Value;
            // Only the first character of char is used, and it is not trimmed. char="=" at width
            // 32 prints 32 equals signs, and a missing or empty char gives dashes.
            var c = string.IsNullOrEmpty(marker) ? '-' : marker[0];
            builder.AppendLine(new string(c, width));
            return;
        }

        if (IsTag(element, "table"))
        {
            RenderTable(element, builder, context, width);
            return;
        }

        if (IsTag(element, "row"))
        {
            RenderRow(element, builder, context, width);
            return;
        }

        if (IsTag(element, "items"))
        {
            var source = element.Attribute("source")?.Value;
            // An unknown or missing source yields no rows, so the children are silently skipped.
            var itemContexts = context.ForSource(source);

            // Children render once per row, in template order, and each uses that row's merged
            // context. So ${line.*} resolves per row and ${order.*} stays available.
            foreach (var itemContext in itemContexts)
            {
                foreach (var itemElement in element.Elements())
                {
                    RenderElement(itemElement, builder, itemContext, width);
                }
            }
            return;
        }

        if (IsTag(element, "image"))
        {
            var source = element.Attribute("source")?.Value ?? string.Empty;
            // A missing source, or one without data, is skipped and logged, so a template that
            // names an image the current template lacks still prints.
            if (context.TryGetImage(source, out var image))
            {
                AppendImage(builder, image, element.Attribute("align")?.Value);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"BelreVia print template image skipped: missing source={source}");
            }
            return;
        }

        if (IsTag(element, "barcode") || IsTag(element, "qrcode"))
        {
            // Both codes print as centred bracketed text, such as "[QR: 1042]". An empty resolved
            // value prints nothing. Style attributes are not accepted on these tags, so the text
            // is always plain.
            var value = Resolve(element.Attribute("value")?.Value ?? element.Value, context);
            var kind = IsTag(element, "qrcode") ? "QR" : "BARCODE";
            if (!string.IsNullOrWhiteSpace(value))
            {
                AppendText(builder, $"[{kind}: {value}]", width, "center");
            }
            return;
        }

        // The remaining tags are receipt, ticket and a col outside a row. They print nothing
        // themselves and only render their children in order.
        foreach (var child in element.Elements())
        {
            RenderElement(child, builder, context, width);
        }
    }

    /// <summary>
    /// Rows are collected into one table object and written as a single marker after all children
    /// are visited. Any non-row child is written to the builder immediately, so it appears above
    /// the table even when it sits between rows in the template.
    /// </summary>
    private static void RenderTable(XElement element, StringBuilder builder, PrintXmlContext context, int width)
    {
        var border = IsTrue(element.Attribute("border")?.Value);
        // Defaults to 0 when missing or not a number, otherwise clamped to 0..8.
        var padding = ParseBoundedInt(element.Attribute("padding")?.Value, 0, 0, 8);
        var table = new EmbeddedPrintTable
        {
            Border = border,
            Padding = padding,
            Widths = ParseWidths(element.Attribute("widths")?.Value)
        };

        foreach (var child in element.Elements())
        {
            // Each child's "if" is evaluated against the table's context. Rows inside items are
            // checked again below against their item context.
            if (!ShouldRender(child, context))
            {
                continue;
            }

            if (IsTag(child, "row"))
            {
                AddTableRow(table, child, context);
                continue;
            }

            if (IsTag(child, "items"))
            {
                var source = child.Attribute("source")?.Value;
                // Inside a table, each items row adds one table row per source row. Other children
                // of the items block render directly to the builder with the item context, again
                // ahead of the table marker.
                foreach (var itemContext in context.ForSource(source))
                {
                    foreach (var itemChild in child.Elements())
                    {
                        if (IsTag(itemChild, "row"))
                        {
                            if (ShouldRender(itemChild, itemContext))
                            {
                                AddTableRow(table, itemChild, itemContext);
                            }
                        }
                        else
                        {
                            RenderElement(itemChild, builder, itemContext, width);
                        }
                    }
                }
                continue;
            }

            RenderElement(child, builder, context, width);
        }

        // A table whose rows were all filtered out emits no marker at all.
        if (table.Rows.Count > 0)
        {
            AppendTable(builder, table);
        }
    }

    private static void AddTableRow(EmbeddedPrintTable table, XElement element, PrintXmlContext context)
    {
        // Only col children whose "if" passes become cells. Other child tags of a row are ignored
        // here.
        var cols = element.Elements()
            .Where(x => IsTag(x, "col") && ShouldRender(x, context))
            .ToList();

        if (cols.Count == 0)
        {
            return;
        }

        // Widths are fixed by the first row that can supply them. A row that derives none, such as
        // four plain columns, leaves the list empty for the next row to try, and once set the
        // widths never change.
        if (table.Widths.Count == 0)
        {
            // Column-width hints (1..12) derive fixed-width columns when any column opts in,
            // falling back to the default 3- and 2-column layouts.
            var widthHints = cols.Select(col => ParseBoundedInt(col.Attribute("width")?.Value, 0, 0, 12)).ToList();
            // When any column has a width hint, every column gets an entry and unhinted columns
            // count as 1. For example, hints 6, none and 2 give [6, 1, 2].
            if (widthHints.Any(widthHint => widthHint > 0))
            {
                table.Widths = widthHints.Select(widthHint => widthHint > 0 ? widthHint : 1d).ToList();
            }
            else if (cols.Count == 3 && cols.All(col => col.Attribute("colspan") is null))
            {
                // The three-column default sums to 100, with most space in the first column. Any
                // colspan on a column disables both defaults.
                table.Widths = new List<double> { 58, 14, 28 };
            }
            else if (cols.Count == 2 && cols.All(col => col.Attribute("colspan") is null))
            {
                table.Widths = new List<double> { 65, 35 };
            }
        }

        // Multi-line cell content is preserved as ordered renderable lines alongside the joined text.
        table.Rows.Add(new EmbeddedPrintTableRow
        {
            Cells = cols.Select(col =>
            {
                // Each cell keeps both the joined text and the per-line list with its own
                // alignment and style. ColSpan defaults to 1 and is clamped to 1..12.
                var (text, lines) = ResolveCellText(col, context);

                return new EmbeddedPrintTableCell
                {
                    Alignment = col.Attribute("align")?.Value ?? string.Empty,
                    ColSpan = ParseBoundedInt(col.Attribute("colspan")?.Value, 1, 1, 12),
                    Text = text,
                    Style = StyleFrom(col),
                    Lines = lines
                };
            }).ToList()
        });
    }

    private static void RenderRow(XElement element, StringBuilder builder, PrintXmlContext context, int width)
    {
        // Outside a table, a row prints directly to the builder as text rather than as a table
        // marker.
        var cols = element.Elements().Where(x => IsTag(x, "col") && ShouldRender(x, context)).ToList();
        if (cols.Count == 0) return;
        if (cols.Count == 1)
        {
            // A single column behaves like a text element, honouring its alignment and style.
            AppendText(builder, Resolve(cols[0].Attribute("value")?.Value ?? cols[0].Value, context), width, cols[0].Attribute("align")?.Value, StyleFrom(cols[0]));
            return;
        }

        // With two or more columns only the first and last columns are printed, and style
        // attributes on them are not applied.
        var left = Resolve(cols[0].Attribute("value")?.Value ?? cols[0].Value, context).Trim();
        var right = Resolve(cols[^1].Attribute("value")?.Value ?? cols[^1].Value, context).Trim();
        // The columns are padded apart to fill the width. At width 32, "Total" (5) and "120.00"
        // (6) get 21 spaces between them.
        var spaces = width - left.Length - right.Length;
        // When the two values do not fit with at least one space, the left value is wrapped first.
        // The right value then goes on its own line, right-aligned, or cut to the width if it is
        // longer.
        if (spaces < 1)
        {
            AppendWrapped(builder, left, width);
            builder.AppendLine(right.Length > width ? right[..width] : right.PadLeft(width));
            return;
        }

        builder.AppendLine(left + new string(' ', spaces) + right);
    }

    /// <summary>
    /// Builds a fixed-width cell of exactly width characters, except when padding leaves no room.
    /// Padding is applied on both sides, and the inner text is cut to the inner width, at least 1.
    /// Centring puts the extra space on the right: inner 10 and "abc" give PadLeft(6) and then
    /// PadRight(10), so three spaces before and four after.
    /// </summary>
    private static string FitCell(string value, int width, int padding, string align)
    {
        var inner = Math.Max(1, width - (padding * 2));
        var clean = (value ?? string.Empty).Trim();

        if (clean.Length > inner)
        {
            clean = clean[..inner];
        }

        var aligned = align?.Equals("right", StringComparison.OrdinalIgnoreCase) == true
            ? clean.PadLeft(inner)
            : align?.Equals("center", StringComparison.OrdinalIgnoreCase) == true
                ? clean.PadLeft((inner + clean.Length) / 2).PadRight(inner)
                : clean.PadRight(inner);

        return new string(' ', padding) + aligned + new string(' ', padding);
    }

    /// <summary>
    /// Wraps to the inner width and fits each chunk. Empty input still yields one blank padded line
    /// because of DefaultIfEmpty.
    /// </summary>
    private static List<string> WrapCell(string value, int width, int padding, string align)
    {
        var inner = Math.Max(1, width - (padding * 2));
        var chunks = WrapText(value, inner).DefaultIfEmpty(string.Empty);
        return chunks.Select(chunk => FitCell(chunk, width, padding, align)).ToList();
    }

    /// <summary>
    /// Accepts only true, 1 or yes, ignoring case and without trimming. So " true", "on" and null
    /// are all false.
    /// </summary>
    private static bool IsTrue(string? value) =>
        value?.Equals("true", StringComparison.OrdinalIgnoreCase) == true ||
        value?.Equals("1", StringComparison.OrdinalIgnoreCase) == true ||
        value?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Reads the four style attributes from one element only. Nothing is inherited from parent
    /// elements here.
    /// </summary>
    private static EmbeddedPrintStyle StyleFrom(XElement element) =>
        new()
        {
            Bold = IsTrue(element.Attribute("bold")?.Value),
            Underline = IsTrue(element.Attribute("underline")?.Value),
            Italic = IsTrue(element.Attribute("italic")?.Value),
            Size = NormalizeStyleSize(element.Attribute("size")?.Value)
        };

    /// <summary>
    /// A style counts only if it changes something. A size of "normal" with no flags prints as
    /// plain text, and a null style never does.
    /// </summary>
    private static bool HasStyle(EmbeddedPrintStyle? style) =>
        style is not null && (
            style.Bold ||
            style.Underline ||
            style.Italic ||
            !style.Size.Equals("normal", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tests whether the attributes are present, not their values. bold="false" still counts as
    /// overriding the parent's style.
    /// </summary>
    private static bool HasStyleAttributes(XElement element) =>
        element.Attribute("bold") is not null ||
        element.Attribute("underline") is not null ||
        element.Attribute("italic") is not null ||
        element.Attribute("size") is not null;

    /// <summary>
    /// The child's style replaces the parent's completely, with no merging. For a col with
    /// bold="true" and a child text with only size="large", the child text is large but not bold.
    /// </summary>
    private static EmbeddedPrintStyle? ChooseStyle(EmbeddedPrintStyle parent, EmbeddedPrintStyle child, bool useChild) =>
        useChild ? child : parent;

    /// <summary>
    /// Splits on line breaks, drops blank lines and trims each line. "A\r\n\r\n B" gives two
    /// entries, "A" and "B", which share the same alignment and style.
    /// </summary>
    private static List<EmbeddedPrintText> BuildTextLines(string? text, string? align, EmbeddedPrintStyle? style) =>
        (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => new EmbeddedPrintText
            {
                Text = line.Trim(),
                Alignment = align ?? string.Empty,
                Style = style
            })
            .ToList();

    /// <summary>
    /// Trims and lower-cases the size, so " LARGE " becomes "large". Any value outside the four
    /// known sizes is logged and treated as normal.
    /// </summary>
    private static string NormalizeStyleSize(string? size)
    {
        if (string.IsNullOrWhiteSpace(size))
        {
            return "normal";
        }

        var normalized = size.Trim().ToLowerInvariant();
        if (normalized is "small" or "normal" or "large" or "double")
        {
            return normalized;
        }

        System.Diagnostics.Debug.WriteLine($"BelreVia print template ignored unsupported size='{size}'.");
        return "normal";
    }

    /// <summary>
    /// An unparseable or missing value returns the default unclamped. A parsed value is clamped, so
    /// "20" with the range 0..8 gives 8.
    /// </summary>
    private static int ParseBoundedInt(string? value, int defaultValue, int min, int max) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, min, max)
            : defaultValue;

    // Width values are 1..100 percentages of paper width; fractional values are accepted.
    private static bool IsSafeWidths(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(part => decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out var width) && width > 0 && width <= 100);

    /// <summary>
    /// A blank or invalid value returns an empty list, which lets AddTableRow derive the widths.
    /// "50, 25.5,24.5" gives [50, 25.5, 24.5]. Parsing goes through decimal with the invariant
    /// culture, so the values match what IsSafeWidths accepted.
    /// </summary>
    private static List<double> ParseWidths(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IsSafeWidths(value))
        {
            return new List<double>();
        }

        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => (double)decimal.Parse(part, NumberStyles.Number, CultureInfo.InvariantCulture))
            .ToList();
    }

    private static bool ShouldRender(XElement element, PrintXmlContext context)
    {
        // A missing or blank condition always renders.
        var condition = element.Attribute("if")?.Value;
        if (string.IsNullOrWhiteSpace(condition))
        {
            return true;
        }

        // A leading "!" inverts the result. Only the "!" itself is stripped, and any space after
        // it survives into Resolve and is trimmed later by IsTruthy.
        var invert = condition.Trim().StartsWith("!", StringComparison.Ordinal);
        var key = condition.Trim();
        if (invert)
        {
            key = key[1..];
        }

        // The condition is resolved as template text, so it needs the ${key} form, for example
        // if="${order.tax}" or if="!${order.tax}". A bare key stays literal text and counts as
        // true.
        var value = Resolve(key, context);
        var truthy = IsTruthy(value);
        return invert ? !truthy : truthy;
    }

    private static bool IsTruthy(string? value)
    {
        // Blank values, "false" and "-" are false, ignoring case.
        var trimmed = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A value that parses as a number is true only when it is non-zero. Any non-numeric text
        // is true. Because amounts are formatted with the current culture, "0.00" is false and a
        // discount of "-5.00" is true.
        return !decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out var number) || number != 0;
    }

    /// <summary>
    /// Unknown keys resolve to an empty string instead of staying as ${key}.
    /// </summary>
    private static string Resolve(string value, PrintXmlContext context) =>
        PlaceholderRegex.Replace(value ?? string.Empty, match => context.Resolve(match.Groups["key"].Value));

    private static void AppendText(StringBuilder builder, string text, int width, string? align, EmbeddedPrintStyle? style = null)
    {
        // Text is trimmed first, and blank text prints nothing, not even an empty line.
        text = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Styled text skips width handling entirely and is emitted as a marker for a later stage
        // to lay out.
        if (HasStyle(style))
        {
            AppendStyledText(builder, text, align, style);
            return;
        }

        // Centring applies only to text shorter than the width. At width 32, "Thanks" (6) is
        // padded left to 19 and then right to 32, leaving 13 spaces before it. Longer text falls
        // through to wrapping.
        if (align?.Equals("center", StringComparison.OrdinalIgnoreCase) == true && text.Length < width)
        {
            builder.AppendLine(text.PadLeft((width + text.Length) / 2).PadRight(width));
            return;
        }

        if (align?.Equals("right", StringComparison.OrdinalIgnoreCase) == true && text.Length < width)
        {
            builder.AppendLine(text.PadLeft(width));
            return;
        }

        // Left alignment, an unknown alignment, and centred or right text too long for one line
        // all end up word-wrapped.
        AppendWrapped(builder, text, width);
    }

    private static void AppendWrapped(StringBuilder builder, string text, int width)
    {
        // Each wrapped chunk ends with its own line terminator.
        foreach (var line in WrapText(text, width))
            builder.AppendLine(line);
    }

    // Word-wraps text into width-bounded chunks, splitting at the last space where possible.
    private static IEnumerable<string> WrapText(string text, int width)
    {
        // Trimmed empty text yields no lines at all.
        text = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
            yield break;

        // A width below 1 is raised to 1, so the loop always makes progress.
        width = Math.Max(1, width);
        // Existing line breaks are kept. Each source line is wrapped separately, and blank source
        // lines are dropped.
        var rawLines = text.Replace("\r\n", "\n").Split('\n');
        foreach (var rawLine in rawLines)
        {
            var remaining = rawLine.Trim();
            while (remaining.Length > width)
            {
                // Searches backward from the width position for a space. At width 10, "hello big
                // world" splits at index 9 into "hello big" and "world". A space exactly at index
                // width also counts, so a full-width word before it fits.
                var splitAt = remaining.LastIndexOf(' ', Math.Min(width, remaining.Length - 1));
                // With no usable space, or only one at the start, the text is cut hard at the
                // width.
                if (splitAt <= 0)
                    splitAt = width;
                yield return remaining[..splitAt].TrimEnd();
                remaining = remaining[splitAt..].TrimStart();
            }

            if (remaining.Length > 0)
                yield return remaining;
        }
    }

    private static void AppendImage(StringBuilder builder, CachedPrintTemplateImageResource image, string? align)
    {
        // An image with no data writes nothing.
        if (string.IsNullOrWhiteSpace(image.Base64Data))
        {
            return;
        }

        // The marker fields are separated by pipes, so pipes in the key, MIME type or alignment
        // are escaped. The Base64 data is written as is, because the Base64 alphabet contains no
        // pipe.
        builder.AppendLine($"[[POSX_IMAGE|{EscapeToken(image.SourceKey)}|{EscapeToken(image.MimeType)}|{EscapeToken(align ?? string.Empty)}|{image.Base64Data}]]");
    }

    private static void AppendStyledText(StringBuilder builder, string text, string? align, EmbeddedPrintStyle style)
    {
        var payload = new EmbeddedPrintText
        {
            Text = text,
            Alignment = align ?? string.Empty,
            Style = style
        };
        // The text, alignment and style are serialized to JSON, then Base64-encoded. This keeps
        // the marker on one line and free of pipes, whatever characters the text contains.
        var json = JsonSerializer.Serialize(payload);
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        builder.AppendLine($"[[POSX_TEXT|{encoded}]]");
    }

    private static void AppendTable(StringBuilder builder, EmbeddedPrintTable table)
    {
        // The whole table, with its widths, border, padding and every cell's lines and styles,
        // travels as one Base64 JSON payload.
        var json = JsonSerializer.Serialize(table);
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        builder.AppendLine($"[[POSX_TABLE|{encoded}]]");
    }

    // Returns both the single-string cell text and an ordered per-line renderable form. A value=
    // attribute wins; otherwise the rendered <text> children are joined in template order with a
    // line break, and other children are skipped. Without text children the cell's own content is used.
    private static (string Text, List<EmbeddedPrintText> Lines) ResolveCellText(XElement col, PrintXmlContext context)
    {
        // The column's own style applies to a value attribute, to the fallback content, and to
        // child texts that carry no style attributes.
        var style = StyleFrom(col);
        var valueAttr = col.Attribute("value")?.Value;
        // A present value attribute wins even when it is empty. value="" gives empty text and no
        // lines, and the column's children are ignored.
        if (valueAttr is not null)
        {
            var single = Resolve(valueAttr, context);
            return (single, BuildTextLines(single, col.Attribute("align")?.Value, style));
        }

        var lines = new List<EmbeddedPrintText>();
        foreach (var child in col.Elements())
        {
            // Each child's own "if" is evaluated against the cell's context before its tag is
            // checked.
            if (!ShouldRender(child, context))
            {
                continue;
            }

            if (!IsTag(child, "text"))
            {
                continue;
            }

            // A child's value attribute beats its inner text, as with a standalone text element.
            var childText = Resolve(child.Attribute("value")?.Value ?? child.Value, context).Trim();
            if (!string.IsNullOrWhiteSpace(childText))
            {
                // A child's alignment falls back to the column's alignment, and its style follows
                // ChooseStyle.
                lines.AddRange(BuildTextLines(
                    childText,
                    child.Attribute("align")?.Value ?? col.Attribute("align")?.Value,
                    ChooseStyle(style, StyleFrom(child), HasStyleAttributes(child))));
            }
        }

        if (lines.Count > 0)
        {
            // The joined form uses the platform line break. The per-line list keeps each line's
            // own alignment and style.
            return (string.Join(Environment.NewLine, lines.Select(line => line.Text)), lines);
        }

        // The fallback reads the column's whole inner text, trimmed, and splits it into lines with
        // the column's alignment and style.
        var fallback = Resolve(col.Value, context).Trim();
        return (fallback, BuildTextLines(fallback, col.Attribute("align")?.Value, style));
    }

    /// <summary>
    /// Percent-encodes pipes only. "a|b" becomes "a%7Cb", and null becomes an empty string.
    /// </summary>
    private static string EscapeToken(string value) =>
        (value ?? string.Empty).Replace("|", "%7C");

    /// <summary>
    /// Compares the local name ignoring case, so &lt;TEXT&gt; and &lt;text&gt; render the same.
    /// </summary>
    private static bool IsTag(XElement element, string tag) =>
        element.Name.LocalName.Equals(tag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A 58 mm receipt gets 32 characters per line, and every other width gets 42.
    /// </summary>
    private static int Width(PrintSettings settings) =>
        settings.ReceiptWidth == ReceiptWidth.Mm58 ? 32 : 42;

    private static PrintXmlContext BuildOrderContext(PosPrintOrder order, PrintSettings settings, CachedPrintTemplate? template, RoutedPrintTicket? routedTicket, PreparationDeltaPrintTicket? deltaTicket, TableChangePrintTicket? tableTicket)
    {
        // Snapshot fee first, service-line recompute as fallback.
        var dineInServiceFee = ResolveDineInServiceFee(order);
        // Builds one flat, case-insensitive map of strings; a duplicate key in this initializer
        // would throw at runtime. Both company.name and branch.name come from the business name.
        // Optional amounts are left empty when zero, so if="${order.tax}" hides a zero tax.
        // order.received is filled only when there are no payment lines. order.due never goes
        // below zero: a total of 100 with 120 paid gives 0.00. Item counts sum only positive
        // quantities, so 2, 1.5 and -1 give "3.5". A null source value resolves as empty.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["company.name"] = order.BusinessName,
            ["branch.name"] = order.BusinessName,
            ["workstation.code"] = string.IsNullOrWhiteSpace(settings.WorkstationCode) ? settings.PreparationWorkstationId : settings.WorkstationCode,
            ["workstation.name"] = string.IsNullOrWhiteSpace(settings.WorkstationName) ? settings.PreparationWorkstationName : settings.WorkstationName,
            ["cashier.name"] = order.CashierName,
            ["order.origin_code"] = NormalizeOriginCode(order.OriginCode),
            ["order.origin_label"] = NormalizeOriginLabel(order.OriginCode, order.OriginLabel),
            ["customer.name"] = order.CustomerName,
            ["customer.phone"] = order.CustomerPhone,
            ["customer.mobile"] = order.CustomerMobile,
            ["customer.address"] = order.CustomerAddress,
            ["customer.note"] = order.CustomerNote,
            ["delivery.shipping_time"] = order.DeliveryShippingTime,
            ["delivery.agent_name"] = order.DeliveryAgentName,
            ["delivery.agent_phone"] = order.DeliveryAgentPhone,
            ["order.number"] = order.OrderNumber,
            ["order.time"] = Date(order.CreatedAt),
            ["print.time"] = Date(DateTime.Now),
            ["order.type"] = order.OrderTypeName,
            ["order.table"] = order.TableNumber,
            ["order.note"] = order.OrderNote,
            ["order.general_note"] = order.OrderNote,
            ["order.void_reason"] = order.VoidReason,
            ["order.items_total"] = Money(order.Subtotal),
            // Explicit gross-subtotal token alias; both keys share the identical value.
            ["order.subtotal"] = Money(order.Subtotal),
            ["order.discount"] = order.Discount > 0 ? "-" + Money(order.Discount) : string.Empty,
            ["order.tax"] = order.Taxes > 0 ? Money(order.Taxes) : string.Empty,
            ["order.delivery_fee"] = order.DeliveryFee > 0 ? Money(order.DeliveryFee) : string.Empty,
            ["order.dine_in_service_fee"] = dineInServiceFee > 0 ? Money(dineInServiceFee) : string.Empty,
            ["order.service_fee"] = dineInServiceFee > 0 ? Money(dineInServiceFee) : string.Empty,
            ["order.dine_in_service_mode"] = order.DineInServiceMode,
            ["order.dine_in_service_percent"] = order.DineInServicePercent > 0 ? Percent(order.DineInServicePercent) : string.Empty,
            ["order.total"] = Money(order.Total),
            ["order.received"] = order.PaymentLines.Count == 0 && order.AmountReceived > 0 ? Money(order.AmountReceived) : string.Empty,
            ["order.change"] = order.ChangeAmount > 0 ? Money(order.ChangeAmount) : string.Empty,
            ["order.due"] = Money(Math.Max(0m, order.Total - order.AmountPaid)),
            ["order.items_count"] = Quantity(order.Lines.Where(line => line.Quantity > 0).Sum(line => line.Quantity)),
            ["order.total_qty"] = Quantity(order.Lines.Where(line => line.Quantity > 0).Sum(line => line.Quantity)),
            ["receipt.footer"] = string.IsNullOrWhiteSpace(order.FooterText) ? settings.FooterText : order.FooterText,
            ["ticket.destination"] = routedTicket?.DestinationName ?? deltaTicket?.DestinationName ?? tableTicket?.DestinationName ?? string.Empty,
            ["table.old"] = tableTicket?.OldTableNumber ?? string.Empty,
            ["table.new"] = tableTicket?.NewTableNumber ?? string.Empty,
            ["template.header_image"] = HasImageResource(template, "template.header_image") ? "1" : string.Empty,
            ["template.footer_image"] = HasImageResource(template, "template.footer_image") ? "1" : string.Empty
        };

        // A routed ticket's lines replace the order's lines. Each line becomes its own value map
        // for items rows.
        var orderLines = (routedTicket?.Lines ?? order.Lines).Select(LineValues).ToList();
        // A blank payment name prints as "Payment". payment.received shows the tendered amount,
        // not the applied amount.
        var payments = order.PaymentLines.Select(payment => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["payment.name"] = string.IsNullOrWhiteSpace(payment.Name) ? "Payment" : payment.Name,
            ["payment.amount"] = Money(payment.Amount),
            ["payment.received"] = Money(payment.TenderedAmount)
        }).ToList();

        // delta.lines has rows only when a delta ticket is supplied.
        var deltaLines = (deltaTicket?.Lines ?? Array.Empty<PreparationDeltaPrintLine>()).Select(DeltaValues).ToList();
        // The template travels with the context so image elements can look up resources while
        // rendering.
        return new PrintXmlContext(values, orderLines, payments, deltaLines, template);
    }

    // Prefers the order's dine-in service fee snapshot; otherwise sums the order's service-charge lines.
    private static decimal ResolveDineInServiceFee(PosPrintOrder order)
    {
        // A positive snapshot fee is used as is, even when service-charge lines exist.
        if (order.DineInServiceFee > 0)
        {
            return order.DineInServiceFee;
        }

        // Each matching line adds its LineTotal when positive, otherwise unit price times
        // quantity. A line with total 0, price 5 and quantity 2 adds 10.
        return order.Lines
            .Where(IsDineInServiceLine)
            .Sum(line => line.LineTotal > 0 ? line.LineTotal : line.UnitPrice * line.Quantity);
    }

    private static bool IsDineInServiceLine(PosPrintLine line)
    {
        // The product id, name and note are joined and searched ignoring case. Any one of the
        // three markers in any field marks the line.
        var markers = $"{line.ProductId} {line.ProductName} {line.LineNote}".Trim();
        return markers.Contains("POSX-DINEIN-SERVICE", StringComparison.OrdinalIgnoreCase)
            || markers.Contains("Dine-In Service", StringComparison.OrdinalIgnoreCase)
            || markers.Contains("Service Charge", StringComparison.OrdinalIgnoreCase);
    }

    // Structured diagnostics for receipt rendering.
    private static void LogReceiptDiagnostics(CachedPrintTemplate? template, PosPrintOrder order, PrintXmlContext context)
    {
        // Resolves the fee through the same context lookup and truthiness test that an
        // if="${order.dine_in_service_fee}" condition would use. Only receipts are logged.
        var resolvedFee = context.Resolve("order.dine_in_service_fee");
        System.Diagnostics.Debug.WriteLine(
            "BelreVia print template receipt " +
            $"template={template?.Code ?? "(none)"} version={template?.Version.ToString(CultureInfo.InvariantCulture) ?? "0"} " +
            $"order={order.OrderNumber} type={order.OrderTypeName} rawDineInServiceFee={order.DineInServiceFee:N2} " +
            $"resolvedDineInServiceFee='{resolvedFee}' serviceFeeCondition={IsTruthy(resolvedFee)}");
    }

    /// <summary>
    /// A blank product name prints as "Item". has_combo_details is "1" when either combo text is
    /// present and empty otherwise, so it works directly as an "if" value.
    /// </summary>
    private static Dictionary<string, string> LineValues(PosPrintLine line) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["line.id"] = line.LineId,
        ["line.product_id"] = line.ProductId,
        ["line.product_name"] = string.IsNullOrWhiteSpace(line.ProductName) ? "Item" : line.ProductName,
        ["line.qty"] = Quantity(line.Quantity),
        ["line.unit_price"] = Money(line.UnitPrice),
        ["line.total"] = Money(line.LineTotal),
        ["line.category"] = line.CategoryName,
        ["line.note"] = line.LineNote,
        ["line.modifiers"] = line.ModifierSummary,
        // Combo-component detail summary, empty for normal items.
        // Kitchen variant falls back to the public text when it is empty.
        ["line.combo_details_text"] = line.ComboDetailsText,
        ["line.combo_details_kitchen_text"] = string.IsNullOrWhiteSpace(line.ComboDetailsKitchenText)
            ? line.ComboDetailsText
            : line.ComboDetailsKitchenText,
        ["line.has_combo_details"] = string.IsNullOrWhiteSpace(line.ComboDetailsText) && string.IsNullOrWhiteSpace(line.ComboDetailsKitchenText)
            ? string.Empty
            : "1"
    };

    private static Dictionary<string, string> DeltaValues(PreparationDeltaPrintLine delta)
    {
        // Starts from the full line values, so ${line.*} keys work inside delta.lines rows as
        // well.
        var values = LineValues(delta.Line);
        // Any delta type not listed, including QuantityChange, gets the "QTY CHANGE" label.
        values["delta.type"] = delta.DeltaType switch
        {
            PreparationDeltaType.New => "NEW",
            PreparationDeltaType.Add => "ADD",
            PreparationDeltaType.Void => "VOID/CANCEL",
            PreparationDeltaType.NoteModifierChange => "NOTE/MODIFIER CHANGE",
            PreparationDeltaType.OrderNoteChange => "ORDER NOTE UPDATE",
            _ => "QTY CHANGE"
        };

        // Add always shows a plus and Void always a minus, whatever the sign stored in the change.
        // QuantityChange takes its sign from the value, so -1.5 gives "-1.5". Other types show the
        // new quantity without a sign.
        values["delta.qty"] = delta.DeltaType switch
        {
            PreparationDeltaType.Add => "+" + Quantity(Math.Abs(delta.ChangedQuantity)),
            PreparationDeltaType.Void => "-" + Quantity(Math.Abs(delta.ChangedQuantity)),
            PreparationDeltaType.QuantityChange => (delta.ChangedQuantity >= 0 ? "+" : "-") + Quantity(Math.Abs(delta.ChangedQuantity)),
            _ => Quantity(delta.NewQuantity)
        };
        values["delta.previous_qty"] = Quantity(delta.PreviousQuantity);
        values["delta.new_qty"] = Quantity(delta.NewQuantity);
        values["line.note"] = delta.Line.LineNote;
        return values;
    }

    /// <summary>
    /// Money uses the current culture with two decimals and group separators, for example 1234.5
    /// gives "1,234.50" under an en-US culture. Quantity and Percent drop trailing zeros, so 2.50
    /// gives "2.5".
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);
    private static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);
    private static string Percent(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);
    private static string Date(DateTime value) => value.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);

    private static string NormalizeOriginCode(string? value)
    {
        // Both call-center spellings normalize to the upper-case code.
        if (string.Equals(value, "CALL_CENTER", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "call_center", StringComparison.OrdinalIgnoreCase))
        {
            return "CALL_CENTER";
        }

        // Three source codes collapse to BRANCH. Any other value is returned trimmed, so " web "
        // gives "web", and null gives an empty string.
        return string.Equals(value, "BRANCH", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "POS_EXPRESS", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "desktop_pos", StringComparison.OrdinalIgnoreCase)
            ? "BRANCH"
            : value?.Trim() ?? string.Empty;
    }

    private static string NormalizeOriginLabel(string? code, string? label)
    {
        // A non-blank label is used as given, only trimmed. Otherwise a label is derived from the
        // normalized code, and unknown codes get an empty label.
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label.Trim();
        }

        var normalized = NormalizeOriginCode(code);
        return normalized switch
        {
            "CALL_CENTER" => "Call Center",
            "BRANCH" => "Branch",
            _ => string.Empty
        };
    }

    private static bool HasImageResource(CachedPrintTemplate? template, string source)
    {
        // With no template, no image flag is set, so "if" conditions on the image keys are false.
        if (template is null)
        {
            return false;
        }

        if (source.Equals("template.header_image", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(template.HeaderImageBase64))
        {
            return true;
        }

        if (source.Equals("template.footer_image", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(template.FooterImageBase64))
        {
            return true;
        }

        // Other keys, such as the logo sources, count only when a resource with that key has data.
        // This matches the lookup order in TryGetImage.
        return template.ImageResources.Any(resource =>
            resource.SourceKey.Equals(source, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(resource.Base64Data));
    }

    /// <summary>
    /// Holds the values for one rendering scope. Item contexts copy the value map but share the row
    /// lists and the template with their parent.
    /// </summary>
    private sealed class PrintXmlContext
    {
        private readonly Dictionary<string, string> _values;
        private readonly IReadOnlyList<Dictionary<string, string>> _orderLines;
        private readonly IReadOnlyList<Dictionary<string, string>> _payments;
        private readonly IReadOnlyList<Dictionary<string, string>> _deltaLines;
        private readonly CachedPrintTemplate? _template;

        public PrintXmlContext(
            Dictionary<string, string> values,
            IReadOnlyList<Dictionary<string, string>> orderLines,
            IReadOnlyList<Dictionary<string, string>> payments,
            IReadOnlyList<Dictionary<string, string>> deltaLines,
            CachedPrintTemplate? template)
        {
            _values = values;
            _orderLines = orderLines;
            _payments = payments;
            _deltaLines = deltaLines;
            _template = template;
        }

        /// <summary>
        /// A missing key and a null value both resolve to an empty string.
        /// </summary>
        public string Resolve(string key) => _values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

        public bool TryGetImage(string source, out CachedPrintTemplateImageResource image)
        {
            // The resource list is checked first and takes the first key match ignoring case. A
            // match without data falls through to the header and footer fields.
            image = _template?.ImageResources.FirstOrDefault(resource => resource.SourceKey.Equals(source, StringComparison.OrdinalIgnoreCase)) ?? new CachedPrintTemplateImageResource();
            if (!string.IsNullOrWhiteSpace(image.Base64Data))
            {
                return true;
            }

            if (source.Equals("template.header_image", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_template?.HeaderImageBase64))
            {
                // Header and footer fields are always labelled image/png in the marker.
                image = new CachedPrintTemplateImageResource
                {
                    SourceKey = "template.header_image",
                    MimeType = "image/png",
                    Base64Data = _template.HeaderImageBase64
                };
                return true;
            }

            if (source.Equals("template.footer_image", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_template?.FooterImageBase64))
            {
                image = new CachedPrintTemplateImageResource
                {
                    SourceKey = "template.footer_image",
                    MimeType = "image/png",
                    Base64Data = _template.FooterImageBase64
                };
                return true;
            }

            // Here the out parameter holds an empty resource, and the caller logs the skip.
            return false;
        }

        /// <summary>
        /// Each source row gets a copy of the order-level values with its own keys written over
        /// them, so ${line.*} and ${payment.*} resolve inside items while ${order.*} still works.
        /// The source name is matched ignoring case, as the allowlist is. Routed and ticket lines
        /// share one list, and an unknown source yields no rows.
        /// </summary>
        public IEnumerable<PrintXmlContext> ForSource(string? source)
        {
            var rows = source?.ToLowerInvariant() switch
            {
                "order.payments" => _payments,
                "delta.lines" => _deltaLines,
                "order.lines" or "routed.lines" or "ticket.lines" => _orderLines,
                _ => Array.Empty<Dictionary<string, string>>()
            };

            foreach (var row in rows)
            {
                // Each row's map is a fresh copy, so row keys never leak into the parent or into
                // sibling rows.
                var merged = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
                foreach (var pair in row)
                {
                    merged[pair.Key] = pair.Value;
                }
                // Rows are produced lazily. Each child context keeps the full lists, so an items
                // block nested inside another iterates its whole list again for every outer row.
                yield return new PrintXmlContext(merged, _orderLines, _payments, _deltaLines, _template);
            }
        }
    }
}
