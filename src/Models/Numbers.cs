/*
 * NumberMarker describes a numbered badge placed on an image and renders its number as a label in
 * one of four styles: invariant-culture digits, Roman numerals, or upper- or lower-case letters.
 */
using System.Globalization;
using System.Text;
using System.Windows.Media;

namespace BelbeRex.Models;

/// <summary>编号标注。</summary>
public sealed class NumberMarker
{
    /// <summary>编号。</summary>
    public int Number { get; set; }
    /// <summary>中心点（单位：图片）。</summary>
    public System.Windows.Point Center { get; set; }
    /// <summary>大小。</summary>
    public double Size { get; set; } = 34;
    /// <summary>编号颜色。</summary>
    public Color Color { get; set; } = Color.FromRgb(0xEC, 0x2D, 0x2D);
    /// <summary>编号样式（阿拉伯数字、罗马、字母）。</summary>
    public NumberStyle Style { get; set; }

    /// <summary>当前样式下的显示文本。</summary>
    public string Label() => FormatLabel(Number, Style);

    /// <summary>格式化编号显示文本：阿拉伯数字、罗马数字，或大/小写字母（A-Z/AA, a-z/aa）。</summary>
    public static string FormatLabel(int n, NumberStyle style) => style switch
    {
        NumberStyle.Roman => ToRoman(n),
        NumberStyle.UpperAlpha => ToAlpha(n, 'A'),
        NumberStyle.LowerAlpha => ToAlpha(n, 'a'),
        _ => n.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>Bijective base-26：1=A .. 26=Z, 27=AA（Excel 列名同款）。</summary>
    private static string ToAlpha(int n, char base1)
    {
        // Zero and negatives are raised to 1, so they label as A or a.
        if (n < 1) n = 1;
        string s = "";
        while (n > 0)
        {
            // Decrementing first gives bijective digits with no zero: 27 becomes 26, writing A,
            // then 26 / 26 = 1 becomes 0, writing another A, so 27 is AA while 26 is Z.
            n--;
            s = (char)(base1 + n % 26) + s;
            n /= 26;
        }
        return s;
    }

    private static string ToRoman(int n)
    {
        if (n < 1) return "I";
        if (n > 3999) n = 3999;
        (int v, string s)[] pairs = {
            (1000,"M"),(900,"CM"),(500,"D"),(400,"CD"),(100,"C"),(90,"XC"),(50,"L"),
            (40,"XL"),(10,"X"),(9,"IX"),(5,"V"),(4,"IV"),(1,"I"),
        };
        var sb = new StringBuilder();
        // Greedy subtraction over the pairs from largest down: 1994 takes M, CM, XC, IV for
        // MCMXCIV.
        foreach (var (v, s) in pairs)
        {
            while (n >= v)
            {
                sb.Append(s);
                n -= v;
            }
        }
        return sb.ToString();
    }
}
