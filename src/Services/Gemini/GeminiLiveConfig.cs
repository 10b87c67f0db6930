/*
 * Holds the live voice assistant's settings and keeps them in MAUI Preferences under fixed keys.
 * Load reads each key with a default, repairs or extends the stored system instruction and writes
 * it back, and fills an empty API key from the environment, key files or the app package. Save
 * writes the current values back, trimmed, with defaults for blanks. Static helpers map any
 * language tag to one of six supported codes, and turn that code into a label, a greeting, or a
 * language rule tagged with SpeechLanguageInstructionMarker. ComposeRuntimeSystemInstruction joins
 * the stored instruction, with any language rule cut off, to a guide appendix and a fresh rule,
 * and Load strips any rule it finds in storage.
 */
using System;

namespace IxveRo.Services.Gemini;

/// <summary>
/// Instances are plain property bags: only Load and Save touch Preferences, so setting a property
/// changes nothing in storage until Save runs.
/// </summary>
public class GeminiLiveConfig
{
    /// <summary>
    /// Preferences keys, one per setting; Load and Save must use the same string for a value to
    /// survive a restart, and changing a key leaves the value stored under the earlier string
    /// unread.
    /// </summary>
    private const string KeyApiKey = "Gemini_Live_ApiKey";
    private const string KeyModel = "Gemini_Live_Model";
    private const string KeyVoice = "Gemini_Live_Voice";
    private const string KeySystemInstruction = "Gemini_Live_SystemInstruction";
    private const string KeyAutoStart = "Gemini_Live_AutoStart";
    private const string KeyVoiceGreeting = "Gemini_Live_VoiceGreeting";
    /// <summary>
    /// Besides Load and Save, ResolveCurrentUserName reads this key first, ahead of the app's
    /// general user-name keys.
    /// </summary>
    private const string KeyUserName = "Gemini_Live_UserName";
    private const string KeySpeechLanguage = "Gemini_Live_SpeechLanguage";
    private const string KeyEndpoint = "Gemini_Live_Endpoint";

    /// <summary>
    /// This is emitted as "MELVOTRO_SPEECH_LANG_V2=&lt;code&gt;" in front of the language rule, and
    /// it is the anchor that stripping cuts at.
    /// </summary>
    public const string SpeechLanguageInstructionMarker = "MELVOTRO_SPEECH_LANG_V2";

    /// <summary>
    /// Shorter than SpeechLanguageInstructionMarker, so any text starting with it counts as the
    /// start of a language rule, both in StripSpeechLanguageInstruction and in Load's cleanup
    /// check.
    /// </summary>
    private const string SpeechLanguageInstructionPrefix = "MELVOTRO_SPEECH_LANG";

    /// <summary>
    /// Holds the same text as PlaceholderApiKey, so passing it through RealKey yields an empty
    /// string.
    /// </summary>
    public const string DefaultApiKey = "YOUR_GEMINI_API_KEY";

    /// <summary>The shipped placeholder: it is no key, so it is never taken, stored or sent.</summary>
    private const string PlaceholderApiKey = "YOUR_GEMINI_API_KEY";

    /// <summary>
    /// Trims first and then compares, so null, blank, and the placeholder with surrounding spaces
    /// all map to an empty string; any other value, such as "  abc ", comes back trimmed as "abc".
    /// </summary>
    private static string RealKey(string? key) => key?.Trim() is { Length: > 0 } k && k != PlaceholderApiKey ? k : string.Empty;

    /// <summary>The live API's WebSocket address; the key goes on it as ?key=.</summary>
    public const string DefaultEndpoint = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";

    public const string DefaultModel = "models/gemini-3.8-live";
    public const string DefaultVoice = "Zephyr";
    /// <summary>
    /// Fallback for blank or unrecognised tags in NormalizeSpeechLanguage; it is also the default
    /// arm of every language switch below.
    /// </summary>
    public const string DefaultSpeechLanguage = "tr-TR";

    /// <summary>
    /// The supported codes in display order. NormalizeSpeechLanguage and GetSpeechLanguageLabel
    /// match against Code, and the switches in BuildSpeechLanguageInstruction and
    /// BuildVoiceGreeting have one arm per code. A new entry needs its own arm in each switch, or
    /// it gets the tr-TR texts.
    /// </summary>
    public static readonly SpeechLanguageOption[] SpeechLanguages =
    [
        new("tr-TR", "Türkçe (Türkiye)"),
        new("en-US", "İngilizce (ABD)"),
        new("de-DE", "Almanca"),
        new("fr-FR", "Fransızca"),
        new("es-ES", "İspanyolca"),
        new("ar-SA", "Arapça"),
    ];

