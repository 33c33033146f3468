using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BelbeRex.Controls;

/// <summary>
/// 调色板末尾的“＋”色块：显示 SelectedColor，点开弹出色板；只有用户选色才触发 ColorPicked，代码设置 SelectedColor 不触发。
/// </summary>
public class ColorPickerButton : Button
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPickerButton),
            new FrameworkPropertyMetadata(Colors.White, (d, _) => ((ColorPickerButton)d).ShowSelectedColor()));

    private static readonly Color[] BaseColors =
    [
        Color.FromRgb(236, 45, 45),
        Color.FromRgb(255, 138, 22),
        Color.FromRgb(255, 196, 22),
        Color.FromRgb(34, 197, 94),
        Color.FromRgb(6, 182, 212),
        Color.FromRgb(22, 119, 255),
        Color.FromRgb(139, 92, 246),
        Color.FromRgb(236, 72, 153)
    ];

    private readonly Popup _popup = new()
    {
        Placement = PlacementMode.Bottom,
        StaysOpen = false,
        AllowsTransparency = true
    };

    public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

    public event Action<Color>? ColorPicked;

    public ColorPickerButton()
    {
        Width = 18;
        Height = 18;
        Content = "+";
        FontWeight = FontWeights.Bold;
        BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        BorderThickness = new Thickness(1);
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        Template = new ControlTemplate(typeof(ColorPickerButton)) { VisualTree = border };

        _popup.PlacementTarget = this;
        _popup.Child = BuildPalette();
        // 色板打开时按钮不接收点击：点按钮只由色板的外部点击关闭，不会随即又被打开。
        _popup.Opened += (_, _) => IsHitTestVisible = false;
        _popup.Closed += (_, _) => IsHitTestVisible = true;
        ShowSelectedColor();
    }

    protected override void OnClick()
    {
        base.OnClick();
        _popup.IsOpen = !_popup.IsOpen;
    }

    /// <summary>色板：一行灰阶 + 八个基色各五档（提亮两档、原色、压暗两档）。</summary>
    private Border BuildPalette()
    {
        var grid = new UniformGrid { Columns = BaseColors.Length };
        for (var i = 0; i < BaseColors.Length; i++)
        {
            var v = (byte)(255 - i * 255 / (BaseColors.Length - 1));
            grid.Children.Add(CreateSwatch(Color.FromRgb(v, v, v)));
        }
        foreach (var amount in new[] { 0.6, 0.3, 0, -0.3, -0.55 })
        {
            foreach (var color in BaseColors)
                grid.Children.Add(CreateSwatch(Mix(color, amount)));
        }
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            Child = grid
        };
    }

    private Border CreateSwatch(Color color)
    {
        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(color),
            Cursor = Cursors.Hand
        };
        swatch.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _popup.IsOpen = false;
            SelectedColor = color;
            ColorPicked?.Invoke(color);
        };
        return swatch;
    }

    /// <summary>amount &gt; 0 向白色混合，&lt; 0 向黑色混合。</summary>
    private static Color Mix(Color color, double amount)
    {
        var target = amount > 0 ? 255 : 0;
        var t = Math.Abs(amount);
        return Color.FromRgb(
            (byte)(color.R + (target - color.R) * t),
            (byte)(color.G + (target - color.G) * t),
            (byte)(color.B + (target - color.B) * t));
    }

    private void ShowSelectedColor()
    {
        var color = SelectedColor;
        Background = new SolidColorBrush(color);
        // “＋”号按底色深浅取黑/白，保证可见
        Foreground = color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 150 ? Brushes.Black : Brushes.White;
    }
}
