/*
 * Bridges a camera barcode scanner to the shop. OpenAsync checks the platform and permission, then
 * either only starts the dedupe timer on Windows or subscribes to the MainPage scanner and opens
 * it; CloseAsync tears the same state down. Detected codes enter through PushFrame, which drops
 * repeats of the latched code, and also drops every code while the ArmNext gap is set, before
 * raising BarcodeRead. A dispatcher timer clears the latch and the gap once no frame has arrived
 * for 800 ms. CaptureOnceAsync diverts the next new code to a one-shot task instead of the event
 * and closes the camera when it finishes.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace IxveRo.Services.Shop;

/// <summary>
/// Kamera barkod servisi.
/// </summary>
public sealed class BarcodeCameraService : IBarcodeCamera
{
    /// <summary>
    /// Last code delivered; a frame with the same text is ignored until the timer clears this.
    /// </summary>
    private string? _latched;
    /// <summary>
    /// While set by ArmNext, PushFrame delivers nothing to BarcodeRead; only the timer or
    /// CloseAsync resets it.
    /// </summary>
    private bool _waitGap;
    private IDispatcherTimer? _timer;
    private bool _hooked;
    /// <summary>
    /// Guards _latched, _waitGap, _lastSeenUtc and _exclusiveCapture across scanner callbacks,
    /// timer ticks and capture calls.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// MinValue means no frame has been seen yet, and the timer then leaves the latch and gap
    /// untouched.
    /// </summary>
    private DateTime _lastSeenUtc = DateTime.MinValue;
    /// <summary>
    /// When non-null, the next new code completes this source instead of raising BarcodeRead.
    /// </summary>
    private TaskCompletionSource<string>? _exclusiveCapture;

    public bool IsOpen { get; private set; }

    public string Status { get; private set; } = "Kamera kapalı";

    public bool UsesWebCamera
    {
        get
        {
            try
            {
                // Windows takes the web camera path in OpenAsync, where no runtime permission is
                // requested and no page scanner is opened.
                return DeviceInfo.Current.Platform == DevicePlatform.WinUI || OperatingSystem.IsWindows();
            }
            catch
            {
                // If DeviceInfo cannot be read, the OS check alone decides.
                return OperatingSystem.IsWindows();
            }
        }
    }

    public bool HardwareAvailable
    {
        get
        {
            try
            {
                var p = DeviceInfo.Current.Platform;
                // Android and Windows count as having a camera; every other platform reports none
                // and OpenAsync fails early.
                return p == DevicePlatform.Android
                    || p == DevicePlatform.WinUI
                    || OperatingSystem.IsWindows();
            }
            catch
            {
                return OperatingSystem.IsAndroid() || OperatingSystem.IsWindows();
            }
        }
    }

    public event Action? StateChanged;
    public event Action<string>? BarcodeRead;

    public async Task<CameraReply> OpenAsync()
    {
        if (!HardwareAvailable)
        {
            Status = "Kamera yok";
            StateChanged?.Invoke();
            return new CameraReply(false,
                "Bu cihazda kamera ile barkod tarama yok. Ürün adı veya harici barkod okuyucu kullanın.");
        }

        // A repeated open is reported as success, which lets CaptureOnceAsync call it even when
        // the camera is already open.
        if (IsOpen)
            return new CameraReply(true, "Kamera zaten açık. Barkodu okutabilirsiniz.");

        if (!UsesWebCamera)
        {
            // The user is prompted only when the permission is not already granted; a refusal ends
            // the open with Status set.
            var permission = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (permission != PermissionStatus.Granted)
                permission = await Permissions.RequestAsync<Permissions.Camera>();
            if (permission != PermissionStatus.Granted)
            {
                Status = "Kamera izni yok";
                StateChanged?.Invoke();
                return new CameraReply(false, "Kamera izni verilmedi. Ayarlardan kamera iznini açın.");
            }
        }

        if (UsesWebCamera)
        {
            // No page scanner is opened on this path; codes still reach the service only through
            // PushFrame.
            IsOpen = true;
            Status = "Kamera açık";
            StartTimer();
            StateChanged?.Invoke();
            return new CameraReply(true, "Kamerayı açtım. Barkodu okutabilirsiniz.");
        }

        var page = FindPage();
        if (page is null)
            return new CameraReply(false, "Kamera ekranı açılamadı.");

        // The handler is attached before opening, but PushFrame drops codes until IsOpen is set
        // below.
        Hook(page);
        // A non-empty string from the page is an error message and is passed back to the caller
        // unchanged.
        var error = await page.OpenBarcodeCameraAsync();
        if (!string.IsNullOrEmpty(error))
        {
            IsOpen = false;
            Status = "Kamera bulunamadı";
            StateChanged?.Invoke();
            return new CameraReply(false, error);
        }

        IsOpen = true;
        Status = "Kamera açık";
        StartTimer();
        StateChanged?.Invoke();
        return new CameraReply(true, "Kamerayı açtım. Barkodu okutabilirsiniz.");
    }

    public async Task CloseAsync()
    {
        TaskCompletionSource<string>? cap;
        lock (_gate)
        {
            // The pending capture is taken out under the lock and cancelled after the lock is
            // released.
            cap = _exclusiveCapture;
            _exclusiveCapture = null;
            _waitGap = false;
            _latched = null;
        }

        cap?.TrySetCanceled();
        IsOpen = false;
        StopTimer();
        var page = FindPage();
        page?.CloseBarcodeCamera();
        // Status tells a closed camera apart from a device without one.
        Status = HardwareAvailable ? "Kamera kapalı" : "Kamera yok";
        StateChanged?.Invoke();
        await Task.CompletedTask;
    }

    public async Task<(bool ok, string? code, string message)> CaptureOnceAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var open = await OpenAsync();
        if (!open.Ok)
            return (false, null, open.Message);

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // PushFrame's lock when the result is set.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _exclusiveCapture = tcs;
        }

        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // A zero or negative timeout means waiting only for caller cancellation or CloseAsync.
            if (timeout > TimeSpan.Zero)
                timeoutCts.CancelAfter(timeout);
            using var reg = timeoutCts.Token.Register(() => tcs.TrySetCanceled());
            try
            {
                var code = await tcs.Task;
                return (true, code, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Only caller cancellation gets the cancel message; a timeout or a close from
                // elsewhere gets the timeout message.
                if (cancellationToken.IsCancellationRequested)
                    return (false, null, "QR okuma iptal edildi.");
                return (false, null, "QR kod okunamadı. Süre doldu veya kamera kapatıldı.");
            }
            finally
            {
                // The camera is closed after every capture, successful or not, which also clears
                // the latch, the gap and the capture source.
                await CloseAsync();
            }
        }
        finally
        {
            timeoutCts.Dispose();
        }
    }

    public void ArmNext()
    {
        // Blocks BarcodeRead until the timer sees 800 ms without frames; exclusive captures ignore
        // this gap.
        _waitGap = true;
    }

    /// <summary>Kameradan okunan barkod kodunu işler.</summary>
    public void PushFrame(string code)
    {
        // Blank frames and frames while closed are ignored, including ones arriving between Hook
        // and the open completing.
        if (!IsOpen || string.IsNullOrWhiteSpace(code))
            return;

        lock (_gate)
        {
            // Every non-blank frame, even a repeat, restarts the 800 ms quiet period, so holding a
            // code in view keeps it latched.
            _lastSeenUtc = DateTime.UtcNow;
            code = code.Trim();
            if (_exclusiveCapture is not null)
            {
                // The code is trimmed before it is compared with the latched value, so a code
                // with surrounding spaces is still seen as a repeat.
                if (string.Equals(code, _latched, StringComparison.Ordinal))
                    return;
                _latched = code;
                _exclusiveCapture.TrySetResult(code);
                return;
            }

            if (_waitGap)
                return;
            if (string.Equals(code, _latched, StringComparison.Ordinal))
                return;

            _latched = code;
        }

        // Raised after the lock is released, so handlers run without _gate held.
        BarcodeRead?.Invoke(code);
    }

    private void Hook(MainPage page)
    {
        // The handler is attached only once per service instance, so repeated opens don't deliver
        // each code several times.
        if (_hooked)
            return;
        page.BarcodeDetected += PushFrame;
        _hooked = true;
    }

    private void StartTimer()
    {
        // Any earlier timer is stopped so only one runs at a time.
        StopTimer();
        var dispatcher = Application.Current?.Dispatcher;
        // Without a dispatcher no timer runs, and the latch and gap are then cleared only by
        // CloseAsync.
        if (dispatcher is null)
            return;

        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(400);
        _timer.Tick += (_, _) =>
        {
            lock (_gate)
            {
                if (_lastSeenUtc == DateTime.MinValue)
                    return;
                // If the last frame was at t=1.0 s, a tick at 1.4 s keeps the latch and a tick at
                // 1.8 s or later clears it.
                if (DateTime.UtcNow - _lastSeenUtc < TimeSpan.FromMilliseconds(800))
                    return;
                _latched = null;
                _waitGap = false;
            }
        };
        _timer.Start();
    }

    private void StopTimer()
    {
        if (_timer is null)
            return;
        _timer.Stop();
        _timer = null;
    }

    private static MainPage? FindPage()
    {
        // Lookup order is MainPage.Current, then the first window whose page is a MainPage, then
        // the application's MainPage.
        if (MainPage.Current is not null)
            return MainPage.Current;

        if (Application.Current?.Windows is { } windows)
        {
            foreach (var window in windows)
            {
                if (window.Page is MainPage page)
                    return page;
            }
        }

        return Application.Current?.MainPage as MainPage;
    }
}
