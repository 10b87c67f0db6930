/*
 * Shows a camera dialog only while the injected camera service reports it is open and set to use
 * the web camera, starts the browser camera through JS interop once the dialog has rendered, and
 * decodes the frames the script sends back with ZXing. OnInitialized subscribes to the service's
 * StateChanged event. Each change checks visibility again: hiding stops the script, and showing
 * clears _started so the next OnAfterRenderAsync starts the camera again. The script calls
 * OnCameraFrame with base64 RGBA pixels, and decoded text is trimmed and pushed to the service.
 * The close button and disposal both stop the script, and disposal also unsubscribes and releases
 * the .NET reference given to the script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using IxveRo.Services.Shop;
using ZXing;
using ZXing.Common;

namespace IxveRo.Components.Shared;

// Tarayıcı kamerası → ZXing barkod çözümü
public class BarcodeCameraOverlay : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Interop calls below name global JS functions; the page script must define
    /// melvotroBarcodeCameraStart and melvotroBarcodeCameraStop.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IBarcodeCamera Camera { get; set; } = default!;

    /// <summary>
    /// Holds the start function's result; when Ok is false and Message is null, the status falls
    /// back to a generic failure text.
    /// </summary>
    private sealed class CameraStartResult
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
    }

    private bool _visible;
    /// <summary>
    /// Set once a start call has been issued for the current showing, so re-renders don't start the
    /// camera twice; StopJsAsync clears it, and so does showing again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Lets DisposeAsync unsubscribe only when OnInitialized actually subscribed.
    /// </summary>
    private bool _subscribed;
    private string _statusText = "Kamera hazırlanıyor...";
    private ElementReference _video;
    private ElementReference _canvas;
    /// <summary>
    /// Created at the first start and reused after that; the script uses it to call OnCameraFrame.
    /// </summary>
    private DotNetObjectReference<BarcodeCameraOverlay>? _self;
    /// <summary>
    /// Built on the first frame that reaches decoding and kept for every later frame.
    /// </summary>
    private BarcodeReaderGeneric? _reader;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden nothing renders, so the video and canvas references are only filled in
        // after a visible render.
        if (!_visible)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-webcam-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", "Barkod Kamerası");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nx-webcam-card");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nx-webcam-head");
        builder.AddMarkupContent(8, "<span>Barkod Tara</span>\n                ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "nx-webcam-close");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(13, "Kapat");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "nx-webcam-stage");
        builder.OpenElement(17, "video");
        builder.AddAttribute(18, "class", "nx-webcam-video");
        builder.AddAttribute(19, "autoplay");
        builder.AddAttribute(20, "playsinline");
        builder.AddAttribute(21, "muted");
        // These captured references are passed to the start call, which is why starting waits for
        // OnAfterRenderAsync.
        builder.AddElementReferenceCapture(22, value => _video = value);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n                <div class=\"nx-webcam-aim\"></div>\n                ");
        builder.OpenElement(24, "canvas");
        builder.AddAttribute(25, "class", "nx-webcam-canvas");
        builder.AddElementReferenceCapture(26, value => _canvas = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");

        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "nx-webcam-hint");
        builder.AddContent(30, _statusText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        try
        {
            Camera.StateChanged += OnCameraStateChanged;
            _subscribed = true;
            // If subscribing or reading the service throws, the overlay starts hidden.
            _visible = ShouldShow();
        }
        catch
        {
            _visible = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_visible || _started)
            return;

        // Set before the await so that a render during the pending start call can't issue a second
        // start.
        _started = true;
        _self ??= DotNetObjectReference.Create(this);

        try
        {
            var result = await JS.InvokeAsync<CameraStartResult>(
                "melvotroBarcodeCameraStart", _video, _canvas, _self);

            // The overlay may have been hidden while the start call was pending.
            if (!_visible)
            {
                await StopJsAsync();
                return;
            }

            _statusText = result.Ok
                ? "Barkodu çerçeveye hizalayın"
                : (result.Message ?? "Kamera açılamadı.");

            // Goes through InvokeAsync because execution after the interop await may not be on the
            // renderer's dispatcher.
            await InvokeAsync(StateHasChanged);

            // A failed start keeps its message on screen and asks the service to close the camera.
            if (!result.Ok)
                await Camera.CloseAsync();
        }
        catch
        {
            // Any interop failure, such as a missing script function, shows the generic message;
            // errors from closing are ignored.
            _statusText = "Kamera açılamadı.";
            await InvokeAsync(StateHasChanged);
            try { await Camera.CloseAsync(); } catch { }
        }
    }

    private bool ShouldShow()
    {
        try
        {
            // Both conditions must hold, and any exception from the service counts as hidden.
            return Camera.IsOpen && Camera.UsesWebCamera;
        }
        catch
        {
            return false;
        }
    }

    private void OnCameraStateChanged()
    {
        // The event may be raised off the dispatcher, so the work is marshalled through
        // InvokeAsync; errors are swallowed because nothing awaits this task.
        _ = InvokeAsync(async () =>
        {
            try
            {
                var shouldShow = ShouldShow();
                // Going from visible to hidden stops the script. Going from hidden to visible
                // resets the start flag and the status, so the render triggered below restarts the
                // camera.
                if (!shouldShow && _visible)
                    await StopJsAsync();
                if (shouldShow && !_visible)
                {
                    _started = false;
                    _statusText = "Kamera hazırlanıyor...";
                }
                _visible = shouldShow;
                StateHasChanged();
            }
            catch
            {
            }
        });
    }

    [JSInvokable]
    public void OnCameraFrame(string rgbaBase64, int width, int height)
    {
        // Frames that arrive after the service has closed, or that have empty data or non-positive
        // sizes, are dropped.
        if (!Camera.IsOpen || string.IsNullOrWhiteSpace(rgbaBase64) || width <= 0 || height <= 0)
            return;

        try
        {
            _reader ??= CreateReader();

            var bytes = Convert.FromBase64String(rgbaBase64);
            // Bytes are read as four per pixel (RGBA), row by row, for width by height pixels.
            var luminance = new RGBLuminanceSource(
                bytes, width, height, RGBLuminanceSource.BitmapFormat.RGBA32);
            var result = _reader.Decode(luminance);

            // A frame with no recognisable barcode, or one that decodes to blank text, is skipped.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
                return;

            var value = result.Text.Trim();
            // Every successful decode is pushed, so a code that stays in view is pushed once per
            // frame.
            Camera.PushFrame(value);
            _statusText = "Okundu: " + value;
            _ = InvokeAsync(StateHasChanged);
        }
        catch
        {
            // çözülemeyen karelerde kamera durmasın; sadece sonraki kareyi dene
        }
    }

    private async Task CloseAsync()
    {
        await StopJsAsync();
        await Camera.CloseAsync();
    }

    private async Task StopJsAsync()
    {
        // Stop failures are ignored, and the start flag is cleared either way so that a later
        // showing can start again.
        try { await JS.InvokeVoidAsync("melvotroBarcodeCameraStop"); }
        catch { }
        _started = false;
    }

    public async ValueTask DisposeAsync()
    {
        if (_subscribed)
        {
            // Unsubscribes first, so no state-change callback runs against a component that is
            // being torn down.
            try { Camera.StateChanged -= OnCameraStateChanged; }
            catch { }
            _subscribed = false;
        }
        await StopJsAsync();
        // Released only after the stop call, once the script no longer needs to call back.
        _self?.Dispose();
        _self = null;
    }

    /// <summary>
    /// AutoRotate, TryHarder and TryInverted make each decode also try rotated and light-on-dark
    /// images with more effort, and PossibleFormats limits decoding to the nine listed symbologies.
    /// </summary>
    private static BarcodeReaderGeneric CreateReader()
    {
        return new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                PossibleFormats = new List<BarcodeFormat>
                {
                    BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A,
                    BarcodeFormat.UPC_E, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39,
                    BarcodeFormat.QR_CODE, BarcodeFormat.ITF, BarcodeFormat.CODABAR
                }
            }
        };
    }
}
