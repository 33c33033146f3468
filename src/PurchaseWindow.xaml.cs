/*
 * Lets the buyer pick one of two plans, creates a payment order for it and shows the returned QR
 * code, then polls the order until it is paid or expired and activates the licence with the key
 * the order returns. The selected plan, the current order, its cancellation source and the
 * two-second poll timer are shared state: creating an order cancels and replaces the previous one,
 * and each timer tick reads whichever order and token are current. Closing the window cancels
 * pending requests. A locally drawn placeholder QR bitmap can also be built per plan.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelbeRex.Services;
using MessageBox = System.Windows.MessageBox;

namespace BelbeRex
{
    public partial class PurchaseWindow : Window
    {
        /// <summary>
        /// One shared client serves every QR download, and a request that takes longer than 15
        /// seconds fails.
        /// </summary>
        private static readonly HttpClient QrHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Started only after a QR code is shown, and stopped on expiry, on payment, on
        /// cancellation or when a new order is created.
        /// </summary>
        private readonly DispatcherTimer _paymentPollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        private CancellationTokenSource? _paymentCancellation;
        private PaymentOrderSession? _paymentOrder;
        private PurchasePlan _selectedPlan;

        public PurchaseWindow(PaidFeature feature)
        {
            InitializeComponent();
            MachineIdText.Text = LicenseService.MachineId;
            _paymentPollTimer.Tick += PaymentPollTimer_Tick;
            Closed += (_, _) => _paymentCancellation?.Cancel();
            // The default value of PaidFeature opens on the lifetime plan, and any other feature
            // opens on the annual plan.
            SelectPlan(feature == default ? PurchasePlan.Lifetime : PurchasePlan.ProfessionalAnnual);
        }

        private void ProfessionalPlan_Click(object sender, RoutedEventArgs e)
            => SelectPlan(PurchasePlan.ProfessionalAnnual);

        private void LifetimePlan_Click(object sender, RoutedEventArgs e)
            => SelectPlan(PurchasePlan.Lifetime);

        /// <summary>
        /// Switching plans clears any QR code, status and copy tip already shown, so a code created
        /// for one plan never stays next to the other plan's total.
        /// </summary>
        private void SelectPlan(PurchasePlan plan)
        {
            _selectedPlan = plan;
            bool professional = plan == PurchasePlan.ProfessionalAnnual;
            var professionalAccent = new SolidColorBrush(Color.FromRgb(22, 119, 255));	//#1677FF
            var lifetimeAccent = new SolidColorBrush(Color.FromRgb(249, 115, 22));
            var muted = new SolidColorBrush(Color.FromRgb(215, 222, 232));
            ProfessionalPlanButton.BorderBrush = professional ? professionalAccent : muted;
            ProfessionalPlanButton.Background = professional ? new SolidColorBrush(Color.FromRgb(243, 249, 255)) : Brushes.White;
            LifetimePlanButton.BorderBrush = professional ? muted : lifetimeAccent;
            LifetimePlanButton.Background = professional ? Brushes.White : new SolidColorBrush(Color.FromRgb(255, 247, 237));
            QrImage.Source = null;
            QrCaptionText.Text = LocalizationService.T("Pro.Pay.CreateOrder");
            PaymentStatusText.Text = "";
            TotalText.Text = professional ? "CNY 39.9" : "CNY 158";
            UpdateBenefitCopy(professional);
            CopyTipText.Text = "";
        }

        private void UpdateBenefitCopy(bool isProfessional)
        {
            // Localization keys are built from the prefix, for example
            // "Pro.Pay.Lifetime.Benefit3".
            string prefix = isProfessional ? "Pro.Pay.Professional" : "Pro.Pay.Lifetime";
            HeadingText.Text = LocalizationService.T($"{prefix}.Heading");
            SubheadingText.Text = LocalizationService.T($"{prefix}.Subheading");
            BenefitsTitleText.Text = LocalizationService.T($"{prefix}.Benefits");
            Benefit1Text.Text = LocalizationService.T($"{prefix}.Benefit1");
            Benefit2Text.Text = LocalizationService.T($"{prefix}.Benefit2");
            Benefit3Text.Text = LocalizationService.T($"{prefix}.Benefit3");
            Benefit4Text.Text = LocalizationService.T($"{prefix}.Benefit4");
            Benefit5Text.Text = LocalizationService.T($"{prefix}.Benefit5");
        }

        private void CopyMachine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the clipboard call throws, the catch below shows the failure text and the
                // window stays usable.
                Clipboard.SetText(LicenseService.MachineId);
                CopyTipText.Text = LocalizationService.T("Pro.Pay.MachineCopied");
            }
            catch
            {
                CopyTipText.Text = LocalizationService.T("Pro.Pay.MachineCopyFailed");
            }
        }

        private async void CreatePayment_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text.Trim();
            try
            {
                var parsed = new System.Net.Mail.MailAddress(email);
                if (string.IsNullOrWhiteSpace(email) ||
                    !parsed.Address.Equals(email, StringComparison.OrdinalIgnoreCase))
                {
                    PaymentStatusText.Text = LocalizationService.T("Pro.Pay.EnterEmail");
                    return;
                }
            }
            catch
            {
                PaymentStatusText.Text = LocalizationService.T("Pro.Pay.EnterEmail");
                return;
            }

            // Cancelling the previous source and stopping the timer before the new order is
            // requested keeps ticks for the old order from reporting status after the new order
            // replaces it.
            _paymentCancellation?.Cancel();
            _paymentCancellation = new CancellationTokenSource();
            _paymentPollTimer.Stop();
            CreatePaymentButton.IsEnabled = false;
            PaymentStatusText.Text = LocalizationService.T("Pro.Pay.Waiting");
            try
            {
                // The plan and payment channel are sent as fixed strings. Alipay is used only when
                // its radio button is checked; otherwise WeChat is used.
                string product = _selectedPlan == PurchasePlan.Lifetime ? "lifetime" : "pro-year";
                string channel = AlipayRadio.IsChecked == true ? "alipay" : "wechat";
                _paymentOrder = await PaymentService.CreateOrderAsync(
                    product,
                    email,
                    channel,
                    LicenseService.MachineId,
                    _paymentCancellation.Token);
                // A millisecond timestamp parameter gives each request a distinct URL, so a
                // previously cached image is not reused.
                var qrBytes = await QrHttp.GetByteArrayAsync(
                    $"{_paymentOrder.QrImageUrl}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                    _paymentCancellation.Token);
                var qr = new BitmapImage();
                qr.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs
                // the MemoryStream, and Freeze makes it read-only.
                qr.CacheOption = BitmapCacheOption.OnLoad;
                qr.StreamSource = new MemoryStream(qrBytes);
                qr.EndInit();
                qr.Freeze();
                QrImage.Source = qr;
                QrCaptionText.Text = channel == "wechat"
                    ? LocalizationService.T("Pro.Pay.Wechat")
                    : LocalizationService.T("Pro.Pay.Alipay");
                _paymentPollTimer.Start();
            }
            catch (Exception ex)
            {
                // The exception text is shown directly, and the generic failure text is used only
                // when the message is blank.
                PaymentStatusText.Text = string.IsNullOrWhiteSpace(ex.Message)
                    ? LocalizationService.T("Pro.Pay.CreateFailed")
                    : ex.Message;
            }
            finally
            {
                // The button is re-enabled even after success, so the buyer can request a fresh
                // order. A successful activation disables it again in the tick handler.
                CreatePaymentButton.IsEnabled = true;
            }
        }

        private async void PaymentPollTimer_Tick(object? sender, EventArgs e)
        {
            // A tick with no order or no token has nothing to poll, so the timer stops itself.
            if (_paymentOrder == null || _paymentCancellation == null)
            {
                _paymentPollTimer.Stop();
                return;
            }
            try
            {
                PaymentOrderStatus status = await PaymentService.GetOrderStatusAsync(
                    _paymentOrder,
                    _paymentCancellation.Token);
                if (string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    _paymentPollTimer.Stop();
                    PaymentStatusText.Text = LocalizationService.T("Pro.Pay.Expired");
                    return;
                }
                // Any status other than paid, or paid without an activation key, leaves the timer
                // running for the next tick.
                if (!string.Equals(status.Status, "paid", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(status.ActivationKey))
                {
                    return;
                }

                // The timer stops before activation, so later ticks do not start another
                // activation for the same key.
                _paymentPollTimer.Stop();
                var (ok, msg) = await LicenseService.ActivateOnlineAsync(
                    status.ActivationKey,
                    _paymentCancellation.Token);
                PaymentStatusText.Text = ok
                    ? LocalizationService.T("Pro.Pay.Paid")
                    : msg;
                if (ok)
                {
                    CreatePaymentButton.IsEnabled = false;
                    CopyTipText.Text = "";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from closing the window or from creating a new order, and
                // polling stops in both cases.
                _paymentPollTimer.Stop();
            }
            catch
            {
                // Transient network errors should not interrupt the buyer.
            }
        }

        /// <summary>
        /// Draws a 29 by 29 grid of 7-pixel cells (203 by 203 pixels, 4 bytes each) with three
        /// corner finder squares and pseudo-random data cells. Each plan has its own fixed seed, so
        /// a plan always produces the same picture.
        /// </summary>
        private static BitmapSource CreateDemoQr(PurchasePlan plan)
        {
            const int cells = 29;
            const int cellSize = 7;
            const int size = cells * cellSize;
            var pixels = new byte[size * size * 4];
            int seed = plan == PurchasePlan.ProfessionalAnnual ? 0x39902026 : 0x15802026;
            for (int row = 0; row < cells; row++)
            {
                for (int column = 0; column < cells; column++)
                {
                    // Finder squares sit at the top-left, the top-right (column 22) and the
                    // bottom-left (row 22). Because of the short-circuit, the seed advances only
                    // when a cell is not part of a finder square.
                    bool finder = IsFinderCell(row, column, 0, 0)
                        || IsFinderCell(row, column, 22, 0)
                        || IsFinderCell(row, column, 0, 22);
                    bool dark = finder || IsDemoDataCell(row, column, ref seed);
                    FillCell(pixels, row, column, cellSize, dark ? Colors.Black : Colors.White);
                }
            }
            // The stride is size * 4 = 812 bytes per row, which matches the Bgra32 layout written
            // by FillCell.
            var bitmap = BitmapSource.Create(
                size,
                size,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                size * 4);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Inside a 7 by 7 block, a cell is dark on the outer ring or in the 3 by 3 centre (local
        /// rows and columns 2 to 4). Rows and columns 1 and 5 stay light, leaving a white gap.
        /// </summary>
        private static bool IsFinderCell(int row, int column, int left, int top)
        {
            if (column < left || column >= left + 7 || row < top || row >= top + 7)
                return false;
            int localColumn = column - left;
            int localRow = row - top;
            return localColumn == 0 || localColumn == 6 || localRow == 0 || localRow == 6
                || localColumn is >= 2 and <= 4 && localRow is >= 2 and <= 4;
        }

        private static bool IsDemoDataCell(int row, int column, ref int seed)
        {
            // The three 8 by 8 corner regions cover each finder plus a one-cell border, which
            // stays white, and they do not consume the seed.
            if ((column < 8 && row < 8) || (column >= 21 && row < 8) || (column < 8 && row >= 21))
                return false;
            // An unchecked linear step mixed with the row and column wraps around on overflow, and
            // the cell is dark when the result's top bit is set, that is, when it is negative.
            seed = unchecked(seed * 1103515245 + 12345 + row * 31 + column * 17);
            return (seed & 0x80000000) != 0;
        }

        private static void FillCell(byte[] pixels, int row, int column, int cellSize, Color color)
        {
            // The grid width of 29 is repeated here and must match the value in CreateDemoQr, or
            // the indexes go wrong.
            int size = 29 * cellSize;
            for (int y = row * cellSize; y < (row + 1) * cellSize; y++)
            {
                for (int x = column * cellSize; x < (column + 1) * cellSize; x++)
                {
                    // Example: with 7-pixel cells, cell (1, 2) covers y 7 to 13 and x 14 to 20,
                    // and its first pixel index is (7 * 203 + 14) * 4 = 5740.
                    int index = (y * size + x) * 4;
                    pixels[index] = color.B;
                    pixels[index + 1] = color.G;
                    pixels[index + 2] = color.R;
                    pixels[index + 3] = 255;
                }
            }
        }

        /// <summary>
        /// ProfessionalAnnual is the zero value, so it is what _selectedPlan holds before the
        /// constructor calls SelectPlan.
        /// </summary>
        private enum PurchasePlan
        {
            ProfessionalAnnual,
            Lifetime,
        }
    }
}
