// geminiLive: the Melvotro AI live session for GeminiLiveService. It speaks the Gemini Live API over a WebSocket
// (setup, microphone audio in, audio and its transcript out, tool calls answered by ExecuteToolCallAsync) and reports
// to .NET through OnStatusChanged, OnError, OnTranscript, OnInterrupted and OnAudioLevel.
(function () {
    const str = description => ({ type: 'STRING', description });
    const num = description => ({ type: 'NUMBER', description });
    const fn = (name, description, properties, required) => properties
        ? { name, description, parameters: { type: 'OBJECT', properties, required: required || [] } }
        : { name, description };
    const product = { product_name: str('Ürün adı'), barcode: str('Barkod') };

    // The functions GeminiLiveService.ExecuteToolCallAsync runs.
    const tools = [{
        functionDeclarations: [
            fn('navigate_app_page', 'PelvaZa ekranını açar.', { page: str('sales, products, customers, reports, settings, inventory, stock_in, stock_out, definitions, product_groups, melvotro_ai, sales_history, banks, labels, home') }, ['page']),
            fn('launch_device_app', 'Tablet uygulamasını başlatır (YouTube, Chrome, Haritalar, Spotify, Tablet Ayarları).', { app_name: str('Uygulama adı') }, ['app_name']),
            fn('open_web_search', 'Web araması yapar veya web adresini açar.', { target: str('google_search veya web adresi'), query: str('Aranacak metin') }, ['query']),
            fn('open_count', 'Ürün sayımını açar.'),
            fn('count_item', 'Sayım sepetine ürün sayar.', { ...product, quantity: num('Sayılan miktar'), unit: str('Birim'), mode: str('add (ekle) veya set (değiştir)') }),
            fn('set_count_quantity', 'Sayılan miktarı değiştirir.', { quantity: num('Sayılan miktar'), product_name: str('Ürün adı') }, ['quantity']),
            fn('remove_last_count_item', 'Son sayılan ürünü siler.'),
            fn('show_count', 'Sayım sepetini okur.'),
            fn('request_save_count', 'Sayımı kaydetmek için onay ister.'),
            fn('cancel_count', 'Sayımı iptal eder.'),
            fn('open_stock', 'Stok hareketini açar.', { direction: str('in (giriş) veya out (çıkış)') }, ['direction']),
            fn('prepare_stock', 'Seçili ürün için stok hareketini hazırlar.', { quantity: num('Miktar'), unit: str('Birim') }, ['quantity']),
            fn('confirm_pending', 'Kullanıcı evet dediğinde bekleyen işlemi onaylar.'),
            fn('cancel_pending', 'Bekleyen işlemi iptal eder.'),
            fn('resolve_duplicate', 'Sepetteki ürün için miktarı ekler veya değiştirir.', { mode: str('add (ekle) veya set (değiştir)') }, ['mode']),
            fn('open_camera', 'Barkod kamerasını açar.'),
            fn('close_camera', 'Barkod kamerasını kapatır.'),
            fn('read_next_barcode', 'Sonraki barkodu okur.'),
            fn('find_product', 'Ürünü bulur ve seçer.', product)
        ]
    }];

    let session = null;
    let manuallyDisabled = false;

    function toBase64(bytes) {
        let s = '';
        for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
        return btoa(s);
    }

    function level(samples) {
        let sum = 0;
        for (let i = 0; i < samples.length; i++) sum += samples[i] * samples[i];
        return Math.min(1, Math.sqrt(sum / samples.length) * 4);
    }

    // Microphone at 16 kHz mono; onSamples gets each block of float samples.
    async function openMic(onSamples) {
        const stream = await navigator.mediaDevices.getUserMedia({ audio: { channelCount: 1, echoCancellation: true, noiseSuppression: true } });
        const ctx = new AudioContext({ sampleRate: 16000 });
        const source = ctx.createMediaStreamSource(stream);
        const proc = ctx.createScriptProcessor(2048, 1, 1);
        proc.onaudioprocess = e => onSamples(e.inputBuffer.getChannelData(0));
        source.connect(proc);
        proc.connect(ctx.destination);
        return { close: () => { proc.disconnect(); source.disconnect(); stream.getTracks().forEach(t => t.stop()); ctx.close(); } };
    }

    function report(s, method, ...args) {
        s.ref.invokeMethodAsync(method, ...args).catch(() => { });
    }

    function status(s, value, message) {
        s.status = value;
        report(s, 'OnStatusChanged', value, message);
    }

    function idle(s) {
        if (s.mic) status(s, 'listening', 'Sizi dinliyor...');
        else status(s, 'connected', 'Bağlı (mikrofon yok, yazarak konuşabilirsiniz)');
    }

    function stopPlayback(s) {
        s.playing.forEach(p => { try { p.stop(); } catch { } });
        s.playing = [];
        s.playAt = 0;
    }

    // Model audio is 16-bit PCM at 24 kHz; chunks are queued back to back.
    function play(s, base64) {
        s.out = s.out || new AudioContext({ sampleRate: 24000 });
        const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
        const pcm = new Int16Array(bytes.buffer, 0, bytes.length >> 1);
        const buffer = s.out.createBuffer(1, pcm.length, 24000);
        const data = buffer.getChannelData(0);
        for (let i = 0; i < pcm.length; i++) data[i] = pcm[i] / 32768;
        const node = s.out.createBufferSource();
        node.buffer = buffer;
        node.connect(s.out.destination);
        s.playAt = Math.max(s.playAt, s.out.currentTime);
        node.start(s.playAt);
        s.playAt += buffer.duration;
        s.playing.push(node);
        node.onended = () => {
            s.playing = s.playing.filter(p => p !== node);
            if (session === s && s.playing.length === 0 && s.status === 'speaking') idle(s);
        };
        if (s.status !== 'speaking') status(s, 'speaking', 'Konuşuyor...');
    }

    function send(s, message) {
        if (s.ws.readyState === WebSocket.OPEN) s.ws.send(JSON.stringify(message));
    }

    function sendText(s, text) {
        send(s, { clientContent: { turns: [{ role: 'user', parts: [{ text }] }], turnComplete: true } });
    }

    async function onMessage(s, msg) {
        const content = msg.serverContent;
        if (content) {
            if (content.interrupted) {
                stopPlayback(s);
                report(s, 'OnInterrupted');
            }
            for (const part of (content.modelTurn && content.modelTurn.parts) || []) {
                if (part.inlineData && /^audio\/pcm/.test(part.inlineData.mimeType || '')) play(s, part.inlineData.data);
            }
            if (content.outputTranscription && content.outputTranscription.text) report(s, 'OnTranscript', content.outputTranscription.text, false);
            if (content.turnComplete) report(s, 'OnTranscript', '', true);
        }
        if (msg.toolCall) {
            const functionResponses = [];
            for (const call of msg.toolCall.functionCalls || []) {
                let response;
                try {
                    response = JSON.parse(await s.ref.invokeMethodAsync('ExecuteToolCallAsync', call.id || '', call.name, JSON.stringify(call.args || {})));
                } catch (e) {
                    response = { success: false, message: 'İşlem gerçekleştirilemedi: ' + ((e && e.message) || e) };
                }
                functionResponses.push({ id: call.id, name: call.name, response });
            }
            if (session === s) send(s, { toolResponse: { functionResponses } });
        }
    }

    function close(s) {
        if (s.ws) {
            s.ws.onclose = s.ws.onmessage = null;
            if (s.ws.readyState <= WebSocket.OPEN) s.ws.close(1000);
        }
        if (s.mic) s.mic.close();
        stopPlayback(s);
        if (s.out) s.out.close();
        if (session === s) session = null;
    }

    window.geminiLive = {
        // Resolves true once the server has taken the setup; false (after OnError) when it could not connect.
        start: async function (dotNetRef, config) {
            if (manuallyDisabled) return false;
            if (session) close(session);
            const s = session = { ref: dotNetRef, ws: null, mic: null, out: null, playing: [], playAt: 0, status: '' };
            status(s, 'connecting', 'Bağlanıyor...');
            const endpoint = config.endpoint;
            const ready = await new Promise(resolve => {
                try {
                    s.ws = new WebSocket(endpoint + (endpoint.includes('?') ? '&' : '?') + 'key=' + encodeURIComponent(config.apiKey));
                } catch (e) {
                    s.failure = 'Bağlantı adresi geçersiz: ' + ((e && e.message) || e);
                    resolve(false);
                    return;
                }
                s.ws.onopen = () => send(s, {
                    setup: {
                        model: config.model,
                        generationConfig: { responseModalities: ['AUDIO'], speechConfig: { voiceConfig: { prebuiltVoiceConfig: { voiceName: config.voice } } } },
                        systemInstruction: { parts: [{ text: config.systemInstruction }] },
                        tools,
                        outputAudioTranscription: {}
                    }
                });
                s.ws.onmessage = async e => {
                    let msg;
                    try { msg = JSON.parse(typeof e.data === 'string' ? e.data : await e.data.text()); } catch { return; }
                    if (msg.setupComplete) resolve(s.ready = true);
                    else onMessage(s, msg);
                };
                s.ws.onclose = e => {
                    s.failure = e.reason || (e.code === 1000 ? 'Bağlantı kapandı.' : (s.ready ? 'Bağlantı kesildi' : 'Sunucuya bağlanılamadı') + ' (' + e.code + ').');
                    resolve(false);
                    if (session !== s) return;
                    close(s);
                    if (e.code !== 1000) report(s, 'OnError', s.failure);
                    status(s, 'disconnected', s.failure);
                };
            });
            if (session !== s) return false;
            if (!ready) {
                close(s);
                report(s, 'OnError', s.failure);
                status(s, 'disconnected', s.failure);
                return false;
            }
            status(s, 'connected', 'Bağlandı');
            try {
                let last = 0;
                const mic = await openMic(samples => {
                    const pcm = new Int16Array(samples.length);
                    for (let i = 0; i < samples.length; i++) pcm[i] = Math.max(-1, Math.min(1, samples[i])) * 0x7fff;
                    send(s, { realtimeInput: { audio: { data: toBase64(new Uint8Array(pcm.buffer)), mimeType: 'audio/pcm;rate=16000' } } });
                    const now = performance.now();
                    if (now - last > 200) { last = now; report(s, 'OnAudioLevel', level(samples)); }
                });
                if (session === s) s.mic = mic; else mic.close();
            } catch { }
            if (session !== s) return false;
            idle(s);
            if (config.voiceGreeting) sendText(s, 'Yalnızca şu karşılama cümlesini sesli söyle: "' + config.voiceGreeting + '"');
            return true;
        },

        stop: function () {
            if (session) close(session);
        },

        setManuallyDisabled: function (disabled) {
            manuallyDisabled = !!disabled;
            if (manuallyDisabled && session) close(session);
        },

        sendTextMessage: function (text) {
            if (!session || !session.ws || session.ws.readyState !== WebSocket.OPEN) throw new Error('Asistan bağlı değil.');
            sendText(session, text);
        },

        // Listens for three seconds, reporting OnMicTestLevel, then OnMicTestComplete.
        testMicrophone: async function (dotNetRef) {
            let peak = 0, last = 0, mic;
            try {
                mic = await openMic(samples => {
                    const value = level(samples);
                    peak = Math.max(peak, value);
                    const now = performance.now();
                    if (now - last > 100) { last = now; dotNetRef.invokeMethodAsync('OnMicTestLevel', value).catch(() => { }); }
                });
            } catch (e) {
                dotNetRef.invokeMethodAsync('OnMicTestComplete', false, 'Mikrofon açılamadı: ' + ((e && e.message) || e)).catch(() => { });
                return false;
            }
            setTimeout(() => {
                mic.close();
                const ok = peak > 0.02;
                dotNetRef.invokeMethodAsync('OnMicTestComplete', ok, ok ? 'Mikrofon çalışıyor.' : 'Mikrofondan ses alınamadı.').catch(() => { });
            }, 3000);
            return true;
        }
    };
})();
