// Host page functions called from .NET through IJSRuntime.
(function () {
    let cam = null;

    function toBase64(bytes) {
        let s = '';
        for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
        return btoa(s);
    }

    // Streams the camera into the video element and hands RGBA frames (at most 640 px wide, ~4 per second) to OnCameraFrame.
    window.melvotroBarcodeCameraStart = async function (video, canvas, dotNetRef) {
        window.melvotroBarcodeCameraStop();
        try {
            const stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment', width: { ideal: 1280 } }, audio: false });
            const state = cam = { stream, video, timer: 0 };
            video.srcObject = stream;
            await video.play();
            const ctx = canvas.getContext('2d', { willReadFrequently: true });
            const tick = async () => {
                if (cam !== state) return;
                const vw = video.videoWidth, vh = video.videoHeight;
                if (vw && vh) {
                    const scale = Math.min(1, 640 / vw);
                    const w = canvas.width = Math.round(vw * scale);
                    const h = canvas.height = Math.round(vh * scale);
                    ctx.drawImage(video, 0, 0, w, h);
                    try { await dotNetRef.invokeMethodAsync('OnCameraFrame', toBase64(ctx.getImageData(0, 0, w, h).data), w, h); } catch { }
                }
                if (cam === state) state.timer = setTimeout(tick, 250);
            };
            tick();
            return { ok: true };
        } catch (e) {
            window.melvotroBarcodeCameraStop();
            return { ok: false, message: 'Kamera açılamadı: ' + ((e && e.message) || e) };
        }
    };

    window.melvotroBarcodeCameraStop = function () {
        if (!cam) return;
        clearTimeout(cam.timer);
        cam.stream.getTracks().forEach(t => t.stop());
        cam.video.srcObject = null;
        cam = null;
    };

    // Prints only the rendered .receipt-paper (see the print rules in app.css); the PDF goes through the print
    // dialog's "Save as PDF" with the file name taken from the title.
    function printPaper(kind, id) {
        if (!document.querySelector('.receipt-paper')) return;
        const title = document.title;
        document.title = kind + '-' + id;
        document.body.classList.add('nx-printing');
        try { window.print(); } finally {
            document.body.classList.remove('nx-printing');
            document.title = title;
        }
    }

    window.melvotroThermalPrint = printPaper;
    window.melvotroThermalPdf = printPaper;

    window.melvotroNavigateTo = function (route) {
        if (window.Blazor && Blazor.navigateTo) Blazor.navigateTo(route);
        else location.href = route;
    };
})();