    /// <summary>
    /// Contains both the navigate_app_page tool name and the count marker that Load tests for, so
    /// Load keeps this text unchanged; it has no speech-language rule, which
    /// ComposeRuntimeSystemInstruction adds at run time.
    /// </summary>
    public const string DefaultSystemInstruction =
        "Sen PelvaZa Smart POS sisteminin ve Android tabletin akıllı, canlı, sıcak ve yetenekli sesli asistanısın (Melvotro AI). " +
        "Doğal, akıcı, canlı ve samimi bir Türkçe ile konuşuyorsun. Kullanıcı mağaza personeli veya yöneticisidir. " +
        "Tanımlı fonksiyonlar (tools) üzerinden PelvaZa ekranlarını açabilir, Android tablet uygulamalarını başlatabilir ve internette web aramaları yapabilirsin. " +
        "ÖNEMLİ KURAL: Kullanıcı bir ekranı açmanı (satış, ürünler, müşteriler, raporlar, ayarlar, sayım vb.), harici bir uygulamayı başlatmanı (YouTube, Chrome, Haritalar, Spotify, Tablet Ayarları vb.) veya web araması yapmanı istediğinde, ASLA işlem yapılmadan önce kendi kendine 'Açtım', 'Açıyorum' veya 'Tamamlandı' deme. " +
        "MUTLAKA doğrudan ilgili fonksiyonu (navigate_app_page, launch_device_app, open_web_search) çağır. " +
        "Fonksiyon yürütüldükten sonra dönen sonuca göre kullanıcıya doğal, kısa ve samimi bir Türkçe ile cevap ver. " +
        "Eğer fonksiyon bir uygulamanın tablette yüklü olmadığını bildirirse, kullanıcıya uygulamanın yüklü olmadığını nazikçe söyle. " +
        "MELVOTRO_COUNT_V1 Sayım ve stok için open_count, count_item, set_count_quantity, remove_last_count_item, show_count, request_save_count, cancel_count, open_stock, prepare_stock, confirm_pending, cancel_pending, resolve_duplicate, open_camera, close_camera, read_next_barcode, find_product fonksiyonlarını kullan. Dönen message cümlesini aynen söyle. Barkod veya ürün adı tahmin etme. Sayım sırasında stok değişmez. request_save_count veya prepare_stock sonrası kullanıcı açıkça evet demeden confirm_pending çağırma. Hayır veya iptal için cancel_pending. Sayımı iptal için cancel_count. Stok girişi direction=in, çıkış direction=out. Kamera yalnızca barkod okur.";

    /// <summary>
    /// Starts empty; Load fills it from storage or from the fallback sources.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = DefaultModel;
    public string Voice { get; set; } = DefaultVoice;
    public string SystemInstruction { get; set; } = DefaultSystemInstruction;
    public bool AutoStart { get; set; } = true;
    public bool VoiceGreeting { get; set; } = true;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// The setter does not normalize; Load and Save pass the value through NormalizeSpeechLanguage.
    /// </summary>
    public string SpeechLanguage { get; set; } = DefaultSpeechLanguage;
    public string Endpoint { get; set; } = DefaultEndpoint;

    /// <summary>
    /// Returns the first non-blank of three stored names, trimmed: the assistant's own user-name
    /// key, then CurrentUserFullName, then CurrentUserName. A whitespace-only value is skipped and
    /// not returned; if all three are blank, the result is empty.
    /// </summary>
    public static string ResolveCurrentUserName()
    {
        string? explicitName = Microsoft.Maui.Storage.Preferences.Default.Get<string?>(KeyUserName, null);
        if (!string.IsNullOrWhiteSpace(explicitName))
            return explicitName.Trim();

        string? full = Microsoft.Maui.Storage.Preferences.Default.Get<string?>("CurrentUserFullName", null);
        if (!string.IsNullOrWhiteSpace(full))
            return full.Trim();

        string? user = Microsoft.Maui.Storage.Preferences.Default.Get<string?>("CurrentUserName", null);
        if (!string.IsNullOrWhiteSpace(user))
            return user.Trim();

        return string.Empty;
    }

