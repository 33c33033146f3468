namespace BelbeRex.Models;

/// <summary>编号样式。</summary>
public enum NumberStyle
{
    /// <summary>
    /// Arabic has value 0, so an unset NumberStyle numbers with digits.
    /// </summary>
    Arabic,      // 1 2 3
    Roman,       // I II III
    UpperAlpha,  // A B C
    LowerAlpha   // a b c
}
