/*
 * Contract for a barcode camera: open and close it, learn of state changes and read codes by
 * event, await one code within a timeout, or push a code in.
 */
namespace IxveRo.Services.Shop;

/// <summary>
/// Kamera barkod servisi.
/// </summary>
public interface IBarcodeCamera
{
    bool IsOpen { get; }

    string Status { get; }

    bool UsesWebCamera { get; }

    bool HardwareAvailable { get; }

    event Action? StateChanged;
    event Action<string>? BarcodeRead;

    Task<CameraReply> OpenAsync();

    Task CloseAsync();

    Task<(bool ok, string? code, string message)> CaptureOnceAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    void ArmNext();

    void PushFrame(string code);
}