    /// <summary>
    /// Always returns one of the SpeechLanguages codes in its canonical casing. Null or blank gives
    /// tr-TR. Otherwise the value is trimmed and underscores become hyphens before a
    /// case-insensitive exact match. Failing that, the primary subtag alone decides: "EN_gb"
    /// becomes "EN-gb", finds no exact match, and its primary "en" yields "en-US", while "pt-BR"
    /// falls through to tr-TR.
    /// </summary>
    public static string NormalizeSpeechLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DefaultSpeechLanguage;

        string trimmed = value.Trim().Replace('_', '-');
        foreach (SpeechLanguageOption option in SpeechLanguages)
        {
            if (string.Equals(option.Code, trimmed, StringComparison.OrdinalIgnoreCase))
                return option.Code;
        }

        // Split with a count of 2 keeps only the text before the first hyphen, so a bare "de" also
        // maps to "de-DE".
        string primary = trimmed.Split('-', 2)[0].ToLowerInvariant();
        return primary switch
        {
            "tr" => DefaultSpeechLanguage,
            "en" => "en-US",
            "de" => "de-DE",
            "fr" => "fr-FR",
            "es" => "es-ES",
            "ar" => "ar-SA",
            _ => DefaultSpeechLanguage
        };
    }

    /// <summary>
    /// Because NormalizeSpeechLanguage only returns codes listed in SpeechLanguages, the loop
    /// always finds a match; the final literal is reached only if that table and the mapping stop
    /// agreeing.
    /// </summary>
    public static string GetSpeechLanguageLabel(string? value)
    {
        string code = NormalizeSpeechLanguage(value);
        foreach (SpeechLanguageOption option in SpeechLanguages)
        {
            // A case-sensitive compare is enough here, because the normalized code already has the
            // table's casing.
            if (option.Code == code)
                return option.Label;
        }

        return "Türkçe (Türkiye)";
    }

    /// <summary>
    /// Normalizes the tag, picks the rule text for that code, and prefixes it with the marker and
    /// the code. For example, "de_DE" gives "MELVOTRO_SPEECH_LANG_V2=de-DE Du bist ...". Any code
    /// without its own arm, which in practice means tr-TR, gets the last arm.
    /// </summary>
    public static string BuildSpeechLanguageInstruction(string? speechLanguage)
    {
        string code = NormalizeSpeechLanguage(speechLanguage);

        string languageRule = code switch
        {
            "en-US" =>
                "You are Melvotro AI, the voice assistant of PelvaZa POS. Your default spoken language is English (United States), not a ban on other languages. "
                + "If the user speaks Turkish, reply in Turkish. If the user speaks English, reply in English. If the user speaks German, reply in German. "
                + "If the user speaks Arabic, French, or Spanish, reply in that language when the model can do so naturally. "
                + "If the user's language cannot be determined reliably, use the default language. "
                + "Do not switch language because of brand names, product names, barcodes, or foreign technical terms. "
                + "If the user explicitly asks for another language, follow that request. "
                + "Do not force the previous turn's or previous session's language onto a new utterance or a new conversation. "
                + "Use the model's native multilingual audio understanding; do not invent language-detection tools. "
                + "Mentions of a single language elsewhere in these instructions describe the default only. "
                + "Do not change POS tool calls.",

            "de-DE" =>
                "Du bist Melvotro AI, der Sprachassistent von PelvaZa POS. Deine Standardsprache ist Deutsch; andere Sprachen sind nicht verboten. "
                + "Spricht der Benutzer Türkisch, antworte auf Türkisch. Spricht er Englisch, antworte auf Englisch. Spricht er Deutsch, antworte auf Deutsch. "
                + "Spricht er Arabisch, Französisch oder Spanisch, antworte nach Möglichkeit in derselben Sprache. "
                + "Ist die Sprache nicht zuverlässig erkennbar, verwende die Standardsprache. "
                + "Wechsle die Sprache nicht wegen Marken-, Produktnamen, Barcodes oder fremder Fachbegriffe. "
                + "Bittet der Benutzer ausdrücklich um eine andere Sprache, folge dem. "
                + "Erzwinge nicht die Sprache der vorherigen Äußerung oder Sitzung für eine neue Unterhaltung. "
                + "Nutze das mehrsprachige Audioverständnis des Modells; erfinde keine Spracherkennung. "
                + "Andere Sprachanweisungen gelten nur als Standard. POS-Funktionsaufrufe nicht ändern.",

            "fr-FR" =>
                "Tu es Melvotro AI, l'assistant vocal de PelvaZa POS. Ta langue par défaut est le français ; les autres langues ne sont pas interdites. "
                + "Si l'utilisateur parle turc, réponds en turc. S'il parle anglais, réponds en anglais. S'il parle allemand, réponds en allemand. "
                + "S'il parle arabe, français ou espagnol, réponds dans cette langue lorsque c'est naturel. "
                + "Si la langue n'est pas fiable, utilise la langue par défaut. "
                + "Ne change pas de langue à cause d'une marque, d'un produit, d'un code-barres ou d'un terme technique étranger. "
                + "Si l'utilisateur demande clairement une autre langue, obéis. "
                + "N'impose pas la langue du tour ou de la session précédente à une nouvelle conversation. "
                + "Utilise la compréhension audio multilingue native du modèle ; n'invente pas d'outils de détection. "
                + "Les mentions d'une seule langue ailleurs décrivent seulement la langue par défaut. Ne modifie pas les appels d'outils POS.",

            "es-ES" =>
                "Eres Melvotro AI, el asistente de voz de PelvaZa POS. Tu idioma predeterminado es el español (España); los demás idiomas no están prohibidos. "
                + "Si el usuario habla turco, responde en turco. Si habla inglés, responde en inglés. Si habla alemán, responde en alemán. "
                + "Si habla árabe, francés o español, responde en ese idioma cuando sea natural. "
                + "Si el idioma no se puede determinar con fiabilidad, usa el idioma predeterminado. "
                + "No cambies de idioma por marcas, nombres de producto, códigos de barras o términos técnicos extranjeros. "
                + "Si el usuario pide explícitamente otro idioma, cúmplelo. "
                + "No fuerces el idioma del turno o la sesión anterior en una conversación nueva. "
                + "Usa la comprensión de audio multilingüe nativa del modelo; no inventes detección de idioma. "
                + "Otras menciones de un solo idioma describen solo el valor predeterminado. No cambies las llamadas a herramientas POS.",

            "ar-SA" =>
                "أنت Melvotro AI، المساعد الصوتي لنظام PelvaZa POS. لغتك الافتراضية هي العربية، وليست حظراً على اللغات الأخرى. "
                + "إذا تحدث المستخدم بالتركية فأجب بالتركية. إذا تحدث بالإنجليزية فأجب بالإنجليزية. إذا تحدث بالألمانية فأجب بالألمانية. "
                + "إذا تحدث بالعربية أو الفرنسية أو الإسبانية فأجب بنفس اللغة عندما يكون ذلك طبيعياً. "
                + "إذا تعذر تحديد اللغة بموثوقية فاستخدم اللغة الافتراضية. "
                + "لا تغيّر اللغة بسبب أسماء العلامات أو المنتجات أو الباركود أو المصطلحات التقنية الأجنبية. "
                + "إذا طلب المستخدم صراحة لغة أخرى فالتزم بذلك. "
                + "لا تفرض لغة الجملة أو الجلسة السابقة على محادثة جديدة. "
                + "استخدم الفهم الصوتي متعدد اللغات الأصلي للنموذج دون اختراع أدوات لكشف اللغة. "
                + "ذكر لغة واحدة في تعليمات أخرى يصف الافتراضي فقط. لا تغيّر استدعاءات أدوات نقطة البيع.",

            _ =>
                "Sen PelvaZa POS'un sesli asistanı Melvotro AI'sın. Varsayılan konuşma dilin Türkçe (Türkiye); diğer diller yasak değildir. "
                + "Kullanıcı Türkçe konuşursa Türkçe, İngilizce konuşursa İngilizce, Almanca konuşursa Almanca yanıt ver. "
                + "Arapça, Fransızca veya İspanyolca konuşursa mümkün olduğunda aynı dilde doğal yanıt ver. "
                + "Konuşulan dil güvenilir biçimde belirlenemezse varsayılan dili kullan. "
                + "Marka, ürün adı, barkod veya yabancı teknik terimler nedeniyle dil değiştirme. "
                + "Kullanıcı açıkça başka dilde yanıt isterse bu isteğe uy. "
                + "Yeni bir konuşmada veya yeni bir ifadede önceki dili zorunlu sürdürme; her kullanıcı ifadesini kendi diline göre yanıtla. "
                + "Modelin yerleşik çok dilli ses anlama yeteneğini kullan; dil algılama aracı uydurma. "
                + "Diğer talimatlardaki tek dil vurgusu yalnızca varsayılanı belirtir, diğer dilleri yasaklamaz. POS araç çağrılarını değiştirme.",
        };

        // With the marker at the front, StripSpeechLanguageInstruction can drop the whole rule by
        // cutting from the marker to the end of the text.
        return $"{SpeechLanguageInstructionMarker}={code} {languageRule}";
    }

    /// <summary>
    /// Builds the instruction sent for a session. A blank stored value becomes the default;
    /// otherwise any language rule is cut off, and the default is used if nothing is left. The
    /// result is the base, the guide appendix, and the rule for speechLanguage, joined by single
    /// spaces. The rule goes last, so stripping this output removes only the rule. For example,
    /// stored "X MELVOTRO_SPEECH_LANG_V2=en-US ..." with "fr" gives "X &lt;appendix&gt;
    /// MELVOTRO_SPEECH_LANG_V2=fr-FR Tu es ...".
    /// </summary>
    public static string ComposeRuntimeSystemInstruction(string? storedInstruction, string? speechLanguage)
    {
        string baseText = string.IsNullOrWhiteSpace(storedInstruction)
            ? DefaultSystemInstruction
            : StripSpeechLanguageInstruction(storedInstruction);

        // This covers a stored instruction that begins with the prefix, where stripping leaves
        // nothing.
        if (string.IsNullOrWhiteSpace(baseText))
            baseText = DefaultSystemInstruction;

        string guideAppendix = IxveRo.Services.Help.FirstUseGuideCatalog.BuildRuntimeGuideAppendix();
        return $"{baseText} {guideAppendix} {BuildSpeechLanguageInstruction(speechLanguage)}";
    }

    private static string StripSpeechLanguageInstruction(string instruction)
    {
        // The search uses the shorter prefix, not SpeechLanguageInstructionMarker, so
        // "MELVOTRO_SPEECH_LANG_V2" and any other suffix both match. The first occurrence wins. For
        // example, "Base MELVOTRO_SPEECH_LANG_V2=de-DE Du bist ..." becomes "Base".
        int start = instruction.IndexOf(SpeechLanguageInstructionPrefix, StringComparison.Ordinal);
        if (start < 0)
            return instruction.Trim();

        // Trim removes the space left before the marker. Everything after the cut is dropped,
        // including any text placed after the rule.
        return instruction[..start].Trim();
    }

    /// <summary>
    /// Normalizes the language the same way as the other helpers, so an unknown or blank tag gets
    /// the tr-TR greeting. A null or whitespace name selects the nameless variant; any other name
    /// is inserted exactly as passed, without trimming.
    /// </summary>
    public static string BuildVoiceGreeting(string? speechLanguage, string? firstName)
    {
        string language = NormalizeSpeechLanguage(speechLanguage);
        bool hasName = !string.IsNullOrWhiteSpace(firstName);

        return language switch
        {
            "en-US" => hasName
                ? $"Hello {firstName}! Welcome to PelvaZa. How can I help you today?"
                : "Hello, welcome to PelvaZa! How can I help you today?",

            "de-DE" => hasName
                ? $"Hallo {firstName}! Willkommen bei PelvaZa. Wie kann ich dir heute helfen?"
                : "Hallo, willkommen bei PelvaZa! Wie kann ich dir heute helfen?",

            "fr-FR" => hasName
                ? $"Bonjour {firstName} ! Bienvenue sur PelvaZa. Comment puis-je t'aider aujourd'hui ?"
                : "Bonjour, bienvenue sur PelvaZa ! Comment puis-je t'aider aujourd'hui ?",

            "es-ES" => hasName
                ? $"Hola {firstName}! Bienvenido a PelvaZa. ¿En qué puedo ayudarte hoy?"
                : "Hola, bienvenido a PelvaZa! ¿En qué puedo ayudarte hoy?",

            "ar-SA" => hasName
                ? $"مرحبا {firstName}! أهلاً بك في PelvaZa. كيف يمكنني مساعدتك اليوم؟"
                : "مرحبا، أهلاً بك في PelvaZa! كيف يمكنني مساعدتك اليوم؟",

            _ => hasName
                ? $"Merhaba {firstName}! PelvaZa'a hoş geldin. Bugün sana nasıl yardımcı olabilirim?"
                : "Merhaba, PelvaZa'a hoş geldin! Bugün sana nasıl yardımcı olabilirim?",
        };
    }

    /// <summary>
    /// Reads every setting, then fixes up the system instruction in three ordered passes, and
    /// finally looks for an API key if storage had none. Each pass that changes the instruction
    /// writes it back at once, so the next Load finds the repaired text and skips that pass.
    /// </summary>
    public static GeminiLiveConfig Load()
    {
        // A missing key yields the given default, but a stored empty string comes back as empty;
        // the instruction check below handles that case. A stored placeholder key becomes empty
        // through RealKey, which sends Load into the fallback search.
        var config = new GeminiLiveConfig
        {
            ApiKey = RealKey(Microsoft.Maui.Storage.Preferences.Default.Get(KeyApiKey, string.Empty)),
            Model = Microsoft.Maui.Storage.Preferences.Default.Get(KeyModel, DefaultModel),
            Voice = Microsoft.Maui.Storage.Preferences.Default.Get(KeyVoice, DefaultVoice),
            SystemInstruction = Microsoft.Maui.Storage.Preferences.Default.Get(KeySystemInstruction, DefaultSystemInstruction),
            AutoStart = Microsoft.Maui.Storage.Preferences.Default.Get(KeyAutoStart, true),
            VoiceGreeting = Microsoft.Maui.Storage.Preferences.Default.Get(KeyVoiceGreeting, true),
            UserName = Microsoft.Maui.Storage.Preferences.Default.Get<string?>(KeyUserName, null) ?? string.Empty,
            SpeechLanguage = NormalizeSpeechLanguage(
                Microsoft.Maui.Storage.Preferences.Default.Get(KeySpeechLanguage, DefaultSpeechLanguage)),
            Endpoint = Microsoft.Maui.Storage.Preferences.Default.Get(KeyEndpoint, DefaultEndpoint),
        };

        // A blank instruction, or one that contains the given opening sentence but lacks the
        // navigate_app_page tool name, is replaced by the default and persisted. The default
        // already carries the count marker, so the next block then leaves it alone.
        if (string.IsNullOrWhiteSpace(config.SystemInstruction) ||
            (config.SystemInstruction.Contains("Sen PelvaZa Smart POS sisteminin akıllı, canlı, sıcak ve yardımsever sesli asistanısın.") &&
             !config.SystemInstruction.Contains("navigate_app_page")))
        {
            config.SystemInstruction = DefaultSystemInstruction;
            Microsoft.Maui.Storage.Preferences.Default.Set(KeySystemInstruction, DefaultSystemInstruction);
        }

        // This check keys only on the MELVOTRO_COUNT_V1 marker. DefaultSystemInstruction carries
        // the marker, so it is never extended twice. Keep the marker in any new default, or this
        // block will append the count rules again on every load.
        if (!string.IsNullOrWhiteSpace(config.SystemInstruction) &&
            !config.SystemInstruction.Contains("MELVOTRO_COUNT_V1"))
        {
            // Appends the count rules after a single space and persists the result, so a custom
            // instruction keeps its own text and gains the count tools.
            config.SystemInstruction = config.SystemInstruction.Trim() + " MELVOTRO_COUNT_V1 Sayım ve stok için open_count, count_item, set_count_quantity, remove_last_count_item, show_count, request_save_count, cancel_count, open_stock, prepare_stock, confirm_pending, cancel_pending, resolve_duplicate, open_camera, close_camera, read_next_barcode, find_product fonksiyonlarını kullan. Dönen message cümlesini aynen söyle. Barkod veya ürün adı tahmin etme. Sayım sırasında stok değişmez. Kullanıcı açıkça evet demeden stok kaydetme. Hayır veya iptal işlemi durdurur. Kamera yalnızca barkod okur.";
            Microsoft.Maui.Storage.Preferences.Default.Set(KeySystemInstruction, config.SystemInstruction);
        }

        // A language rule in storage would be duplicated by ComposeRuntimeSystemInstruction, so it
        // is cut off here and the shortened text is saved. An instruction made only of a rule
        // falls back to the default.
        if (!string.IsNullOrWhiteSpace(config.SystemInstruction) &&
            config.SystemInstruction.IndexOf(SpeechLanguageInstructionPrefix, StringComparison.Ordinal) >= 0)
        {
            config.SystemInstruction = StripSpeechLanguageInstruction(config.SystemInstruction);
            if (string.IsNullOrWhiteSpace(config.SystemInstruction))
                config.SystemInstruction = DefaultSystemInstruction;

            Microsoft.Maui.Storage.Preferences.Default.Set(KeySystemInstruction, config.SystemInstruction);
        }

        // Runs only when the stored key was missing or was the placeholder. Sources are tried in
        // order: the GEMINI_API_KEY environment variable, then gemini_dev.key in the base,
        // app-data and current directories, then the packaged asset, then DefaultApiKey. The first
        // non-blank one wins, trimmed.
        if (string.IsNullOrWhiteSpace(config.ApiKey))
        {
            string? environmentKey = System.Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            if (!string.IsNullOrWhiteSpace(environmentKey))
            {
                config.ApiKey = environmentKey.Trim();
            }
            else
            {
                string[] keyFileCandidates =
                [
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, "gemini_dev.key"),
                    System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "gemini_dev.key"),
                    System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "gemini_dev.key")
                ];

                // The first file that exists and has non-blank content wins; empty files are
                // skipped so a later candidate can still supply the key.
                foreach (string candidate in keyFileCandidates)
                {
                    if (!System.IO.File.Exists(candidate))
                        continue;

                    string fileKey = System.IO.File.ReadAllText(candidate).Trim();
                    if (string.IsNullOrWhiteSpace(fileKey))
                        continue;

                    config.ApiKey = fileKey;
                    break;
                }

                if (string.IsNullOrWhiteSpace(config.ApiKey))
                {
                    try
                    {
                        // Task.Run lets the awaits inside finish without the calling thread, which
                        // this code then blocks for at most 800 ms. Past that, WaitAsync throws a
                        // TimeoutException; the catch treats that, a missing asset or a read error
                        // alike as no key.
                        string? bundled = System.Threading.Tasks.Task.Run(async () =>
                        {
                            using System.IO.Stream stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("gemini_dev.key");
                            using var reader = new System.IO.StreamReader(stream);
                            return await reader.ReadToEndAsync();
                        }).WaitAsync(TimeSpan.FromMilliseconds(800)).GetAwaiter().GetResult()?.Trim();

                        if (!string.IsNullOrWhiteSpace(bundled))
                            config.ApiKey = bundled;
                    }
                    catch
                    {
                        // Paketlenmiş anahtar dosyası yok — devam et
                    }
                }

                // DefaultApiKey is the placeholder, so RealKey returns an empty string here;
                // ApiKey stays empty and the save below is skipped.
                if (string.IsNullOrWhiteSpace(config.ApiKey) && !string.IsNullOrWhiteSpace(DefaultApiKey))
                    config.ApiKey = RealKey(DefaultApiKey);
            }

            // Persisting the found key means the next Load reads it from Preferences and skips the
            // file and package lookups.
            if (!string.IsNullOrWhiteSpace(config.ApiKey))
                Microsoft.Maui.Storage.Preferences.Default.Set(KeyApiKey, config.ApiKey);
        }

        return config;
    }

    /// <summary>
    /// Writes each setting under its key. Model, voice and instruction fall back to their defaults
    /// when blank, and the speech language is normalized. ApiKey is only trimmed, so a saved
    /// placeholder reads back as empty in Load. An instruction saved with a language rule has that
    /// rule stripped on the next Load. Endpoint is not among the values written, so Load returns
    /// whatever is stored under KeyEndpoint, or DefaultEndpoint.
    /// </summary>
    public void Save()
    {
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyApiKey, ApiKey?.Trim() ?? string.Empty);
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyModel, string.IsNullOrWhiteSpace(Model) ? DefaultModel : Model.Trim());
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyVoice, string.IsNullOrWhiteSpace(Voice) ? DefaultVoice : Voice.Trim());
        Microsoft.Maui.Storage.Preferences.Default.Set(KeySystemInstruction, string.IsNullOrWhiteSpace(SystemInstruction) ? DefaultSystemInstruction : SystemInstruction.Trim());
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyAutoStart, AutoStart);
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyVoiceGreeting, VoiceGreeting);
        Microsoft.Maui.Storage.Preferences.Default.Set(KeyUserName, UserName?.Trim() ?? string.Empty);
        Microsoft.Maui.Storage.Preferences.Default.Set(KeySpeechLanguage, NormalizeSpeechLanguage(SpeechLanguage));
    }

    /// <summary>
    /// Code is the canonical tag that every helper matches against; Label is the text shown for it.
    /// </summary>
    public readonly record struct SpeechLanguageOption(string Code, string Label);
}
