/*
 * Lists the annotation tools; None is the zero default value.
 */
namespace BelbeRex.Models;

/// <summary>标注工具类型。</summary>
public enum AnnotationTool
{
    None,
    Pen,
    Highlight,
    Arrow,
    Rectangle,
    Ellipse,
    Mosaic,
    Text,
    Number,
    Spotlight,
    Eraser
}
