/*
 * Walks the UI Automation control view of each given window depth-first with an explicit stack and
 * returns element rectangles mapped into overlay coordinates, each paired with its window handle.
 * Results stop at 4000 in all and 1200 per window. An element or window that fails while being
 * read is skipped, so a changing desktop yields a partial list rather than an error.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace BelbeRex.Services;

/// <summary>
/// 使用 UIA 遍历候选窗口控件树，解析比物理矩形更精准的叶子节点（按钮/列表项/菜单项等）。
/// </summary>
public static class UiaSnapScanner
{
    private const int MaxRects = 4000;
    private const int MaxPerWindow = 1_200;

    // 除数量上限外，再将遍历深度限制在 16 层。
    private const int MaxDepth = 16;

    public static List<(Rect Rect, nint Handle)> Scan(
        IReadOnlyList<nint> windows,
        Matrix fromDevice,
        double offsetX,
        double offsetY,
        Rect overlayArea)
    {
        var rects = new List<(Rect, nint)>();
        var walker = TreeWalker.ControlViewWalker;
        var total = 0;

        foreach (var hwnd in windows)
        {
            if (total >= MaxRects)
            {
                break;
            }

            AutomationElement? root = null;
            try
            {
                root = AutomationElement.FromHandle(hwnd);
            }
            catch
            {
                // 窗口可能刚关闭，跳过。
            }

            if (root == null)
            {
                continue;
            }

            // Both caps count only rectangles added, not elements visited, so a window whose
            // elements mostly fall outside the overlay can be walked far past 1200 nodes.
            var perWindow = 0;
            var stack = new Stack<(AutomationElement Element, int Depth)>();
            try
            {
                // The root itself is never recorded; its children start at depth 1, and since
                // siblings are pushed in order they are popped last-first.
                for (var child = walker.GetFirstChild(root); child != null; child = walker.GetNextSibling(child))
                {
                    stack.Push((child, 1));
                }
            }
            catch
            {
                // 控件树可能已变化，继续处理已入栈的节点。
            }

            while (stack.Count > 0 && total < MaxRects && perWindow < MaxPerWindow)
            {
                var (element, depth) = stack.Pop();

                try
                {
                    var bounds = element.Current.BoundingRectangle;

                    if (!bounds.IsEmpty && bounds.Width >= 10 && bounds.Height >= 8)
                    {
                        var mapped = MapPhysicalToOverlay(bounds, fromDevice, offsetX, offsetY);

                        if (mapped.IntersectsWith(overlayArea))
                        {
                            rects.Add((mapped, hwnd));
                            total++;
                            perWindow++;
                        }
                    }

                    // An element at depth 16 is still recorded but its children are not pushed.
                    if (depth < MaxDepth)
                    {
                        for (var child = walker.GetFirstChild(element); child != null; child = walker.GetNextSibling(child))
                        {
                            stack.Push((child, depth + 1));
                        }
                    }
                }
                catch
                {
                    // 控件树随时可能变化，单个元素失效时跳过即可。
                }
            }
        }

        return rects;
    }

    /// <summary>
    /// Only two corners are transformed; e.g. a 1/1.5 scale with offsets (100, 0) maps
    /// (300,150)-(900,450) to X 100, Y 100, width 400, height 200.
    /// </summary>
    private static Rect MapPhysicalToOverlay(Rect rect, Matrix fromDevice, double offsetX, double offsetY)
    {
        var topLeft = fromDevice.Transform(new Point(rect.Left, rect.Top));
        var bottomRight = fromDevice.Transform(new Point(rect.Right, rect.Bottom));

        return new Rect(
            topLeft.X - offsetX,
            topLeft.Y - offsetY,
            bottomRight.X - topLeft.X,
            bottomRight.Y - topLeft.Y);
    }
}
