/*
 * Shows a full-screen PayTR card payment dialog that asks the cloud server for a payment session,
 * embeds the returned page in an iframe and polls the server until the payment is confirmed or
 * rejected. OnInitializedAsync reads the device serial and calls StartPaymentSessionAsync, which
 * posts the order, saves it in PayTrPendingPurchaseStore and starts StartPollingStatus on a
 * background task. A confirmed status goes to HandleVerifiedPaymentAsync, which updates the stored
 * purchase, shows the success screen, and then either closes through OnClose or rechecks the
 * license and navigates. _currentStep decides what BuildRenderTree draws, and _pollCts is shared
 * by the poller and every exit path, so leaving the dialog stops polling.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxveRo.Services.Activation;
using MudBlazor;

namespace IxveRo.Components.Pages.PaymentComponents
{
    /// <summary>
    /// Builds its markup in code through BuildRenderTree instead of a Razor template, so every
    /// element, attribute and event handler is created by hand with RenderTreeBuilder calls.
    /// </summary>
    public class PayTrPaymentDialog : ComponentBase
    {
        [Inject] private NavigationManager NavManager { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Supplies the device serial, cloud base URL, customer contact fields and license key for
        /// the session request, and receives the new validity date once the server confirms
        /// payment.
        /// </summary>
        [Inject] private ILicenseService LicenseService { get; set; } = default!;

        /// <summary>Sadece yıllık lisans satın alınırken true (ilk kurulum).</summary>
        [Parameter] public bool IncludeAnnualLicense { get; set; } = true;
        /// <summary>
        /// The dialog never hides itself; every close path cancels polling and then raises this
        /// callback, if one is bound.
        /// </summary>
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>PayTR ödemesi doğrulandıktan sonra çağrılır.</summary>
        [Parameter] public EventCallback OnPaymentSuccess { get; set; }
        /// <summary>
        /// A null value is sent as an empty array, and the array's length feeds the package summary
        /// saved with the pending purchase.
        /// </summary>
        [Parameter] public int[]? AiPackageIds { get; set; }
        [Parameter] public int[]? WhatsAppPackageIds { get; set; }
        /// <summary>
        /// Copied into _title only once, in OnInitializedAsync, so later changes to this parameter
        /// do not change the header.
        /// </summary>
        [Parameter] public string? Title { get; set; }
        /// <summary>
        /// Selects the add-on flow. On success the dialog closes through OnClose instead of
        /// rechecking the license and navigating, and the success text and button change to match.
        /// </summary>
        [Parameter] public bool CloseOnSuccess { get; set; } = false;

        /// <summary>
        /// Read once at initialization. A blank value stops StartPaymentSessionAsync before any
        /// request is sent, including on every retry.
        /// </summary>
        private string _deviceSerial = "";
        /// <summary>
        /// Comes from the server's FormattedPrice or from FormatTl, and a confirmed poll may
        /// overwrite it. The header shows it only while the iframe step is active.
        /// </summary>
        private string _pricingText = "";
        /// <summary>
        /// Order id returned by create-session. It is used in the poll URL and as the key when the
        /// stored pending purchase is marked paid or completed.
        /// </summary>
        private string _merchantOid = "";
        /// <summary>
        /// Either an absolute URL from the server or the cloud URL joined with a server-relative
        /// path. Nothing is rendered inside the iframe wrapper while it is blank.
        /// </summary>
        private string _iframeSrc = "";
        private string _recipientEmail = "";
        private string _errorMessage = "";
        /// <summary>
        /// The single switch for the body and header. It is set only by the session start, the
        /// poller and HandleVerifiedPaymentAsync, and each change is followed by StateHasChanged.
        /// </summary>
        private PaymentStep _currentStep = PaymentStep.Loading;
        private string? _title;
        private string? _successMessage;
        /// <summary>
        /// Set when the server confirms payment but still reports activation or package delivery as
        /// unfinished. The success screen then shows a warning and a button back to the packages
        /// instead of the normal continuation.
        /// </summary>
        private bool _awaitingActivation;
        private DateTime? _newValidUntil;

        /// <summary>
        /// One source per polling run. Starting a new run cancels the previous one, and every exit
        /// path cancels the current one so the background loop ends.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        /// <summary>
        /// SVG path markup handed to MudIcon as its Icon value for the error bubble.
        /// </summary>
        private const string ErrorIconSvg =
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

        /// <summary>
        /// SVG path markup handed to MudIcon as its Icon value for the success bubble.
        /// </summary>
        private const string SuccessIconSvg =
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

        /// <summary>
        /// Normal flow is Loading, then IframeActive, then Success. Error can be reached from
        /// Loading or, on a confirmed failure, from IframeActive, and the retry button returns to
        /// Loading.
        /// </summary>
        private enum PaymentStep
        {
            Loading,
            IframeActive,
            Error,
            Success
        }

        /// <summary>
        /// Read with ReadFromJsonAsync, which uses web defaults, so camelCase server property names
        /// match these properties without attributes.
        /// </summary>
        private sealed class CreateSessionResponse
        {
            public bool Success { get; set; }
            public string MerchantOid { get; set; } = "";
            /// <summary>
            /// Any value of zero or less makes StartPaymentSessionAsync stop with an error before
            /// the iframe is shown.
            /// </summary>
            public decimal Amount { get; set; }
            public string? FormattedPrice { get; set; }
            public string IframeUrl { get; set; } = "";
            public string Token { get; set; } = "";
            public string? Email { get; set; }
        }

        /// <summary>
        /// Polled result. Status is judged by LicenseGatePolicy. PipelineStatus, ActivationStatus
        /// and FulfillmentStatus are searched as free text by IsActivationPending and
        /// IsFulfillmentPending.
        /// </summary>
        private sealed class CheckStatusResponse
        {
            public string Status { get; set; } = "";
            public DateTime? NewValidUntilUtc { get; set; }
            public string? FailedReason { get; set; }
            public string? FormattedPrice { get; set; }
            public string? PaymentStatus { get; set; }
            public string? ActivationStatus { get; set; }
            public string? FulfillmentStatus { get; set; }
            public string? PipelineStatus { get; set; }
            public bool EntitlementUsed { get; set; }
        }

        /// <summary>
        /// Each call site uses its own fixed sequence number, increasing through the source, so the
        /// renderer can match elements between renders. Reusing or reordering these numbers when
        /// editing would disturb the diff.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "paytr-modal-backdrop");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "paytr-modal-card");

            RenderHeader(builder);
            RenderBody(builder);

            builder.CloseElement();
            builder.CloseElement();
            // The style block is emitted after the backdrop closes, as its sibling, with sequence
            // 130, the highest in the component, so it is rendered again on every pass.
            builder.AddMarkupContent(130, DialogStyles);
        }

        /// <summary>
        /// Header row with logo and title on the left, and an amount pill and close button on the
        /// right that depend on the current step.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "paytr-modal-header");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex align-center gap-2");
            // If the SVG logo fails to load, the inline onerror handler switches the image to a
            // PNG file with the same base name.
            builder.AddMarkupContent(8,
                "<img src=\"images/paytr-logo-white.svg\" alt=\"PayTR\" class=\"paytr-logo\" onerror=\"this.src='images/paytr-logo-white.png'\">"
                + "<div class=\"header-divider\"></div>");
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "h3");
            builder.AddAttribute(11, "class", "paytr-header-title");
            builder.AddContent(12, _title ?? "Güvenli Kredi Kartı Ödemesi");
            builder.CloseElement();
            builder.AddMarkupContent(14, "<span class=\"paytr-header-sub\">256-Bit SSL Şifreli Ödeme Altyapısı</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex align-center gap-3");
            // The amount appears only while the payment page is shown. Loading, error and success
            // screens hide it even when a price is known.
            if (!string.IsNullOrWhiteSpace(_pricingText) && _currentStep == PaymentStep.IframeActive)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "header-amount-pill");
                builder.AddMarkupContent(20, "<span class=\"pill-label\">Ödenecek Tutar:</span>");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "pill-value");
                builder.AddContent(23, _pricingText);
                builder.CloseElement();
                builder.CloseElement();
            }
            // On the success screen the close button is removed, so the user leaves only through
            // the success buttons or the automatic close or navigation.
            if (_currentStep != PaymentStep.Success)
            {
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "btn-close-modal");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
                builder.AddAttribute(28, "title", "Kapat");
                builder.AddMarkupContent(29, "✕");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws exactly one of four bodies, chosen by _currentStep, inside a shared container.
        /// </summary>
        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "paytr-modal-body");

            switch (_currentStep)
            {
                case PaymentStep.Loading:
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "loading-container");
                    builder.OpenComponent<MudProgressCircular>(35);
                    builder.AddComponentParameter(36, "Indeterminate", true);
                    builder.AddComponentParameter(37, "Size", Size.Large);
                    builder.AddComponentParameter(38, "Color", Color.Primary);
                    builder.CloseComponent();
                    builder.AddMarkupContent(40, "<span class=\"mt-4 loading-title\">Güvenli PayTR Ödeme Ekranı Açılıyor...</span>");
                    builder.AddMarkupContent(41, "<span class=\"loading-sub\">Lütfen bekleyiniz, oturumunuz hazırlanıyor.</span>");
                    builder.CloseElement();
                    break;

                case PaymentStep.IframeActive:
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "iframe-wrapper");
                    // The wrapper div is always rendered in this step. Only the iframe itself
                    // depends on a non-blank source.
                    if (!string.IsNullOrWhiteSpace(_iframeSrc))
                    {
                        builder.OpenElement(44, "iframe");
                        builder.AddAttribute(45, "src", _iframeSrc);
                        builder.AddAttribute(46, "id", "paytriframe");
                        builder.AddAttribute(47, "class", "paytr-iframe");
                        builder.AddAttribute(48, "frameborder", "0");
                        builder.AddAttribute(49, "scrolling", "yes");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case PaymentStep.Error:
                    RenderError(builder);
                    break;

                case PaymentStep.Success:
                    RenderSuccess(builder);
                    break;
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The retry button calls StartPaymentSessionAsync again, which posts a fresh
        /// create-session request and starts a new polling run. The close button cancels polling
        /// and raises OnClose.
        /// </summary>
        private void RenderError(RenderTreeBuilder builder)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "error-container");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "error-icon-bubble");
            builder.OpenComponent<MudIcon>(54);
            builder.AddComponentParameter(55, "Icon", ErrorIconSvg);
            builder.AddComponentParameter(56, "Size", Size.Large);
            builder.AddComponentParameter(57, "Class", "error-icon");
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(59, "<h3 class=\"error-title\">Ödeme Oturumu Başlatılamadı</h3>");
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "error-desc");
            builder.AddContent(62, _errorMessage);
            builder.CloseElement();

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "d-flex gap-3 mt-4");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "btn-retry");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPaymentSessionAsync));
            builder.AddContent(70, "Yeniden Dene");
            builder.CloseElement();
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "class", "btn-close-err");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.AddContent(76, "Kapat");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Picks one of three endings. A pending activation shows a warning with a back button.
        /// CloseOnSuccess shows a refresh spinner with an OK button. Otherwise a redirect spinner
        /// is shown with a button that runs the license recheck and navigation.
        /// </summary>
        private void RenderSuccess(RenderTreeBuilder builder)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "success-screen");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "success-icon-bubble");
            builder.OpenComponent<MudIcon>(81);
            builder.AddComponentParameter(82, "Icon", SuccessIconSvg);
            builder.AddComponentParameter(83, "Size", Size.Large);
            builder.AddComponentParameter(84, "Class", "success-icon");
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(86, "<h2 class=\"success-title\">Ödemeniz Başarıyla Alındı</h2>");
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "success-subtitle");
            builder.AddContent(89, _successMessage ?? "Ödeme sunucu tarafından doğrulandı.");
            builder.CloseElement();

            // This branch is checked first, so a pending activation shows the back button even
            // when CloseOnSuccess is false, and that button only closes the dialog without
            // navigating.
            if (_awaitingActivation)
            {
                builder.AddMarkupContent(90,
                    "<p class=\"success-subtitle\" style=\"color:#FBBF24;\">"
                    + "Aktivasyon işleminiz henüz tamamlanamadı. Satın aldığınız paket hakkınız korunmaktadır. Tekrar ödeme yapmanız gerekmemektedir."
                    + "</p>");
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "mt-4");
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "type", "button");
                builder.AddAttribute(95, "class", "btn-continue-app");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAfterAddonSuccessAsync));
                builder.AddMarkupContent(97, "PAKETLERE DÖN");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (CloseOnSuccess)
            {
                // A spinner shown while HandleVerifiedPaymentAsync waits before closing on its
                // own. The OK button below lets the user close sooner.
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "d-flex align-center justify-center gap-2 my-4");
                builder.OpenComponent<MudProgressCircular>(100);
                builder.AddComponentParameter(101, "Indeterminate", true);
                builder.AddComponentParameter(102, "Size", Size.Small);
                builder.AddComponentParameter(103, "Color", Color.Success);
                builder.CloseComponent();
                builder.AddMarkupContent(105, "<span class=\"text-white\" style=\"font-weight: 600;\">Paketler yenileniyor...</span>");
                builder.CloseElement();

                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "mt-4");
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "type", "button");
                builder.AddAttribute(111, "class", "btn-continue-app");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAfterAddonSuccessAsync));
                builder.AddMarkupContent(113, "TAMAM");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // A spinner shown while HandleVerifiedPaymentAsync waits before navigating. The
                // button below runs the same FinishAndContinueAppAsync right away.
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "d-flex align-center justify-center gap-2 my-4");
                builder.OpenComponent<MudProgressCircular>(116);
                builder.AddComponentParameter(117, "Indeterminate", true);
                builder.AddComponentParameter(118, "Size", Size.Small);
                builder.AddComponentParameter(119, "Color", Color.Success);
                builder.CloseComponent();
                builder.AddMarkupContent(121, "<span class=\"text-white\" style=\"font-weight: 600;\">Satış ekranına yönlendiriliyorsunuz...</span>");
                builder.CloseElement();

                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "mt-4");
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "type", "button");
                builder.AddAttribute(127, "class", "btn-continue-app");
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAndContinueAppAsync));
                builder.AddMarkupContent(129, "SATIŞ EKRANINA GEÇ");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The serial must be read before StartPaymentSessionAsync, because that method rejects a
        /// blank serial.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _deviceSerial = await LicenseService.GetDeviceSerialAsync();
            _title = Title;
            await StartPaymentSessionAsync();
        }

        /// <summary>
        /// Posts the order to the cloud server, checks the reply, saves the pending purchase,
        /// points the iframe at the returned page and starts polling. Every failure sets
        /// _errorMessage and switches to the Error step instead of throwing.
        /// </summary>
        private async Task StartPaymentSessionAsync()
        {
            _currentStep = PaymentStep.Loading;
            _errorMessage = "";
            // Renders the spinner at once, which also clears an earlier error screen when this
            // runs as a retry.
            StateHasChanged();

            try
            {
                string cloudUrl = LicenseService.GetCloudUrl();
                // A missing device serial is reported as an error screen without any network call.
                if (string.IsNullOrWhiteSpace(_deviceSerial))
                {
                    _errorMessage = "Cihaz kimliği okunamadı. Ödeme başlatılmadı.";
                    _currentStep = PaymentStep.Error;
                    StateHasChanged();
                    return;
                }

                // The name falls back from customer name to company name to a fixed default.
                // Email, phone and address below each use a fixed value when blank, so the request
                // never carries a blank contact field.
                string customerName = LicenseService.GetCustomerName();
                if (string.IsNullOrWhiteSpace(customerName))
                    customerName = LicenseService.GetCompanyName();
                if (string.IsNullOrWhiteSpace(customerName))
                    customerName = "PelvaZa Müşteri";

                string customerEmail = LicenseService.GetCustomerEmail();
                if (string.IsNullOrWhiteSpace(customerEmail))
                    customerEmail = "musteri@pelvaza.example";

                string customerPhone = LicenseService.GetCustomerPhone();
                if (string.IsNullOrWhiteSpace(customerPhone))
                    customerPhone = "05555555555";

                string customerAddress = LicenseService.GetCustomerAddress();
                if (string.IsNullOrWhiteSpace(customerAddress))
                    customerAddress = "Türkiye";

                // Null package lists become empty arrays, so the JSON carries [] instead of null
                // and BuildPackageSummary can read Count.
                var aiIds = AiPackageIds ?? Array.Empty<int>();
                var waIds = WhatsAppPackageIds ?? Array.Empty<int>();

                // PostAsJsonAsync uses web defaults, so these anonymous-type member names are sent
                // as written, in camelCase.
                var createReq = new
                {
                    deviceSerial = _deviceSerial,
                    appName = "IxveRo",
                    licenseKey = LicenseService.GetLicenseKey(),
                    includeAnnualLicense = IncludeAnnualLicense,
                    aiPackageIds = aiIds,
                    whatsAppPackageIds = waIds,
                    customerEmail = customerEmail,
                    customerPhone = customerPhone,
                    customerName = customerName,
                    customerAddress = customerAddress
                };

                CreateSessionResponse? resData = null;
                // A new client is created for each attempt, with a 15 second timeout. A timeout
                // surfaces as a TaskCanceledException, so it reaches the general catch below and
                // not the HttpRequestException handler.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var response = await client.PostAsJsonAsync(cloudUrl + "/api/v1/payment/create-session", createReq);
                    // A non-success status code sends the raw response body to
                    // MapCreateSessionError for a readable message. A success code is deserialized
                    // and then checked below.
                    if (response.IsSuccessStatusCode)
                    {
                        resData = await response.Content.ReadFromJsonAsync<CreateSessionResponse>();
                    }
                    else
                    {
                        var errContent = await response.Content.ReadAsStringAsync();
                        _errorMessage = MapCreateSessionError(errContent, (int)response.StatusCode);
                        _currentStep = PaymentStep.Error;
                        StateHasChanged();
                        return;
                    }
                }

                // A 2xx reply can still be refused. An empty body, Success false or a missing
                // iframe URL all lead to the same generic error.
                if (resData == null || !resData.Success || string.IsNullOrWhiteSpace(resData.IframeUrl))
                {
                    _errorMessage = "PayTR ödeme oturumu başlatılamadı.";
                    _currentStep = PaymentStep.Error;
                    StateHasChanged();
                    return;
                }

                // A zero or negative amount is refused even when the server marked the session as
                // successful.
                if (resData.Amount <= 0)
                {
                    _errorMessage = "Sipariş tutarı geçersiz. Ödeme başlatılmadı.";
                    _currentStep = PaymentStep.Error;
                    StateHasChanged();
                    return;
                }

                _merchantOid = resData.MerchantOid;
                // The address the server returns is preferred over the one that was sent.
                _recipientEmail = resData.Email ?? customerEmail;
                // The server's formatted price is preferred. Otherwise an amount such as 1234.5 is
                // formatted by FormatTl as "1.234,50 TL".
                _pricingText = !string.IsNullOrWhiteSpace(resData.FormattedPrice)
                    ? resData.FormattedPrice
                    : FormatTl(resData.Amount);

                // The order is saved as PendingPayment before the payment page appears, so a
                // record of it exists before the user pays. The poller later clears, marks or
                // completes this record.
                Services.Payment.PayTrPendingPurchaseStore.Save(new Services.Payment.PayTrPendingPurchaseStore.PendingPurchase
                {
                    MerchantOid = _merchantOid,
                    DeviceSerial = _deviceSerial,
                    IncludeAnnualLicense = IncludeAnnualLicense,
                    AiPackageIds = aiIds,
                    WhatsAppPackageIds = waIds,
                    Status = "PendingPayment",
                    AmountText = _pricingText,
                    PackageSummary = BuildPackageSummary(aiIds, waIds),
                    CreatedAtUtc = DateTime.UtcNow,
                });

                // A reply such as "/pay/x" is treated as relative to the cloud server and prefixed
                // with cloudUrl. Any other value is used unchanged as the iframe source.
                if (resData.IframeUrl.StartsWith("/"))
                {
                    _iframeSrc = cloudUrl + resData.IframeUrl;
                }
                else
                {
                    _iframeSrc = resData.IframeUrl;
                }

                _currentStep = PaymentStep.IframeActive;
                StateHasChanged();

                // Polling starts only after the iframe step is set, and it uses the order id saved
                // above.
                StartPollingStatus(_merchantOid);
            }
            catch (HttpRequestException httpEx)
            {
                // The message states that a connection error does not mean the license is not
                // activated, and it is shown both in a snackbar and on the error screen.
                _errorMessage = "Sunucu bağlantı hatası: " + httpEx.Message
                    + " Bu, aktivasyon yok anlamına gelmez; bağlantıyı kontrol edip yeniden deneyin.";
                Snackbar.Add(_errorMessage, Severity.Error);
                _currentStep = PaymentStep.Error;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Any other exception, including a create-session timeout, ends up here with its
                // message.
                _errorMessage = "Ödeme oturumu hatası: " + ex.Message;
                Snackbar.Add(_errorMessage, Severity.Error);
                _currentStep = PaymentStep.Error;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Turns a failed create-session response into user text. A JSON body may supply "code" and
        /// "message". A non-JSON body or a non-object root throws inside the try and is ignored, so
        /// only the status-code fallback remains.
        /// </summary>
        private static string MapCreateSessionError(string errContent, int statusCode)
        {
            string? code = null;
            string? serverMsg = null;
            try
            {
                using var doc = JsonDocument.Parse(errContent);
                if (doc.RootElement.TryGetProperty("code", out var codeEl))
                    code = codeEl.GetString();
                if (doc.RootElement.TryGetProperty("message", out var msgEl))
                    serverMsg = msgEl.GetString();
            }
            catch
            {
                // plain text — fall through
            }

            // A server message, if present, always wins over the built-in text for a known code.
            if (string.Equals(code, "pending_entitlement_exists", StringComparison.OrdinalIgnoreCase))
                return serverMsg ?? "Bu cihaz için ödeme alınmış bekleyen bir satın alma hakkı var. Yeni ödeme alınmaz; Aktivasyonu Tamamla ile devam edin.";

            // Both not-found codes share one fallback text.
            if (string.Equals(code, "device_not_found", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "license_not_found", StringComparison.OrdinalIgnoreCase))
                return serverMsg ?? "Bu uygulama için cihaz/lisans kaydı bulunamadı. Bağlantı hatası değilse aktivasyon veya bekleyen satın alma yolunu kontrol edin.";

            // For example, a plain-text 500 reply becomes "Sunucudan ödeme oturumu alınamadı (HTTP
            // 500)".
            return serverMsg ?? $"Sunucudan ödeme oturumu alınamadı (HTTP {statusCode}).";
        }

        /// <summary>
        /// Counts the packages, it does not name them. For example, AI ids [3, 7] and one WhatsApp
        /// id give "AI x2 · WhatsApp x1". Two empty lists give "Paket".
        /// </summary>
        private static string BuildPackageSummary(IReadOnlyList<int> aiIds, IReadOnlyList<int> waIds)
        {
            List<string> parts = new();
            if (aiIds.Count > 0)
                parts.Add($"AI x{aiIds.Count}");
            if (waIds.Count > 0)
                parts.Add($"WhatsApp x{waIds.Count}");
            return parts.Count > 0 ? string.Join(" · ", parts) : "Paket";
        }

        /// <summary>
        /// Runs on a background task and checks the order status every 1.5 seconds for at most 200
        /// rounds, which is about five minutes plus request time. If neither outcome arrives in
        /// that time, the loop stops silently and the iframe stays on screen.
        /// </summary>
        private void StartPollingStatus(string merchantOid)
        {
            // Cancelling the previous source stops an older loop, for example one left running
            // from before a retry, before the new run starts.
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();
            var token = _pollCts.Token;

            _ = Task.Run(async () =>
            {
                // The cloud URL is read once per run, and one client with a 5 second timeout is
                // reused for every round.
                string cloudUrl = LicenseService.GetCloudUrl();
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

                for (int i = 0; i < 200; i++)
                {
                    if (token.IsCancellationRequested)
                        break;

                    // Cancellation during this wait throws OperationCanceledException, which ends
                    // the discarded task before the next request is sent.
                    await Task.Delay(1500, token);

                    try
                    {
                        CheckStatusResponse? status;
                        bool isVerified = false;
                        CheckStatusResponse? verifiedStatus = null;
                        // Network errors, timeouts, cancellation and bad JSON in a single round
                        // are swallowed by the empty catch below, so the loop simply tries again
                        // next round. A status that is neither confirmed success nor confirmed
                        // failure also just leads to another round.
                        try
                        {
                            status = await client.GetFromJsonAsync<CheckStatusResponse>(
                                cloudUrl + "/api/v1/payment/check-status/" + merchantOid, token);
                            // On a confirmed success the new validity date goes to the license
                            // service at once, in UTC, and the local time is kept. A
                            // server-formatted price replaces the one shown.
                            if (status is not null && LicenseGatePolicy.IsConfirmedPaymentSuccess(status.Status))
                            {
                                isVerified = true;
                                verifiedStatus = status;
                                if (status.NewValidUntilUtc is { } vuUtc)
                                {
                                    LicenseService.ApplyServerValidUntil(vuUtc);
                                    _newValidUntil = vuUtc.ToLocalTime();
                                }
                                if (!string.IsNullOrWhiteSpace(status.FormattedPrice))
                                    _pricingText = status.FormattedPrice!;
                            }
                            else if (status is not null && LicenseGatePolicy.IsConfirmedPaymentFailure(status.Status))
                            {
                                // UI state is changed through InvokeAsync so it runs on the
                                // component's dispatcher. A confirmed failure clears the stored
                                // pending purchase, shows the error screen, and ends polling
                                // through the return below.
                                await InvokeAsync(() =>
                                {
                                    Services.Payment.PayTrPendingPurchaseStore.Clear();
                                    Snackbar.Add("Ödeme onaylanamadı: " + (status.FailedReason ?? "İşlem reddedildi."), Severity.Error);
                                    _errorMessage = status.FailedReason ?? "Ödeme bankanız tarafından onaylanmadı.";
                                    _currentStep = PaymentStep.Error;
                                    StateHasChanged();
                                });
                                return;
                            }
                        }
                        catch { }

                        // The verified result is handled outside the inner try, so its work is not
                        // hidden by that try's catch. Polling ends once HandleVerifiedPaymentAsync
                        // returns.
                        if (isVerified)
                        {
                            await InvokeAsync(async () =>
                            {
                                await HandleVerifiedPaymentAsync(verifiedStatus!);
                            });
                            return;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch { }
                }
            }, token);
        }

        private static void BringAppToForeground()
        {
        }

        /// <summary>
        /// Ödeme doğrulandı; sonuç ekranını gösterir ve akışa göre devam eder.
        /// </summary>
        private async Task HandleVerifiedPaymentAsync(CheckStatusResponse status)
        {
            BringAppToForeground();

            // Both checks read the server's free-text status fields, and either one being true
            // means the purchase still needs completing on the app side.
            bool activationPending = IsActivationPending(status);
            bool fulfillmentPending = IsFulfillmentPending(status);
            bool needsAppCompletion = activationPending || fulfillmentPending;

            _awaitingActivation = needsAppCompletion;

            if (needsAppCompletion)
            {
                // The stored record is marked paid but awaiting activation instead of being
                // completed, which matches the on-screen promise that no second payment is needed.
                Services.Payment.PayTrPendingPurchaseStore.MarkPaidAwaitingActivation(
                    _merchantOid,
                    _pricingText,
                    "Ödeme alındı; aktivasyon/paket tanımlama bekliyor.");

                _successMessage = "Ödemeniz başarıyla alındı. Aktivasyon işleminiz henüz tamamlanamadı. "
                    + "Satın aldığınız paket hakkınız korunmaktadır. Tekrar ödeme yapmanız gerekmemektedir.";
                Snackbar.Add(_successMessage, Severity.Warning);

                _currentStep = PaymentStep.Success;
                StateHasChanged();

                // OnPaymentSuccess is raised after the success screen is set, in both this branch
                // and the completed branch below.
                if (OnPaymentSuccess.HasDelegate)
                    await OnPaymentSuccess.InvokeAsync();

                // Without CloseOnSuccess, this branch does not navigate. The user leaves through
                // the back button, which only raises OnClose.
                if (CloseOnSuccess)
                {
                    await Task.Delay(1800);
                    await CloseAfterAddonSuccessAsync();
                }

                return;
            }

            // Reached only when neither activation nor package delivery is reported as pending.
            // The stored purchase is then marked completed.
            Services.Payment.PayTrPendingPurchaseStore.MarkCompleted(_merchantOid);
            // The wording depends on the flow: package rights are updated for add-on purchases,
            // and the license is activated for the annual-license flow.
            _successMessage = CloseOnSuccess
                ? "Ödeme sunucu tarafından doğrulandı. Paket haklarınız güncellendi."
                : "Ödeme sunucu tarafından doğrulandı. Lisansınız aktif edildi.";
            Snackbar.Add(_successMessage, Severity.Success);

            _currentStep = PaymentStep.Success;
            StateHasChanged();

            if (OnPaymentSuccess.HasDelegate)
                await OnPaymentSuccess.InvokeAsync();

            if (CloseOnSuccess)
            {
                // Additional purchase: close the dialog after a short delay.
                await Task.Delay(1500);
                // The delay gives the user time to read the success screen before OnClose is
                // raised.
                await CloseAfterAddonSuccessAsync();
                return;
            }

            // Fresh install / new license key: recheck the license and send the user into the app.
            await Task.Delay(1500);
            // The same method is bound to the success button, so the user can continue before the
            // delay ends.
            await FinishAndContinueAppAsync();
        }

        /// <summary>
        /// Returns true when PipelineStatus contains "Aktivasyon", or when ActivationStatus
        /// contains a waiting or failure word in Turkish or English, ignoring case. For example,
        /// ActivationStatus "Failed" gives true, so a failed activation is treated as still
        /// pending. A null status or blank fields give false.
        /// </summary>
        private static bool IsActivationPending(CheckStatusResponse status)
        {
            if (status == null)
                return false;

            if (status.PipelineStatus?.Contains("Aktivasyon", StringComparison.OrdinalIgnoreCase) == true)
                return true;

            string? activation = status.ActivationStatus;
            return !string.IsNullOrWhiteSpace(activation)
                && (activation.Contains("bekliyor", StringComparison.OrdinalIgnoreCase)
                    || activation.Contains("pending", StringComparison.OrdinalIgnoreCase)
                    || activation.Contains("başarısız", StringComparison.OrdinalIgnoreCase)
                    || activation.Contains("basarisiz", StringComparison.OrdinalIgnoreCase)
                    || activation.Contains("failed", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Mirrors IsActivationPending, with "Paket" in PipelineStatus and the same word list
        /// checked against FulfillmentStatus.
        /// </summary>
        private static bool IsFulfillmentPending(CheckStatusResponse status)
        {
            if (status == null)
                return false;

            if (status.PipelineStatus?.Contains("Paket", StringComparison.OrdinalIgnoreCase) == true)
                return true;

            string? fulfillment = status.FulfillmentStatus;
            return !string.IsNullOrWhiteSpace(fulfillment)
                && (fulfillment.Contains("bekliyor", StringComparison.OrdinalIgnoreCase)
                    || fulfillment.Contains("pending", StringComparison.OrdinalIgnoreCase)
                    || fulfillment.Contains("başarısız", StringComparison.OrdinalIgnoreCase)
                    || fulfillment.Contains("basarisiz", StringComparison.OrdinalIgnoreCase)
                    || fulfillment.Contains("failed", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stops polling, asks the license service for an authoritative decision, and routes to
        /// activation, license-expired or the home page. replace: true swaps out the current
        /// history entry instead of adding a new one.
        /// </summary>
        private async Task FinishAndContinueAppAsync()
        {
            _pollCts?.Cancel();

            var authorityDecision = await LicenseService.RecheckAuthoritativeAsync();
            BringAppToForeground();
            if (authorityDecision.Route == LicenseStartupRoute.Activation)
                NavManager.NavigateTo("/activate", forceLoad: false, replace: true);
            else if (authorityDecision.Route == LicenseStartupRoute.LicenseExpired)
                NavManager.NavigateTo("/license-expired", forceLoad: false, replace: true);
            else
                NavManager.NavigateTo("/", forceLoad: false, replace: true);
        }

        /// <summary>
        /// Same steps as CloseDialog. It is used by the success-screen buttons and the automatic
        /// close after a successful purchase.
        /// </summary>
        private async Task CloseAfterAddonSuccessAsync()
        {
            _pollCts?.Cancel();
            if (OnClose.HasDelegate)
                await OnClose.InvokeAsync();
        }

        /// <summary>
        /// Cancels polling before raising OnClose, so a background round cannot switch the screen
        /// after the dialog is dismissed.
        /// </summary>
        private async Task CloseDialog()
        {
            _pollCts?.Cancel();
            if (OnClose.HasDelegate)
                await OnClose.InvokeAsync();
        }

        /// <summary>
        /// Uses the tr-TR culture with two decimals, for example 1500 becomes "1.500,00 TL",
        /// regardless of the machine's current culture.
        /// </summary>
        private static string FormatTl(decimal amount)
        {
            return amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " TL";
        }

        /// <summary>
        /// Raw CSS emitted by BuildRenderTree on every render. The class names here are the ones
        /// the render methods assign, so renaming a class in one place requires the same change in
        /// the other.
        /// </summary>
        private const string DialogStyles = @"<style>
    .paytr-modal-backdrop {
        position: fixed;
        inset: 0;
        z-index: 9999;
        background: #0B0E12;
        display: flex;
        align-items: stretch;
        justify-content: stretch;
        padding: 0;
        overflow: hidden;
    }

    .paytr-modal-card {
        background: #14171C;
        border: none;
        border-radius: 0;
        width: 100vw;
        height: 100vh;
        height: 100dvh;
        display: flex;
        flex-direction: column;
        overflow: hidden;
        box-shadow: none;
    }

    .paytr-modal-header {
        background: #161A20;
        padding: 4px 14px;
        min-height: 38px;
        max-height: 40px;
        display: flex;
        justify-content: space-between;
        align-items: center;
        border-bottom: 1px solid #232934;
        flex-shrink: 0;
    }

    .paytr-logo {
        height: 20px;
        width: auto;
        object-fit: contain;
    }

    .header-divider {
        width: 1px;
        height: 18px;
        background: #374151;
    }

    .paytr-header-title {
        color: #FFFFFF;
        font-size: 0.90rem;
        font-weight: 700;
        margin: 0;
        line-height: 1.2;
    }

    .paytr-header-sub {
        color: #94A3B8;
        font-size: 0.68rem;
        line-height: 1;
    }

    .header-amount-pill {
        display: flex;
        align-items: center;
        gap: 6px;
        background: rgba(14, 165, 233, 0.12);
        border: 1px solid rgba(14, 165, 233, 0.35);
        padding: 2px 10px;
        border-radius: 6px;
    }

    .pill-label {
        color: #94A3B8;
        font-size: 0.72rem;
        font-weight: 600;
    }

    .pill-value {
        color: #38BDF8;
        font-size: 1.05rem;
        font-weight: 800;
        letter-spacing: -0.2px;
    }

    .btn-close-modal {
        background: transparent;
        border: none;
        color: #94A3B8;
        font-size: 1.2rem;
        cursor: pointer;
        padding: 2px 8px;
        border-radius: 6px;
        display: flex;
        align-items: center;
        justify-content: center;
        line-height: 1;
    }

    .btn-close-modal:hover {
        background: rgba(255, 255, 255, 0.1);
        color: #FFFFFF;
    }

    .paytr-modal-body {
        padding: 0;
        margin: 0;
        overflow: hidden;
        flex: 1;
        display: flex;
        flex-direction: column;
        background: #FFFFFF;
    }

    .iframe-wrapper {
        width: 100%;
        height: 100%;
        flex: 1;
        background: #FFFFFF;
        overflow-y: auto !important;
        -webkit-overflow-scrolling: touch;
        display: flex;
        flex-direction: column;
        align-items: center;
    }

    .paytr-iframe {
        width: 100%;
        max-width: 650px;
        height: 100%;
        min-height: 100%;
        flex: 1;
        border: none;
        display: block;
        margin: 0 auto;
        zoom: 0.88;
    }

    .loading-container {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        flex: 1;
        color: #F8FAFC;
        padding: 40px;
    }

    .loading-title {
        font-size: 1.15rem;
        font-weight: 700;
        color: #FFFFFF;
    }

    .loading-sub {
        font-size: 0.85rem;
        color: #94A3B8;
        margin-top: 4px;
    }

    .error-container {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        flex: 1;
        padding: 30px;
        text-align: center;
    }

    .error-icon-bubble {
        width: 64px;
        height: 64px;
        background: rgba(239, 68, 68, 0.15);
        border: 2px solid rgba(239, 68, 68, 0.4);
        border-radius: 50%;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        margin-bottom: 16px;
    }

    .error-icon {
        color: #EF4444;
        font-size: 2.2rem;
    }

    .error-title {
        color: #FFFFFF;
        font-size: 1.2rem;
        font-weight: 700;
        margin: 0 0 8px 0;
    }

    .error-desc {
        color: #EF4444;
        font-size: 0.9rem;
        max-width: 480px;
        margin: 0 0 16px 0;
    }

    .btn-retry {
        background: #2563EB;
        color: #FFFFFF;
        border: none;
        padding: 10px 22px;
        border-radius: 8px;
        font-weight: 700;
        cursor: pointer;
    }

    .btn-close-err {
        background: transparent;
        color: #94A3B8;
        border: 1px solid #475569;
        padding: 10px 20px;
        border-radius: 8px;
        font-weight: 600;
        cursor: pointer;
    }

    .iframe-wrapper {
        width: 100%;
        height: 100%;
        flex: 1;
        background: #1A1F26;
        overflow: hidden;
    }

    .paytr-iframe {
        width: 100%;
        height: 100%;
        border: none;
        display: block;
    }

    .success-screen {
        text-align: center;
        padding: 24px 20px;
        overflow-y: auto;
        flex: 1;
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
    }

    .success-icon-bubble {
        width: 68px;
        height: 68px;
        background: rgba(16, 185, 129, 0.15);
        border: 2px solid rgba(16, 185, 129, 0.4);
        border-radius: 50%;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        margin-bottom: 14px;
    }

    .success-icon {
        color: #10B981;
        font-size: 2.3rem;
    }

    .success-title {
        color: #FFFFFF;
        font-size: 1.5rem;
        font-weight: 800;
        margin: 0 0 6px 0;
    }

    .success-subtitle {
        color: #94A3B8;
        font-size: 0.95rem;
        margin: 0 0 16px 0;
    }

    .invoice-notice-box {
        background: rgba(14, 165, 233, 0.1);
        border: 1px solid rgba(14, 165, 233, 0.3);
        border-radius: 10px;
        padding: 12px 18px;
        color: #7DD3FC;
        font-size: 0.88rem;
        display: inline-flex;
        align-items: center;
        text-align: left;
        margin-bottom: 20px;
        max-width: 580px;
    }

    .receipt-card {
        background: #111418;
        border: 1px solid #282E37;
        border-radius: 12px;
        padding: 16px 20px;
        width: 100%;
        max-width: 480px;
        margin: 0 auto;
        text-align: left;
    }

    .receipt-row {
        display: flex;
        justify-content: space-between;
        padding: 8px 0;
        border-bottom: 1px solid #1E242C;
        font-size: 0.88rem;
    }

    .receipt-row:last-child {
        border-bottom: none;
    }

    .receipt-label {
        color: #64748B;
    }

    .receipt-val {
        color: #F8FAFC;
        font-weight: 600;
    }

    .btn-continue-app {
        background: linear-gradient(135deg, #10B981 0%, #059669 100%);
        border: none;
        color: #FFFFFF;
        padding: 14px 44px;
        border-radius: 10px;
        font-size: 1rem;
        font-weight: 800;
        cursor: pointer;
        box-shadow: 0 8px 25px rgba(16, 185, 129, 0.35);
    }
</style>";
    }
}
