/*
 * Rebuilds a table from OCR block positions and renders it as Markdown, returning the blocks
 * placed in the grid alongside. TryExtract runs a fixed pipeline: it groups blocks into rows by
 * vertical center, merges blocks into columns by horizontal overlap with a union-find, lays each
 * row onto a column grid, then applies fill, text-length and row-spacing checks. Any failed check
 * returns null. BuildMarkdown makes the first grid row the header.
 */
namespace BelbeRex.Services.Ocr;

/// <summary>
/// Cells holds each block placed in the grid once, ordered by row and then left to right.
/// </summary>
public sealed record TableExtraction(string Markdown, IReadOnlyList<OcrBlock> Cells);

/// <summary>
/// 启发式表格还原:把 OCR 块的版面坐标还原成带竖线的 Markdown 表格——
/// 同一行(Y 中心相近)的块成一行,相近的 X 位置成一列。
/// 宁可返回 null 也别输出看起来像表格却类似一团糟的结果。
/// </summary>
public static class TableExtractor
{
    private const int MinRows = 2;
    private const int MinColumns = 2;
    private const int MaxColumns = 12;
    /// <summary>
    /// At least half of all rows must touch two or more columns.
    /// </summary>
    private const double MinMultiCellRowRatio = 0.5;
    /// <summary>
    /// At least 40% of the cells in the dense rows must hold text.
    /// </summary>
    private const double MinFillRatio = 0.4;
    /// <summary>
    /// Measured in characters of cleaned cell text; a longer median suggests running prose rather
    /// than table cells.
    /// </summary>
    private const double MaxMedianCellLength = 24;
    /// <summary>
    /// Limit on the coefficient of variation, standard deviation over mean, of the gaps between row
    /// centers.
    /// </summary>
    private const double MaxRowPitchCv = 0.6;
    private const double RowToleranceFactor = 0.6;
    private const double ColumnOverlapRatio = 0.4;

    /// <summary>尝试从版面块中还原表格;任何一关不过即返回 null。</summary>
    public static TableExtraction? TryExtract(IReadOnlyList<OcrBlock> blocks)
    {
        // Blocks with blank text or zero size are dropped first, which also keeps the narrower
        // width in the overlap ratio above zero; fewer than four blocks cannot fill a 2 by 2 grid.
        var items = blocks.Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.W > 0 && b.H > 0).ToList();
        if (items.Count < 4) return null;

        var textHeight = Median(items.Select(b => b.H));

        // ---- Step 1:按行聚类(Y 中心在单元格高度的容差内)———————————
        var rows = new List<List<OcrBlock>>();
        foreach (var box in items.OrderBy(b => b.Y + b.H / 2))
        {
            var currentRow = rows.Count > 0 ? rows[^1] : null;
            // Blocks are taken in order of vertical center, and each joins the last row when its
            // center lies within max(2, 0.6 × median height) of that row's current average center.
            // With a median height of 20 the tolerance is 12. The row center shifts as blocks
            // join.
            if (currentRow is not null
                && Math.Abs(RowCenter(currentRow) - (box.Y + box.H / 2)) <= Math.Max(2, textHeight * RowToleranceFactor))
                currentRow.Add(box);
            else rows.Add([box]);
        }
        if (rows.Count < MinRows) return null;

        // ---- Step 2:用并查集按 X 区间重叠把块归并成列 ——————————————
        var parent = Enumerable.Range(0, items.Count).ToArray();
        // Find uses path halving, pointing each visited node at its grandparent so that later
        // lookups get shorter.
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        for (var a = 0; a < items.Count; a++)
        for (var b = a + 1; b < items.Count; b++)
        {
            var overlap = Math.Max(0, Math.Min(items[a].X + items[a].W, items[b].X + items[b].W) - Math.Max(items[a].X, items[b].X));
            // Every pair of blocks merges when their horizontal overlap is at least 40% of the
            // narrower width; spans 0–100 and 80–130 overlap by 20 out of 50 and merge, even
            // across rows.
            if (overlap / Math.Min(items[a].W, items[b].W) >= ColumnOverlapRatio)
            {
                var (ra, rb) = (Find(a), Find(b));
                if (ra != rb) parent[rb] = ra;
            }
        }
        // Each union-find group becomes one column, sorted left to right by mean center x, with
        // ties broken by leftmost edge.
        var columnCenters = items.GroupBy(b => Find(items.IndexOf(b)))
            .Select(g => (Center: g.Average(b => b.X + b.W / 2), StartX: g.Min(b => b.X)))
            .OrderBy(c => c.Center).ThenBy(c => c.StartX).ToList();
        if (columnCenters.Count < MinColumns || columnCenters.Count > MaxColumns) return null;

        // ---- Step 3:给每个块分配列号,按行组网格 ————————————————
        var columnOf = new Dictionary<OcrBlock, int>();
        foreach (var group in items.GroupBy(b => Find(items.IndexOf(b))))
        {
            // A group is mapped back to its column index by matching the same average center
            // computed above.
            var columnIndex = columnCenters.FindIndex(c => Math.Abs(c.Center - group.Average(b => b.X + b.W / 2)) < 1e-3);
            if (columnIndex >= 0)
                foreach (var box in group) columnOf[box] = columnIndex;
        }

