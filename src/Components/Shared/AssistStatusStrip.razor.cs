/*
 * Shows two status pills, one for voice recognition from GeminiLiveService and one for the barcode
 * camera, each with text and a CSS state class computed from the services' current properties.
 * Both services' change events trigger Refresh, which re-renders through InvokeAsync, and Dispose
 * removes the handlers. An embedded style block styles the pills, with colours that follow the
 * surrounding theme class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using IxveRo.Services.Gemini;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Shared;

public class AssistStatusStrip : ComponentBase, IDisposable
{
    /// <summary>
    /// is-on, is-off and is-bad are the only modifier classes the getters below produce, and each
    /// is defined for both themes.
    /// </summary>
    private const string StripStyle = """
        <style>
            .assist-strip {
                display: flex;
                flex-wrap: wrap;
                gap: 8px;
                margin-bottom: 12px;
                flex-shrink: 0;
            }
            .assist-pill {
                border-radius: 999px;
                padding: 6px 14px;
                font-weight: 600;
                font-size: 0.82rem;
                display: inline-flex;
                align-items: center;
                gap: 6px;
                transition: all 0.15s ease;
            }
            /* Açık Tema */
            .melvotro-theme-light .assist-pill {
                background: #ffffff;
                border: 1px solid #e2e8f0;
                color: #475569;
                box-shadow: 0 1px 3px rgba(15, 23, 42, 0.04);
            }
            .melvotro-theme-light .assist-pill.is-on {
                background: #eff6ff;
                color: #2563eb;
                border-color: #93c5fd;
            }
            .melvotro-theme-light .assist-pill.is-off {
                color: #64748b;
            }
            .melvotro-theme-light .assist-pill.is-bad {
                background: #fef2f2;
                color: #dc2626;
                border-color: #fecdd3;
            }
            /* Koyu Tema */
            .melvotro-theme-dark .assist-pill {
                background: #22262c;
                border: 1px solid rgba(255, 255, 255, 0.12);
                color: #94a3b8;
            }
            .melvotro-theme-dark .assist-pill.is-on {
                background: rgba(37, 99, 235, 0.18);
                color: #60a5fa;
                border-color: rgba(37, 99, 235, 0.4);
            }
            .melvotro-theme-dark .assist-pill.is-off {
                color: #94a3b8;
            }
            .melvotro-theme-dark .assist-pill.is-bad {
                background: rgba(239, 68, 68, 0.18);
                color: #f87171;
                border-color: rgba(239, 68, 68, 0.4);
            }
        </style>
        """;

    [Inject] private GeminiLiveService Live { get; set; } = default!;
    [Inject] private IBarcodeCamera Camera { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "assist-strip");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", VoiceClass);
        builder.AddContent(4, VoiceText);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", CameraClass);
        builder.AddContent(8, CameraText);
        builder.CloseElement();
        builder.CloseElement();
        // The style block renders after the pills inside the component itself, so the strip is
        // styled wherever it is placed; the colours depend on a melvotro-theme-light or -dark
        // ancestor.
        builder.AddMarkupContent(10, StripStyle);
    }

    protected override void OnInitialized()
    {
        Live.OnStateChanged += Refresh;
        Camera.StateChanged += Refresh;
    }

    /// <summary>
    /// InvokeAsync is used because the service events may fire outside the component's dispatcher;
    /// the getters re-read the services on each render.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private string VoiceText
    {
        get
        {
            // Checked in order, so a disconnected service always reads as off even if IsListening
            // is set.
            if (!Live.IsConnected) return "Ses tanıma kapalı";
            if (!Live.IsListening) return "Ses bağlı";
            return "Mikrofon dinliyor";
        }
    }

    private string VoiceClass
    {
        get
        {
            // The class depends only on IsConnected, so connected-but-idle and listening share the
            // is-on style.
            if (!Live.IsConnected) return "assist-pill is-off";
            return "assist-pill is-on";
        }
    }

    private string CameraText
    {
        get
        {
            // An open camera takes priority; with no camera hardware the external-reader text is
            // shown, and otherwise the service's Status string is displayed as is.
            if (Camera.IsOpen) return "Kamera açık";
            if (!Camera.HardwareAvailable) return "Harici barkod okuyucu";
            return Camera.Status;
        }
    }

    private string CameraClass
    {
        get
        {
            if (Camera.IsOpen) return "assist-pill is-on";
            // Status is matched by substring, case-insensitively, against the words for permission
            // and not found, and a match marks the pill is-bad; this check also runs when hardware
            // is unavailable, so the class can be is-bad while the external-reader text shows.
            if (Camera.Status.Contains("izin", StringComparison.OrdinalIgnoreCase) ||
                Camera.Status.Contains("bulunamadı", StringComparison.OrdinalIgnoreCase)) return "assist-pill is-bad";
            return "assist-pill is-off";
        }
    }

    public void Dispose()
    {
        Live.OnStateChanged -= Refresh;
        Camera.StateChanged -= Refresh;
    }
}
