/*
 * Turns raw OCR boxes into readable text. Format drops unusable boxes, optionally puts them in
 * visual reading order, merges them into rows by vertical overlap, and groups rows into paragraphs
 * using the median box height as the scale. It then builds the final string and records each row's
 * and paragraph's offsets, so OcrLayout can map a text position or a box back to its row.
 * OcrLayoutSettings carries the user options and copies them to and from WatermarkSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace BelbeRex.Services.Ocr
{
    /// <summary>
    /// User-selectable cleanup for OCR output.
    /// </summary>
    public sealed class OcrLayoutSettings
    {
        /// <summary>
        /// With no stored settings, rows within a paragraph keep their own lines, CJK spacing is
        /// cleaned and boxes are put in visual order.
        /// </summary>
        public bool MergeParagraphs { get; set; } = false;
        public bool RemoveCjkSpaces { get; set; } = true;
        public bool VisualOrder { get; set; } = true;
        public bool ShowBoxes { get; set; } = true;

        public OcrLayoutSettings Clone()
        {
            return new OcrLayoutSettings
            {
                MergeParagraphs = this.MergeParagraphs,
                RemoveCjkSpaces = this.RemoveCjkSpaces,
                VisualOrder = this.VisualOrder,
                ShowBoxes = this.ShowBoxes
            };
        }

        public static OcrLayoutSettings FromSettings(BelbeRex.Models.WatermarkSettings? settings)
        {
            if (settings == null)
            {
                return new OcrLayoutSettings();
            }

            return new OcrLayoutSettings
            {
                MergeParagraphs = settings.OcrMergeParagraphs,
                RemoveCjkSpaces = settings.OcrRemoveCjkSpaces,
                VisualOrder = settings.OcrVisualOrder,
                ShowBoxes = settings.OcrShowBoxes
            };
        }

        public void ApplyTo(BelbeRex.Models.WatermarkSettings? settings)
        {
            if (settings == null)
            {
                return;
            }

            settings.OcrMergeParagraphs = this.MergeParagraphs;
            settings.OcrRemoveCjkSpaces = this.RemoveCjkSpaces;
            settings.OcrVisualOrder = this.VisualOrder;
            settings.OcrShowBoxes = this.ShowBoxes;
        }
    }

    /// <summary>Visual row assembled from one or more OCR boxes.</summary>
    public sealed class OcrLayoutRow
    {
        public Rect Bounds { get; set; }
        public List<OcrBlock> Blocks { get; } = new List<OcrBlock>();
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Stays -1 until BuildText places the row. After that, TextStart and TextLength locate
        /// Text inside OcrLayout.PlainText.
        /// </summary>
        public int TextStart { get; set; } = -1;
        public int TextLength { get; set; }
        public int ParagraphIndex { get; set; } = -1;
    }

    public sealed class OcrLayoutParagraph
    {
        public int TextStart { get; set; }
        public int TextLength { get; set; }
        public List<OcrLayoutRow> Rows { get; } = new List<OcrLayoutRow>();
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Finished text plus offset maps, so callers can hit-test text offsets
    /// without re-running the layout.
    /// </summary>
    public sealed class OcrLayout
    {
        public static OcrLayout Empty { get; } = new OcrLayout();

        public string PlainText { get; init; } = string.Empty;
        public IReadOnlyList<OcrLayoutRow> Rows { get; init; } = Array.Empty<OcrLayoutRow>();
        public IReadOnlyList<OcrLayoutParagraph> Paragraphs { get; init; } = Array.Empty<OcrLayoutParagraph>();

        public bool IsEmpty => string.IsNullOrWhiteSpace(PlainText);

        public OcrLayoutRow? RowAt(int offset)
        {
            if (Rows.Count == 0 || offset < 0) return null;

            // Rows are laid out in increasing TextStart order, so a binary
            // search finds the row under the offset.
            int low = 0, high = Rows.Count - 1;
            while (low <= high)
            {
                int mid = low + ((high - low) >> 1);
                var row = Rows[mid];
                // A zero-length row has no span to compare against, so the search moves right past
                // it.
                if (row.TextLength <= 0)
                {
                    low = mid + 1;
                    continue;
                }

                int end = row.TextStart + row.TextLength;
                // The end is inclusive, so an offset just after a row's last character still maps
                // to that row. With rows "abc" at 0 and "def" at 4, offset 3 returns the first
                // row.
                if (offset < row.TextStart) high = mid - 1;
                else if (offset > end) low = mid + 1;
                else return row;
            }
            return null;
        }

        public OcrLayoutRow? RowOf(OcrBlock block)
        {
            if (block == null) return null;
            foreach (var row in Rows)
            {
                foreach (var candidate in row.Blocks)
                {
                    // Matches by reference, so a different OcrBlock with equal values is not
                    // found.
                    if (ReferenceEquals(candidate, block)) return row;
                }
            }
            return null;
        }
    }

    public static class OcrLayoutFormatter
    {
        private const double SameParagraphGapFactor = 0.9;
        private const double SameParagraphCenterFactor = 1.8;
        private const double SameColumnOverlapFactor = 0.15;
        private const double IndentFactor = 1.0;
        private const double RowOverlapFactor = 0.5;

        /// <summary>
        /// Matches a leading list marker: a bullet or dash, a 1–3 digit number followed by '.', '、'
        /// or ')', a parenthesized number, or one to three CJK numerals followed by '、' or '.'. A
        /// row that matches always starts a new paragraph.
        /// </summary>
        private static readonly Regex MarkerRegex = new Regex(
            @"^\s*(?:[-*•·●○◦‣※–—]|\d{1,3}\s*[.、)）]|[（(]\s*\d{1,3}\s*[)）]|[一二三四五六七八九十]{1,3}\s*[、.])",
            RegexOptions.Compiled);

        /// <summary>
        /// True when a row ends with sentence or clause punctuation, ASCII or full-width,
        /// optionally followed by spaces.
        /// </summary>
        private static readonly Regex SentenceEndRegex = new Regex(
            @"[。！？；.!?;：:]\s*$",
            RegexOptions.Compiled);

        public static OcrLayout Format(IReadOnlyList<OcrBlock>? blocks, OcrLayoutSettings? settings)
        {
            settings ??= new OcrLayoutSettings();
            var items = new List<OcrBlock>();
            // Null boxes, whitespace-only text, and boxes no more than half a unit wide or high
            // are dropped before any geometry is computed.
            foreach (var block in blocks ?? Array.Empty<OcrBlock>())
            {
                if (block == null || string.IsNullOrWhiteSpace(block.Text)) continue;
                if (block.W <= 0.5 || block.H <= 0.5) continue;
                items.Add(block);
            }
            if (items.Count == 0) return OcrLayout.Empty;

            // Height is the natural scale for same-row tolerance, paragraph gaps
            // and indentation checks. Very small boxes need a lower floor.
            double medianHeight = MedianHeight(items);
            if (medianHeight <= 0.5) medianHeight = 12;

            // Order matters here. BuildRows sets row text, GroupParagraphs reads it for markers
            // and sets ParagraphIndex, and BuildText then fills in all offsets.
            var rows = BuildRows(items, settings);
            var paragraphs = GroupParagraphs(rows, medianHeight);
            string text = BuildText(paragraphs, settings);
            return new OcrLayout { PlainText = text, Rows = rows, Paragraphs = paragraphs };
        }

        /// <summary>
        /// Incrementally group boxes into visual rows. Each box is compared
        /// with the latest row only.
        /// </summary>
        private static List<OcrLayoutRow> BuildRows(
            List<OcrBlock> items,
            OcrLayoutSettings settings)
        {
            // Without VisualOrder the boxes keep the engine's order. Because each box is compared
            // with the last row only, a box that returns to an earlier line starts a new row.
            var ordered = settings.VisualOrder ? SortVisual(items) : items;
            var rows = new List<OcrLayoutRow>();
            foreach (var block in ordered)
            {
                var rect = RectOf(block);
                OcrLayoutRow? row = rows.Count > 0 ? rows[rows.Count - 1] : null;
                // The row's bounds grow by union, so each later box is tested against the whole
                // row so far.
                if (row != null && SameVisualLine(row.Bounds, rect))
                {
                    row.Blocks.Add(block);
                    row.Bounds = Rect.Union(row.Bounds, rect);
                }
                else
                {
                    row = new OcrLayoutRow { Bounds = rect };
                    row.Blocks.Add(block);
                    rows.Add(row);
                }
            }

            foreach (var row in rows)
            {
                // Left-to-right order within a row is restored whatever order the boxes arrived
                // in.
                row.Blocks.Sort((a, b) => a.X.CompareTo(b.X));
                string raw = JoinRowBlocks(row.Blocks);
                row.Text = settings.RemoveCjkSpaces ? CleanCjkSpaces(raw) : raw;
            }

            rows.RemoveAll(r => r.Text.Length == 0);
            return rows;
        }

        private static List<OcrBlock> SortVisual(List<OcrBlock> items)
        {
            var groups = new List<(double Top, double Bottom, List<OcrBlock> Blocks)>();
            // Sorting by vertical centre, then by left edge, lets each box be compared with the
            // latest group only.
            foreach (var block in items.OrderBy(b => b.Y + b.H / 2).ThenBy(b => b.X))
            {
                double top = block.Y;
                double bottom = block.Y + block.H;
                if (groups.Count > 0)
                {
                    var last = groups[groups.Count - 1];
                    double overlap = Math.Min(last.Bottom, bottom) -
                                     Math.Max(last.Top, top);
                    double minH = Math.Min(last.Bottom - last.Top, bottom - top);
                    // Uses the same rule as SameVisualLine: the overlap must be at least half the
                    // shorter height. A group spanning 0–20 takes a box at 8–28 (overlap 12 ≥ 10)
                    // but not one at 12–32 (overlap 8).
                    if (minH > 0 && overlap >= RowOverlapFactor * minH)
                    {
                        last.Blocks.Add(block);
                        last.Top = Math.Min(last.Top, top);
                        last.Bottom = Math.Max(last.Bottom, bottom);
                        // The tuple is a value type and last is a copy. Its block list is shared,
                        // but the widened Top and Bottom must be written back.
                        groups[groups.Count - 1] = last;
                        continue;
                    }
                }
                groups.Add((top, bottom, new List<OcrBlock> { block }));
            }

            var result = new List<OcrBlock>(items.Count);
            foreach (var group in groups)
            {
                group.Blocks.Sort((a, b) => a.X.CompareTo(b.X));
                result.AddRange(group.Blocks);
            }
            return result;
        }

        private static bool SameVisualLine(Rect rowBounds, Rect rect)
        {
            double overlap = Math.Min(rowBounds.Bottom, rect.Bottom) -
                             Math.Max(rowBounds.Top, rect.Top);
            double minH = Math.Min(rowBounds.Height, rect.Height);
            return minH > 0 && overlap >= RowOverlapFactor * minH;
        }

        private static List<OcrLayoutParagraph> GroupParagraphs(
            List<OcrLayoutRow> rows,
            double medianHeight)
        {
            var paragraphs = new List<OcrLayoutParagraph>();
            foreach (var row in rows)
            {
                OcrLayoutParagraph? current = paragraphs.Count > 0 ? paragraphs[paragraphs.Count - 1] : null;
                // Each row is tested only against the last paragraph, so rows join paragraphs
                // strictly in row order.
                if (current == null || !SameParagraph(current, row, medianHeight))
                {
                    current = new OcrLayoutParagraph();
                    paragraphs.Add(current);
                }
                current.Rows.Add(row);
                row.ParagraphIndex = paragraphs.Count - 1;
            }
            return paragraphs;
        }

        private static bool SameParagraph(
            OcrLayoutParagraph current,
            OcrLayoutRow row,
            double medianHeight)
        {
            var lastRow = current.Rows[current.Rows.Count - 1];
            // A row containing any box whose Kind is not Text never shares a paragraph with its
            // neighbour.
            if (row.Blocks.Any(b => b.Kind != OcrBlockKind.Text) ||
                lastRow.Blocks.Any(b => b.Kind != OcrBlockKind.Text))
            {
                return false;
            }

            if (MarkerRegex.IsMatch(row.Text)) return false;
            double vcDiff = CenterY(row.Bounds) - CenterY(lastRow.Bounds);
            // The row must lie below the previous one, with centres at most 1.8 median heights
            // apart. With a median of 16, the centre limit is 28.8 and the gap from the last row's
            // bottom may be at most 14.4.
            if (vcDiff <= 0 || vcDiff > SameParagraphCenterFactor * medianHeight)
            {
                return false;
            }

            if (row.Bounds.Top - lastRow.Bounds.Bottom > SameParagraphGapFactor * medianHeight)
            {
                return false;
            }

            double inter = Math.Min(row.Bounds.Right, lastRow.Bounds.Right) -
                           Math.Max(row.Bounds.Left, lastRow.Bounds.Left);
            double minW = Math.Min(row.Bounds.Width, lastRow.Bounds.Width);
            // Rows must share a column: their horizontal overlap must be at least 15% of the
            // narrower width. Widths of 200 and 100 need 15 units of overlap.
            if (minW > 0 && inter < SameColumnOverlapFactor * minW) return false;

            // An indent of more than one median height beyond the paragraph's leftmost row starts
            // a new paragraph only when the previous row ended with sentence punctuation.
            // Otherwise an indented row still joins.
            if (row.Bounds.Left - current.Rows.Min(r => r.Bounds.Left) >
                IndentFactor * medianHeight && SentenceEndRegex.IsMatch(lastRow.Text))
            {
                return false;
            }
            return true;
        }

        private static string BuildText(
            List<OcrLayoutParagraph> paragraphs,
            OcrLayoutSettings settings)
        {
            var sb = new StringBuilder();
            foreach (var paragraph in paragraphs)
            {
                // Paragraphs are separated by one newline, appended before TextStart is taken so
                // paragraph offsets exclude it.
                if (sb.Length > 0) sb.Append('\n');
                paragraph.TextStart = sb.Length;

                bool first = true;
                foreach (var row in paragraph.Rows)
                {
                    if (!first)
                    {
                        // With MergeParagraphs, a paragraph's rows flow into one line and a space
                        // is added only where needed. Otherwise each row keeps its own line.
                        if (settings.MergeParagraphs)
                            AppendSeparatorIfNeeded(sb, row.Text);
                        else
                            sb.Append('\n');
                    }

                    // Offsets are taken before appending, so for rows "abc" and "def" on separate
                    // lines the second row starts at 4.
                    row.TextStart = sb.Length;
                    row.TextLength = row.Text.Length;
                    sb.Append(row.Text);
                    first = false;
                }
                paragraph.TextLength = sb.Length - paragraph.TextStart;
                // Copies the paragraph's own span, so Text equals PlainText.Substring(TextStart,
                // TextLength).
                paragraph.Text = sb.ToString(paragraph.TextStart, paragraph.TextLength);
            }
            return sb.ToString();
        }

        private static void AppendSeparatorIfNeeded(StringBuilder sb, string next)
        {
            if (sb.Length == 0 || next.Length == 0) return;
            char last = sb[sb.Length - 1];
            char first = next[0];
            // No space is added when the boundary already has a space or newline, or when both
            // characters are CJK. So "hello" and "world" give "hello world", while two CJK runs
            // join directly.
            if (last == '\n' || last == ' ' || first == ' ') return;
            if (IsCjk(last) && IsCjk(first)) return;
            sb.Append(' ');
        }

        private static Rect RectOf(OcrBlock block)
        {
            return new Rect(block.X, block.Y, block.W, block.H);
        }

        private static double CenterY(Rect rect) => rect.Top + rect.Height / 2.0;

        private static double MedianHeight(List<OcrBlock> items)
        {
            var heights = items.Select(b => b.H).ToList();
            if (heights.Count == 0) return 0;
            heights.Sort();
            // Takes the middle value for odd counts and the mean of the two middle values for even
            // counts: heights 10, 12, 20 and 30 give 16.
            int mid = heights.Count / 2;
            return heights.Count % 2 == 1
                ? heights[mid]
                : (heights[mid - 1] + heights[mid]) / 2.0;
        }

        private static string JoinRowBlocks(IReadOnlyList<OcrBlock> blocks)
        {
            var sb = new StringBuilder();
            foreach (var block in blocks)
            {
                string t = (block.Text ?? string.Empty).Trim();
                if (t.Length == 0) continue;
                // Adjacent boxes are joined with one space unless both the preceding and the
                // following characters are CJK.
                if (sb.Length > 0 && !(IsCjk(sb[sb.Length - 1]) && IsCjk(t[0])))
                    sb.Append(' ');
                sb.Append(t);
            }
            return sb.ToString();
        }

        private static string CleanCjkSpaces(string text)
        {
            if (text.Length == 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (!IsSpace(c))
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                while (i < text.Length && IsSpace(text[i])) i++;
                // A whole run of spaces, tabs or ideographic spaces becomes one ASCII space, or
                // nothing when it sits between two CJK characters. So "中 文  abc" becomes "中文 abc".
                if (sb.Length > 0 && i < text.Length && IsCjk(sb[sb.Length - 1]) && IsCjk(text[i]))
                {
                    continue; // Collapse CJK-to-CJK only; Latin spacing is meaningful.
                }
                sb.Append(' ');
            }
            return sb.ToString();
        }

        private static bool IsSpace(char c) => c == ' ' || c == '\t' || c == '　';

        /// <summary>
        /// Covers the CJK Unified Ideographs and Extension A, CJK Compatibility Ideographs, CJK
        /// Symbols and Punctuation, and Halfwidth and Fullwidth Forms blocks. Kana, Hangul and
        /// Latin letters count as non-CJK.
        /// </summary>
        private static bool IsCjk(char c) =>
            (c >= 0x4E00 && c <= 0x9FFF) ||
            (c >= 0x3400 && c <= 0x4DBF) ||
            (c >= 0xF900 && c <= 0xFAFF) ||
            (c >= 0x3000 && c <= 0x303F) ||
            (c >= 0xFF00 && c <= 0xFFEF);
    }
}
