using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>
/// 画板控制模式（鼠标穿透）时的悬浮胶囊：可拖动，点按钮回到画板；不抢焦点。
/// </summary>
public partial class DrawingBoardControlFloatWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x80;

    public event Action? CancelRequested;

    public DrawingBoardControlFloatWindow()
    {
        InitializeComponent();
        HintText.Text = LocalizationService.T("Board.Control.Hint");
        CancelButton.Content = LocalizationService.T("Board.Control.Exit");
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Top + 24;
    }

    private void Pill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
