/*
 * Steps through nine guide pages, each showing an image, a localized title and description, an
 * optional key badge and a row of dots marking the current page. Navigation fades the old page
 * out, swaps its content through ShowPage, then fades and slides the new page in, while a flag
 * drops clicks made mid-transition. Next on the last page closes the window and queues the
 * start-capture callback. Skip and Close only close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace BelbeRex;

public partial class WelcomeWindow : Window
{
    private const int PageCount = 9;
    private readonly Action _startCapture;
    /// <summary>
    /// One entry per page index, so its length must match PageCount. An empty entry hides the
    /// badge, so only pages at index 1 and 2 show one.
    /// </summary>
    private static readonly string[] PageBadges = { "", "F1", "F3", "", "", "", "", "", "" };
    private int _pageIndex;
    private bool _isTransitioning;

    public WelcomeWindow(Action startCapture)
    {
        _startCapture = startCapture;
        InitializeComponent();
        PageImage.RenderTransform = new TranslateTransform();
        ShowPage(0);
    }

    private void ShowPage(int pageIndex)
    {
        // Clamping keeps the PageBadges lookup in range, so a request for page 12 shows page index
        // 8.
        _pageIndex = Math.Clamp(pageIndex, 0, PageCount - 1);
        // Asset and text keys count from 1, so index 0 loads guide-1.png and the Welcome.P1 keys.
        PageImage.Source = new BitmapImage(
            new Uri($"pack://application:,,,/BelbeRex;component/Assets/Welcome/guide-{_pageIndex + 1}.png"));
        PageTitle.Text = Services.LocalizationService.T($"Welcome.P{_pageIndex + 1}.Title");
        PageDesc.Text = Services.LocalizationService.T($"Welcome.P{_pageIndex + 1}.Desc");
        var badge = PageBadges[_pageIndex];
        PageBadgeText.Text = badge;
        PageBadge.Visibility = string.IsNullOrEmpty(badge)
            ? Visibility.Collapsed : Visibility.Visible;
        SkipButton.Content = Services.LocalizationService.T("Welcome.Skip");
        PreviousButton.Content = Services.LocalizationService.T("Welcome.Prev");
        PreviousButton.IsEnabled = _pageIndex > 0;
        var isLast = _pageIndex == PageCount - 1;
        NextButtonText.Text = Services.LocalizationService.T(isLast ? "Welcome.Start" : "Welcome.Next");

        // The dots are rebuilt on every page change, and the current one is drawn wider (18 rather
        // than 7) and in the accent colour.
        PageDots.Children.Clear();
        for (var i = 0; i < PageCount; i++)
        {
            PageDots.Children.Add(new Border
            {
                Width = i == _pageIndex ? 18 : 7,
                Height = 7,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(i == _pageIndex
                    ? Color.FromRgb(0x16, 0x77, 0xFF)
                    : Color.FromRgb(0xD6, 0xDB, 0xE2))
            });
        }
    }

    private void PreviousButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateTo(_pageIndex - 1);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex == PageCount - 1)
        {
            Close();
            // The callback is queued on the dispatcher, so it runs after this handler returns
            // instead of inside it.
            _ = Dispatcher.BeginInvoke(_startCapture);
            return;
        }
        NavigateTo(_pageIndex + 1);
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e) => Close();
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void NavigateTo(int targetPage)
    {
        // Clicks during an animation and targets outside 0 to 8 are ignored.
        if (_isTransitioning || targetPage < 0 || targetPage >= PageCount) return;
        _isTransitioning = true;
        // With a direction of 1 the new page starts 26 px to the right and slides left to rest;
        // backward navigation starts it 26 px to the left.
        var direction = targetPage > _pageIndex ? 1 : -1;

        await AnimateAsync(PageImage, OpacityProperty, new DoubleAnimation(0,
            TimeSpan.FromMilliseconds(110)));
        // Content is replaced only after the fade-out completes, so the switch happens while the
        // image is invisible.
        ShowPage(targetPage);

        var translate = (TranslateTransform)PageImage.RenderTransform;
        translate.X = direction * 26;
        PageImage.Opacity = 0;

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        await Task.WhenAll(
            AnimateAsync(PageImage, OpacityProperty, new DoubleAnimation(1,
                TimeSpan.FromMilliseconds(210)) { EasingFunction = ease }),
            AnimateAsync(translate, TranslateTransform.XProperty, new DoubleAnimation(0,
                TimeSpan.FromMilliseconds(210)) { EasingFunction = ease }));

        // Finished animations hold their end values over local ones by default, so they are
        // removed here to let the plain values below take effect for the next transition.
        PageImage.BeginAnimation(OpacityProperty, null);
        translate.BeginAnimation(TranslateTransform.XProperty, null);
        PageImage.Opacity = 1;
        translate.X = 0;
        _isTransitioning = false;
    }

    /// <summary>
    /// Wraps BeginAnimation in a task that completes on the timeline's Completed event. The handler
    /// is attached before the animation starts so the event cannot be missed.
    /// </summary>
    private static Task AnimateAsync(UIElement target, DependencyProperty property,
        AnimationTimeline animation)
    {
        var completion = new TaskCompletionSource();
        animation.Completed += (_, _) => completion.TrySetResult();
        target.BeginAnimation(property, animation);
        return completion.Task;
    }

    /// <summary>
    /// This overload exists because TranslateTransform is not a UIElement but has its own
    /// BeginAnimation.
    /// </summary>
    private static Task AnimateAsync(TranslateTransform target, DependencyProperty property,
        AnimationTimeline animation)
    {
        var completion = new TaskCompletionSource();
        animation.Completed += (_, _) => completion.TrySetResult();
        target.BeginAnimation(property, animation);
        return completion.Task;
    }
}