        // Each row's count is the number of distinct columns its blocks touch; rows below two
        // columns are not counted as multi-cell rows.
        var cellCounts = rows.Select(row => row.Select(b => columnOf.TryGetValue(b, out var c) ? c : -1)
            .Where(c => c >= 0).Distinct().Count()).ToList();
        var multiCellRows = cellCounts.Count(n => n >= MinColumns);
        if (multiCellRows < MinRows || (double)multiCellRows / rows.Count < MinMultiCellRowRatio) return null;

        // 第一行不足两格视为表格外的标题行,跳过
        var start = cellCounts[0] < MinColumns ? 1 : 0;
        var tableRows = rows.Skip(start).ToList();
        if (tableRows.Count < MinRows) return null;

        var grid = new List<string[]>();
        var cellBoxes = new List<OcrBlock>();
        foreach (var rowBoxes in tableRows)
        {
            var cells = new string[columnCenters.Count];
            Array.Fill(cells, string.Empty);
            foreach (var box in rowBoxes.OrderBy(b => b.X))
            {
                if (!columnOf.TryGetValue(box, out var col)) continue;
                var text = Clean(box.Text);
                // Blocks that share a row and column are joined with a space, in left-to-right
                // order.
                cells[col] = cells[col].Length == 0 ? text : cells[col] + " " + text;
                if (!cellBoxes.Contains(box)) cellBoxes.Add(box);
            }
            grid.Add(cells);
        }

        // Only rows with at least two filled cells count toward the minimum row count and the fill
        // ratio.
        var denseRows = grid.Where(r => r.Count(c => c.Length > 0) >= MinColumns).ToList();
        if (denseRows.Count < MinRows) return null;

        // ---- Step 4:可信度关 ———————————————————————————————
        // (a) 填充比:多格行中非空单元格占全部单元格的比例;
        // (b) 单元格文本长度的中位数不能过长。
        var totalCells = denseRows.Sum(r => r.Length);
        // For example, three dense rows over 4 columns with 2, 3 and 4 filled cells give 9 / 12 =
        // 0.75, which passes.
        var fillRatio = (double)denseRows.Sum(r => r.Count(c => c.Length > 0)) / totalCells;
        if (fillRatio < MinFillRatio) return null;
        // Lengths come from every non-empty cell in the whole grid, not only from the dense rows.
        var cellLengths = grid.SelectMany(r => r).Where(c => c.Length > 0).Select(c => (double)c.Length).ToList();
        if (Median(cellLengths) > MaxMedianCellLength) return null;

        // 行间距一致性:只看多格行
        var pitchRows = tableRows.Where((_, i) => cellCounts[start + i] >= MinColumns).ToList();
        // Gaps are taken between consecutive multi-cell rows, non-positive gaps are dropped, and
        // spacing is judged only when at least two gaps remain.
        var gaps = pitchRows.Skip(1)
            .Select((r, i) => RowCenter(r) - RowCenter(pitchRows[i]))
            .Where(g => g > 0).ToList();
        if (gaps.Count > 1)
        {
            var gapMean = gaps.Average();
            // Gaps of 20, 20 and 50 give a mean of 30 and a standard deviation of about 14.1, so
            // the ratio is about 0.47 and the table passes.
            if (gapMean > 0 && Math.Sqrt(gaps.Average(g => (g - gapMean) * (g - gapMean))) / gapMean > MaxRowPitchCv) return null;
        }

        var markdown = BuildMarkdown(grid);
        return new TableExtraction(markdown, cellBoxes);
    }

    private static string BuildMarkdown(List<string[]> grid)
    {
        var sb = new System.Text.StringBuilder();
        // The first grid row becomes the Markdown header, followed by a separator with one " --- "
        // per column; earlier checks guarantee the grid has at least two rows.
        AppendRow(sb, grid[0]);
        sb.Append('|');
        for (var i = 0; i < grid[0].Length; i++) sb.Append(" --- |");
        sb.AppendLine();
        foreach (var row in grid.Skip(1)) AppendRow(sb, row);
        return sb.ToString().TrimEnd();
    }

    private static void AppendRow(System.Text.StringBuilder sb, string[] cells)
    {
        sb.Append('|');
        foreach (var cell in cells) sb.Append(' ').Append(cell).Append(" |");
        sb.AppendLine();
    }

    /// <summary>
    /// Escapes pipes and flattens line breaks so a cell's text cannot split or break its Markdown
    /// row.
    /// </summary>
    private static string Clean(string text) => text.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ").Trim();
    private static double RowCenter(List<OcrBlock> row) => row.Average(b => b.Y + b.H / 2);

    /// <summary>中位数;空序列返回 0。</summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        if (ordered.Count == 0) return 0;
        var mid = ordered.Count / 2;
        // An odd count takes the middle value; an even count averages the two middle values, so
        // [1, 3, 5, 7] gives 4.
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }
}
