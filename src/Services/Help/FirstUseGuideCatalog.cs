/*
 * Holds a fixed catalog of Turkish help content for the app and turns part of it into prompt text
 * for a voice assistant. Topics carry sectioned, screen-by-screen written guidance, while
 * Procedures carry short numbered step lists with trigger phrases. BuildVoiceCoachRules writes the
 * coaching rules, BuildVoiceKnowledgeBlock flattens a hand-written menu outline and every
 * procedure into one line of text, and BuildRuntimeGuideAppendix joins the two, rules first.
 * SelfTest builds that joined text and checks the catalog and the expected markers. Both arrays
 * are built once at type initialization, and the text builders read only Procedures, never Topics.
 */
using System.Text;

namespace IxveRo.Services.Help;

/// <summary>
/// Uygulama içi İlk Kullanım Kılavuzu + Melvotro AI sesli eğitim prosedürleri.
/// </summary>
public static class FirstUseGuideCatalog
{
    /// <summary>
    /// Opens the rules text through string interpolation and is one of the strings SelfTest looks
    /// for in the joined output. Because SelfTest searches with the constant itself, changing its
    /// value keeps the test passing. As a const, its value is copied into any other assembly that
    /// reads it at compile time, so those assemblies see a new value only after they are rebuilt;
    /// the same holds for the two constants below.
    /// </summary>
    public const string GuideMarker = "MELVOTRO_GUIDE_V1";
    /// <summary>
    /// Written as the very first token of the knowledge block and searched for by SelfTest. The
    /// block therefore starts as "&lt;GuideDataMarker&gt; sürüm=&lt;Version&gt; MENÜ: ...", which
    /// lets the rules text refer to the data by this name.
    /// </summary>
    public const string GuideDataMarker = "MELVOTRO_GUIDE_DATA_V1";
    /// <summary>
    /// Used only in the knowledge block header after " sürüm="; no code here parses or compares it.
    /// Changing it alters the prompt text and nothing else.
    /// </summary>
    public const string Version = "2026-03-22";

    /// <summary>Melvotro sesli eğitim kuralları.</summary>
    public static string BuildVoiceCoachRules()
    {
        // The rules refer to the data block by the literal text MELVOTRO_GUIDE_DATA_V1 rather than by
        // GuideDataMarker. If that constant changes, this sentence must change with it, or the
        // coach will point to a block name that is not in the prompt. The tool names
        // navigate_app_page and launch_device_app are also plain text here, so renaming those
        // tools does not update them.
        return string.Join(
            ' ',
            $"{GuideMarker} SESLİ KULLANIM EĞİTMENİ:",
            "İlk Kullanım Kılavuzu (MELVOTRO_GUIDE_DATA_V1) senin tek menü/işlem bilgi kaynağındır.",
            "Kılavuzda olmayan menü, buton, ekran veya özelliği UYDURMA; yoksa 'Bunu kılavuzda bulamadım' de.",
            "Kullanıcı 'nasıl yapılır / nasıl eklerim / nasıl açarım' diye sorduğunda ilgili prosedürü seç.",
            "HER YANITTA YALNIZCA TEK BİR ADIM söyle; uzun liste okuma, birkaç adımı birleştirme.",
            "Adım cümlesi kısa, doğal Türkçe ve eyleme dönük olsun (örnek: 'Sol menüden Ürün ve Stok bölümünü açın.').",
            "Kullanıcı 'Yaptım', 'Devam', 'Devam et', 'Açtım', 'Tamam', 'Oldu', 'Sonraki' derse bir sonraki adıma geç.",
            "Aktif prosedür adını ve kaçıncı adımda olduğunu konuşma boyunca hatırla.",
            "Ara soru gelirse kısa cevap ver; bitince 'Kaldığımız adıma dönelim mi?' diye sor; evet derse o adımdan devam et.",
            "İşlem bitince tek cümleyle tamamlandığını söyle.",
            "Kılavuz yönlendirmesinde ekranı kendin açma ve navigate_app_page / launch_device_app çağırma; kullanıcıya neyi tıklayacağını söyle.",
            "Kullanıcı açıkça 'şu ekranı aç' / 'satışa git' derse veya sayım/stok barkod işlemi isterse mevcut araç kuralların geçerli kalır.",
            "Diğer Melvotro AI yeteneklerini (sayım, stok, arama) koru; bu blok yalnızca kullanım eğitimi içindir.");
    }

    /// <summary>
    /// Builds the data half of the prompt: a header, a fixed menu outline, and then every procedure
    /// with its trigger phrases and numbered steps, all on one line separated by spaces. It reads
    /// Procedures in array order, so reordering that array reorders the output. The format has no
    /// escaping, so a title containing '|' or a trigger containing ',' would blur field boundaries
    /// for whoever reads the text.
    /// </summary>
    public static string BuildVoiceKnowledgeBlock()
    {
        // 4096 is only the starting capacity. The twenty procedures produce more text than that,
        // and the builder grows as it needs to.
        var sb = new StringBuilder(4096);
        // Every Append below ends its piece with a space, so pieces never run together. The single
        // trailing space left at the end is removed by Trim at the end of the method.
        sb.Append(GuideDataMarker).Append(" sürüm=").Append(Version).Append(' ');
        // The MENÜ outline is literal text and is not built from Topics. If a menu or topic is
        // renamed, this text and the Topics data must both be edited by hand. Group names come
        // first, with their sub-items in parentheses, and groups are separated by "; ".
        sb.Append("MENÜ: Yönetim Paneli; Satış; Ürün ve Stok(Ürünler, Ürün Grupları, Stok Hareketi, Sayım); ");
        // The parenthesised names here and in the next two lines are the sub-pages the procedure
        // steps tell the user to click. They should stay in step with the wording of those steps.
        sb.Append("Müşteri ve Finans(Müşteriler, Bankalar POS, Satış Geçmişi); ");
        sb.Append("Raporlar(Raporlar ve Etiket, Günlük Etiket Yazdır, Tasarım Stüdyosu); ");
        // The outline ends with "Yardım. ", which closes the menu list with a period before the
        // first PROSEDÜR record.
        sb.Append("Yönetim(Tanımlamalar, Yazarkasa POS, Bulut Bağlantısı, Terazi Ayarları, Ayarlar, Melvotro AI Canlı Ses); Yardım. ");

        // One record is written per procedure, and the records sit side by side with no line
        // breaks. The "PROSEDÜR:" prefix is the only thing that marks where each record begins.
        foreach (var proc in Procedures)
        {
            // Field order is id, title, then triggers, separated by '|'. For the first entry this
            // produces "PROSEDÜR:urun_ekle|Yeni ürün ekleme|tetik:". SelfTest relies on the id
            // "urun_ekle" appearing here.
            sb.Append("PROSEDÜR:").Append(proc.Id).Append('|').Append(proc.Title).Append("|tetik:");
            // Trigger phrases are joined with ',' and no spaces. For urun_ekle this gives "yeni
            // ürün,ürün ekle,ürün nasıl eklenir,ürün tanıt", followed by one space. An empty
            // Triggers array leaves "tetik:" directly followed by the space.
            sb.Append(string.Join(',', proc.Triggers)).Append(' ');
            // Steps are numbered from 1 by writing i + 1, matching the one-step-at-a-time counting
            // the rules ask the assistant to track. The first urun_ekle step comes out as "1)Sol
            // menüden Ürün ve Stok bölümünü açın. ".
            for (var i = 0; i < proc.Steps.Length; i++)
            {
                // There is no space between ')' and the step text. Each step is followed by a
                // single space, the same separator used between records.
                sb.Append(i + 1).Append(')').Append(proc.Steps[i]).Append(' ');
            }
        }

        // Trim removes the trailing space left by the last step. The leading marker means no space
        // sits at the start.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Produces the full prompt addition by placing the rules before the data, so the rules'
    /// mention of the data block name comes before the block itself. SelfTest validates exactly
    /// this combined string.
    /// </summary>
    public static string BuildRuntimeGuideAppendix()
    {
        // The single space here is the only separator between the two parts. The rules end with a
        // period and the data starts with GuideDataMarker.
        return BuildVoiceCoachRules() + " " + BuildVoiceKnowledgeBlock();
    }

    /// <summary>
    /// Runs a fixed sequence of checks and stops at the first one that fails. It returns false with
    /// a Turkish reason in message, or true with a summary of counts. Every return path assigns
    /// message, as an out parameter requires. It builds the whole appendix each time it is called,
    /// so its cost grows with the catalog.
    /// </summary>
    public static bool SelfTest(out string message)
    {
        // This check applies only to the arrays themselves. A topic's sections and steps, and a
        // procedure's triggers, are never inspected here.
        if (Topics.Length == 0 || Procedures.Length == 0)
        {
            // Reached when either array is empty; the message does not say which one.
            message = "Konu veya prosedür boş.";
            return false;
        }

        // Procedures are checked in array order, so a run reports only the first invalid entry.
        // Duplicate ids are not detected by this loop.
        foreach (var proc in Procedures)
        {
            // A procedure fails when it has no steps or when its Id is null, empty or whitespace
            // only. A procedure with steps but no triggers still passes.
            if (proc.Steps.Length == 0 || string.IsNullOrWhiteSpace(proc.Id))
            {
                // The Id is appended as it is. For a blank or whitespace Id the message ends with
                // nothing useful to identify the entry, and for a null Id the concatenation adds
                // nothing.
                message = "Prosedür geçersiz: " + proc.Id;
                return false;
            }
        }

        // Builds the same string the runtime uses, so the checks below test real output rather
        // than the raw data.
        var block = BuildRuntimeGuideAppendix();
        // All four substrings must be present, matched with ordinal comparison. GuideDataMarker
        // appears both in the rules sentence and at the head of the data block, so that check is
        // met by either one. "urun_ekle" and "Yeni Ürün" both come from the first procedure's id
        // and its third step. Renaming that id or rewording that step makes the test fail, even
        // when the rest of the catalog is intact.
        if (!block.Contains(GuideMarker, StringComparison.Ordinal)
            || !block.Contains(GuideDataMarker, StringComparison.Ordinal)
            || !block.Contains("urun_ekle", StringComparison.Ordinal)
            || !block.Contains("Yeni Ürün", StringComparison.Ordinal))
        {
            // One message covers all four substring checks, so it does not say which marker or
            // text was missing.
            message = "Sesli kılavuz bloğu eksik.";
            return false;
        }

        // The success message reports the sizes of both arrays and the length in chars of the
        // built text. With twenty procedures it reads "OK topics=7 procedures=20 chars=<length>".
        message = $"OK topics={Topics.Length} procedures={Procedures.Length} chars={block.Length}";
        return true;
    }

    /// <summary>
    /// Static property initializers run once, in the order they are written, when the type is first
    /// used. Each read of the property returns the same array instance. No element is copied, so
    /// any change a caller makes to an element is seen by later readers, SelfTest included.
    /// </summary>
    public static GuideTopic[] Topics { get; } = BuildTopics();

    /// <summary>
    /// Initialized right after Topics and independent of it. BuildVoiceKnowledgeBlock and SelfTest
    /// both read this same instance.
    /// </summary>
    public static GuideProcedure[] Procedures { get; } = BuildProcedures();

    /// <summary>
    /// Builds seven topics, each with positional text fields (the fifth is a "#RRGGBB" value), a
    /// summary paragraph and one or more sections. Sections are built either positionally, with six
    /// arguments in which null fills the unused slots, or with named arguments that leave the
    /// remaining parameters at their defaults. That mix compiles only because the parameters after
    /// Steps, and Intro as well, have default values. None of this text reaches the voice prompt.
    /// </summary>
    private static GuideTopic[] BuildTopics() =>
    [
        new GuideTopic(
            "start",
            "Başlangıç",
            "İlk kurulum sırası",
            "Flag",
            "#2563EB",
            "PelvaZa Smart POS ile satış, stok, müşteri ve rapor işlemlerini tek uygulamadan yönetirsiniz. Sol menüden ilgili bölüme geçin; bu kılavuzda yalnızca uygulamada bulunan işlevler anlatılır.",
            [
                new GuideSection(
                    null,
                    "Ekran görüntüsü alanı — Sol menü (PelvaZa)",
                    "Üst çubuktaki menü ikonuna dokunarak sol çekmeceyi açın.",
                    [
                        "Giriş yapın. Açılış ekranında kullanıcı adı ve şifrenizle oturum açın. Hesaplar Yönetim → Tanımlamalar bölümünden oluşturulur.",
                        "Sol menüyü açın. Satış ve diğer sayfalarda üst çubuktaki menü ile PelvaZa çekmecesini açın.",
                        "Önerilen ilk kurulum: Yönetim → Tanımlamalar (kasiyerler); Ürün ve Stok → Ürün Grupları ve Ürünler; gerekirse Yazarkasa POS, Terazi Ayarları, Bankalar (POS).",
                        "Satışa geçin. Menüden Satış veya Yönetim Paneli’ndeki Satışa Git ile POS ekranını açın."
                    ],
                    null,
                    "Yönetim Paneli kendi yan menüsüne sahiptir. Diğer sayfalarda üst çubuk ve sol çekmece kullanılır.")
            ]),

        new GuideTopic(
            "dashboard",
            "Yönetim Paneli",
            "Özet ve kısayollar",
            "SpaceDashboard",
            "#0EA5E9",
            "Günlük satış özeti, trend ve hızlı kısayolları tek bakışta gösterir. Menü: Yönetim Paneli.",
            [
                new GuideSection(
                    Title: null,
                    Media: "Ekran görüntüsü alanı — Yönetim Paneli KPI ve grafik",
                    Intro: null,
                    Steps:
                    [
                        "Sol menüden Yönetim Paneli sayfasına gidin.",
                        "Bugünkü Satış, İşlem Sayısı, Toplam Ürün ve Cari Alacaklar kartlarını kontrol edin.",
                        "Son 7 Günlük Satış Performansı grafiğinde Satış Tutarı veya İşlem Sayısı seçin.",
                        "En Çok Satan Ürünler ve Son Satış İşlemleri listelerini inceleyin.",
                        "Hızlı İşlemler ile Satışa Git, Ürün Ekle, Sayım Başlat veya Raporlara Git kısayollarını kullanın.",
                        "Üstteki bulut durumu, saat ve kullanıcı bilgisini kontrol edin; çıkış için sol alttaki Çıkış düğmesini kullanın."
                    ])
            ]),

        new GuideTopic(
            "sales",
            "Satış",
            "Sepet, barkod, ödeme",
            "PointOfSale",
            "#DC2626",
            "Ürün seçimi, çoklu sepet, barkod / terazi okuma ve ödeme ile günlük POS satışını yaparsınız. Menü: Satış.",
            [
                new GuideSection(
                    Title: "Sepete ürün ekleme",
                    Media: "Ekran görüntüsü alanı — Satış ekranı (ürün grid + sepet)",
                    Steps:
                    [
                        "Sol üründe ürüne dokunarak sepete ekleyin. Sol kenardan Favoriler veya ürün grubu seçin.",
                        "Sepet sekmelerinden Sepet 1 / 2 / … arasında geçiş yapın.",
                        "Satırda − / + ile miktar değiştirin; miktar veya birim fiyata dokunup KAYDET deyin. Satırı Sil ile kaldırın.",
                        "Temizle ile aktif sepeti boşaltın.",
                        "Ödeme Al (mobilde Ödeme sekmesi) ile ödeme panelini açın."
                    ]),
                new GuideSection(
                    Title: "Barkod",
                    Steps:
                    [
                        "Sepetteki barkod alanına okutun veya yazıp Enter’a basın.",
                        "Pinpad üzerinden Manuel Barkod Girişi kullanabilirsiniz.",
                        "Bilinmeyen barkotta EVET, TANIT ile Ürünler ekranına yönlendirilirsiniz."
                    ]),
                new GuideSection(
                    Title: "Terazi etiketi",
                    Steps:
                    [
                        "Önce Yönetim → Terazi Ayarları’nda aktif EAN-13 formatı tanımlayın.",
                        "Tartım etiketini okutun; sistem ağırlık/tutarı çözüp sepete ekler.",
                        "Ürün kartında Terazili Ürün / otomatik tartım seçenekleri kullanılabilir."
                    ]),
                new GuideSection(
                    "Müşteri ve ödeme",
                    null,
                    null,
                    [
                        "Not veya Diğer → Müşteri ile müşteri seçin; gerekirse YENİ EKLE.",
                        "Diğer → Tahsilat ile cari tahsilat; İade Satış Geçmişi’ne yönlendirir.",
                        "Ödeme panelinde NAKİT, KREDİ KARTI, VERESİYE, PARÇALI ÖDEME seçin. PAVO yemek kartı açıksa YEMEK KARTI görünür.",
                        "Kredi kartında POS / Banka Hesabı seçin (Bankalar’da aktif POS gerekir).",
                        "Yazarkasa etkinse fiş cihazda kesilir; PAVO’da Diğer → Fiş İptal / Satış Sorgula kullanılabilir."
                    ],
                    "Mali fiş için Yazarkasa POS eşleştirmesi; veresiye için müşteri; kart için aktif POS hesabı gerekir.",
                    null),
                new GuideSection(
                    Title: "Melvotro AI (üst çubuk)",
                    Steps:
                    [
                        "Üst çubuktaki Melvotro AI düğmesiyle canlı sesi açıp kapatabilirsiniz.",
                        "Eklenti kapalıysa cihaz için Melvotro AI’nin kapalı olduğu uyarısı gösterilir."
                    ])
            ]),

        new GuideTopic(
            "products",
            "Ürün ve Stok",
            "Ürün, grup, sayım",
            "Inventory2",
            "#2563EB",
            "Ürün kartları, gruplar, stok giriş/çıkış ve sayım işlemleri. Menü grubu: Ürün ve Stok.",
            [
                new GuideSection(
                    Title: "Ürünler",
                    Media: "Ekran görüntüsü alanı — Ürünler listesi",
                    Steps:
                    [
                        "Yeni Ürün ile barkod, ad, grup, birim, fiyatlar, KDV, stok, Aktif, Hızlı Menüde Göster ve Terazili Ürün alanlarını doldurun.",
                        "Arama ve Grup filtresiyle listeyi daraltın.",
                        "Satıra tıklayıp düzenleyin veya silin.",
                        "İsterseniz Demo Ürünleri Yükle ile örnek katalog ekleyin."
                    ]),
                new GuideSection(
                    Title: "Ürün Grupları",
                    Steps:
                    [
                        "Yeni Grup → Grup Adı, Sıralama No, Satış Ekranında Göster, Ürün Görsellerini Göster, Aktif Grup.",
                        "Kart üzerinden düzenleyin veya silin. Bu gruplar Satış sol menüsündeki kategorileri oluşturur."
                    ]),
                new GuideSection(
                    Title: "Stok Hareketi",
                    Steps:
                    [
                        "+ Stok Girişi veya − Stok Çıkışı seçin.",
                        "Barkod ile Bul / kamera veya ürün araması yapın.",
                        "Miktarı (−1 / +1 / +5 / +10) ayarlayın; isteğe bağlı açıklama girin.",
                        "Kaydet deyin; alttaki Son Stok Hareketleri listesini kontrol edin."
                    ]),
                new GuideSection(
                    Title: "Sayım",
                    Steps:
                    [
                        "Barkod Bul, Ürün Ekle veya kamerayı kullanın.",
                        "Sayılan Miktar girin; sistem farkı gösterir.",
                        "Sayımı Kaydet → onaylayın. Stok yalnızca onaydan sonra güncellenir.",
                        "Sayımı İptal Et stoku değiştirmez."
                    ])
            ]),

        new GuideTopic(
            "finance",
            "Müşteri ve Finans",
            "Cari, POS, geçmiş",
            "AccountBalanceWallet",
            "#DC2626",
            "Cari müşteriler, kredi kartı POS hesapları ve satış geçmişi. Menü grubu: Müşteri ve Finans.",
            [
                new GuideSection(
                    Title: "Müşteriler",
                    Media: "Ekran görüntüsü alanı — Müşteriler",
                    Steps:
                    [
                        "Yeni Müşteri → Ad, Telefon, E-Posta, Adres, vergi bilgileri, limit, bakiye, Aktif Müşteri.",
                        "Ad / telefon / e-posta ile arayın; satırdan düzenleyin.",
                        "Düzenlemede Cari Hareketler ile veresiye satış ve tahsilatları görün."
                    ]),
                new GuideSection(
                    Title: "Bankalar (POS)",
                    Steps:
                    [
                        "Yeni POS → POS / Banka Adı, Aktif Hesap → Kaydet.",
                        "Satışta kredi kartı seçildiğinde bu hesaplar listelenir.",
                        "Satışta kullanılmış hesabı silmek yerine pasife alın."
                    ]),
                new GuideSection(
                    Title: "Satış Geçmişi",
                    Steps:
                    [
                        "Tarih: Bugün / Dün / Son 7 Gün / Bu Ay / Özel + Ara.",
                        "Satış numarası veya müşteri ile filtreleyin.",
                        "Fiş Kopyası alın; uygunsa İptal veya İade yapın."
                    ])
            ]),

        new GuideTopic(
            "reports",
            "Raporlar",
            "Rapor, etiket, stüdyo",
            "BarChart",
            "#2563EB",
            "Günlük özet, mali/yönetim raporları, vardiya ve etiket yazdırma. Menü grubu: Raporlar.",
            [
                new GuideSection(
                    Title: "Raporlar & Etiket",
                    Media: "Ekran görüntüsü alanı — Raporlar & Etiket",
                    Steps:
                    [
                        "Özette Toplam Satış, Nakit, Kredi Kartı, Veresiye ve işlem adedini görün.",
                        "Gün Sonu, Ürün Satış, Departman, Kasa Raporu, İptal Satışlar, X Raporu, Z Raporu seçeneklerini kullanın.",
                        "Vardiya Aç / Vardiya Kapat / Vardiyalar ile vardiya yönetin."
                    ]),
                new GuideSection(
                    Title: "Günlük Etiket Yazdır",
                    Steps:
                    [
                        "Ürün Seç; adet ayarlayın veya Temizle.",
                        "Şablon & Kağıt seçin (barkod tipi uyarısına dikkat edin).",
                        "Önizleme sonrası YAZDIR, PDF Aktar, Excel İndir veya büyük önizleme kullanın."
                    ]),
                new GuideSection(
                    Title: "Tasarım Stüdyosu",
                    Steps:
                    [
                        "Yeni Tasarım: şablon yükleyip otomatik veya manuel tasarlayın.",
                        "Tasarımlarım’dan yükleyin, çoğaltın veya silin.",
                        "Boyut seçin; ürün adı, fiyat, barkod, tarih, metin, şekil, resim ekleyin.",
                        "Üstüne Kaydet / Farklı Kaydet / A4 Ön İzleme."
                    ])
            ]),

        new GuideTopic(
            "management",
            "Yönetim",
            "POS, bulut, Melvotro AI",
            "AdminPanelSettings",
            "#DC2626",
            "Kullanıcılar, yazarkasa, bulut, terazi, genel ayarlar ve Melvotro AI. Menü grubu: Yönetim.",
            [
                new GuideSection(
                    Title: "Tanımlamalar",
                    Media: "Ekran görüntüsü alanı — Yönetim alt menüsü",
                    Steps:
                    [
                        "Kullanıcılar sekmesinde Yeni Kullanıcı deyin.",
                        "Ad Soyad, Kullanıcı Adı, Şifre, Rol (Admin / Kasiyer), Aktif → Kaydet.",
                        "Son aktif kullanıcıyı pasif yapamazsınız."
                    ]),
                new GuideSection(
                    Title: "Yazarkasa POS",
                    Steps:
                    [
                        "Yazarkasa Kullanımı Etkin anahtarını açın.",
                        "Marka sekmesini seçin (Hugin / PAVO / ProPay / Ödeal).",
                        "IP, port veya markaya özel alanları doldurun; Bağlantı Testi / Eşleştir → Ayarları Kaydet.",
                        "Aynı anda yalnızca bir aktif marka kullanılır; cihaz aynı ağda olmalıdır."
                    ]),
                new GuideSection(
                    Title: "Bulut Bağlantısı",
                    Steps:
                    [
                        "Senkronizasyonu Açık/Kapalı yapın.",
                        "QR Kod ile Bağlan veya API Adresi, Tenant ID, Firma ID, X-Api-Key ile Kaydet ve Bağlan.",
                        "Yerel SQLite ana veridir; bulut OmniMarket / SignalR senkronu sağlar."
                    ]),
                new GuideSection(
                    Title: "Terazi Ayarları",
                    Steps:
                    [
                        "Yeni Marka veya kayıtlı markayı seçin.",
                        "Prefix, değer türü (Ağırlık/Tutar), hane ve bölen ayarlarını girin.",
                        "Örnek Barkod ile ayrıştırın; Aktif Terazi → Kaydet."
                    ]),
                new GuideSection(
                    Title: "Ayarlar",
                    Steps:
                    [
                        "Genel: tema (Açık / Koyu / Otomatik), kasiyer hitap adı, Android başlangıç / HOME / pil seçenekleri.",
                        "Melvotro AI: otomatik başlat, sesli karşılama, ses, dil, API anahtarı, model.",
                        "Yazarkasa / Terazi / Bulut kısayolları ilgili sayfalara yönlendirir; Paketler ve Lisans ile token durumunu görün."
                    ]),
                new GuideSection(
                    "Melvotro AI (Canlı Ses)",
                    null,
                    null,
                    [
                        "Yönetim → Melvotro AI (Canlı Ses) ekranını açın.",
                        "Mikrofona dokunarak oturumu başlatın / durdurun; transkripti izleyin.",
                        "Bağlıyken metin yazıp gönderebilirsiniz.",
                        "Ayarlar ikonundan API anahtarı, model, ses, dil ve karşılama seçeneklerini kaydedin."
                    ],
                    null,
                    "Melvotro AI için cihaz eklentisinin açık olması ve Gemini API anahtarı gerekir. Kilitli görünüyorsa MelvotroKurumsal’dan eklenti kontrol edin.")
            ])
    ];

    /// <summary>
    /// Builds the twenty procedures in the order the knowledge block lists them. Each entry uses
    /// target-typed new with an id, a title, trigger phrases and ordered steps. Step wording names
    /// menu items and buttons that should match the MENÜ outline and the topic text, since the
    /// rules tell the assistant to use only what the guide contains. Most procedures begin with
    /// opening a section from the left menu, and the rules have the assistant say one step per
    /// reply.
    /// </summary>
    private static GuideProcedure[] BuildProcedures() =>
    [
        new(
            "urun_ekle",
            "Yeni ürün ekleme",
            ["yeni ürün", "ürün ekle", "ürün nasıl eklenir", "ürün tanıt"],
            [
                "Sol menüden Ürün ve Stok bölümünü açın.",
                "Ürünler bölümüne tıklayın.",
                "Yeni Ürün butonuna basın.",
                "Barkod, ad, grup, birim, fiyat ve KDV alanlarını doldurun.",
                "Gerekirse Aktif, Hızlı Menüde Göster veya Terazili Ürün seçeneklerini ayarlayın.",
                "Kaydet ile ürünü kaydedin."
            ]),
        new(
            "urun_grubu",
            "Ürün grubu ekleme",
            ["ürün grubu", "yeni grup", "kategori ekle"],
            [
                "Sol menüden Ürün ve Stok bölümünü açın.",
                "Ürün Grupları’na tıklayın.",
                "Yeni Grup butonuna basın.",
                "Grup adı ve sıralama numarasını girin.",
                "Satış Ekranında Göster ve Aktif Grup seçeneklerini ayarlayın.",
                "Kaydedin."
            ]),
        new(
            "stok_giris",
            "Stok girişi",
            ["stok girişi", "stok ekle", "stok giriş"],
            [
                "Sol menüden Ürün ve Stok bölümünü açın.",
                "Stok Hareketi’ne tıklayın.",
                "Artı Stok Girişi’ni seçin.",
                "Barkod veya ürün aramasıyla ürünü bulun.",
                "Miktarı ayarlayın.",
                "Stok Girişini Kaydet’e basın."
            ]),
        new(
            "stok_cikis",
            "Stok çıkışı",
            ["stok çıkışı", "stok düş", "stok çıkış"],
            [
                "Sol menüden Ürün ve Stok bölümünü açın.",
                "Stok Hareketi’ne tıklayın.",
                "Eksi Stok Çıkışı’nı seçin.",
                "Ürünü bulun ve miktarı girin.",
                "Stok Çıkışını Kaydet’e basın."
            ]),
        new(
            "sayim",
            "Sayım yapma",
            ["sayım", "sayım başlat", "envanter sayım"],
            [
                "Sol menüden Ürün ve Stok bölümünü açın.",
                "Sayım’a tıklayın.",
                "Barkod Bul, Ürün Ekle veya kamera ile ürün ekleyin.",
                "Sayılan Miktar alanını girin.",
                "Sayımı Kaydet’e basın ve onaylayın."
            ]),
        new(
            "satis_nakit",
            "Nakit satış",
            ["satış nasıl", "nakit satış", "ödeme al", "satış yap"],
            [
                "Sol menüden Satış’ı açın.",
                "Ürüne dokunun veya barkod okutarak sepete ekleyin.",
                "Ödeme Al’a basın.",
                "NAKİT’i seçin ve işlemi tamamlayın."
            ]),
        new(
            "satis_kart",
            "Kredi kartı satış",
            ["kredi kartı", "kartla satış", "pos ile sat"],
            [
                "Sol menüden Satış’ı açın.",
                "Ürünleri sepete ekleyin.",
                "Ödeme Al’a basın.",
                "KREDİ KARTI’nı seçin.",
                "POS / Banka Hesabı seçin.",
                "İşlemi tamamlayın."
            ]),
        new(
            "veresiye",
            "Veresiye satış",
            ["veresiye", "cari satış"],
            [
                "Sol menüden Satış’ı açın.",
                "Ürünleri sepete ekleyin.",
                "Diğer menüsünden Müşteri seçin veya oluşturun.",
                "Ödeme Al’a basın.",
                "VERESİYE’yi seçip işlemi tamamlayın."
            ]),
        new(
            "musteri_ekle",
            "Müşteri ekleme",
            ["müşteri ekle", "yeni müşteri", "cari ekle"],
            [
                "Sol menüden Müşteri ve Finans bölümünü açın.",
                "Müşteriler’e tıklayın.",
                "Yeni Müşteri butonuna basın.",
                "Ad, telefon ve diğer bilgileri doldurun.",
                "Kaydedin."
            ]),
        new(
            "banka_pos",
            "POS banka hesabı ekleme",
            ["banka ekle", "pos hesabı", "yeni pos"],
            [
                "Sol menüden Müşteri ve Finans bölümünü açın.",
                "Bankalar (POS)’a tıklayın.",
                "Yeni POS butonuna basın.",
                "POS / Banka Adı girin ve Aktif Hesap’ı açın.",
                "Kaydet’e basın."
            ]),
        new(
            "satis_gecmisi",
            "Satış geçmişi / fiş kopyası",
            ["satış geçmişi", "fiş kopyası", "iade nasıl"],
            [
                "Sol menüden Müşteri ve Finans bölümünü açın.",
                "Satış Geçmişi’ne tıklayın.",
                "Tarih filtresi veya arama ile satışı bulun.",
                "Fiş Kopyası alın; uygunsa İptal veya İade yapın."
            ]),
        new(
            "rapor",
            "Rapor alma",
            ["rapor", "gün sonu", "x raporu", "z raporu"],
            [
                "Sol menüden Raporlar bölümünü açın.",
                "Raporlar & Etiket’e tıklayın.",
                "İstediğiniz raporu seçin: Gün Sonu, Ürün Satış, X veya Z Raporu gibi.",
                "Sonucu inceleyin."
            ]),
        new(
            "etiket_yazdir",
            "Günlük etiket yazdırma",
            ["etiket yazdır", "etiket bas", "barkod etiket"],
            [
                "Sol menüden Raporlar bölümünü açın.",
                "Günlük Etiket Yazdır’a tıklayın.",
                "Ürün Seç ile ürünleri ekleyin.",
                "Şablon & Kağıt seçin.",
                "YAZDIR veya PDF Aktar’ı kullanın."
            ]),
        new(
            "kullanici_ekle",
            "Kullanıcı ekleme",
            ["kullanıcı ekle", "kasiyer ekle", "tanımlamalar"],
            [
                "Sol menüden Yönetim bölümünü açın.",
                "Tanımlamalar’a tıklayın.",
                "Yeni Kullanıcı butonuna basın.",
                "Ad, kullanıcı adı, şifre ve rolü girin.",
                "Kaydet’e basın."
            ]),
        new(
            "yazarkasa",
            "Yazarkasa POS kurma",
            ["yazarkasa", "ökc", "hugin", "pavo", "propay"],
            [
                "Sol menüden Yönetim bölümünü açın.",
                "Yazarkasa POS’a tıklayın.",
                "Yazarkasa Kullanımı Etkin anahtarını açın.",
                "Marka sekmesini seçin.",
                "Bağlantı bilgilerini girip Bağlantı Testi veya Eşleştir yapın.",
                "Ayarları Kaydet’e basın."
            ]),
        new(
            "bulut",
            "Bulut bağlantısı",
            ["bulut", "senkron", "gateway", "omnimarket"],
            [
                "Sol menüden Yönetim bölümünü açın.",
                "Bulut Bağlantısı’na tıklayın.",
                "Senkronizasyonu açın.",
                "QR Kod ile Bağlan veya API bilgilerini girip Kaydet ve Bağlan’a basın."
            ]),
        new(
            "terazi",
            "Terazi ayarı",
            ["terazi", "tartım", "ean-13 terazi"],
            [
                "Sol menüden Yönetim bölümünü açın.",
                "Terazi Ayarları’na tıklayın.",
                "Yeni Marka ekleyin veya kayıtlı markayı seçin.",
                "Prefix ve değer türünü ayarlayın.",
                "Örnek Barkod ile ayrıştırıp Aktif Terazi’yi kaydedin."
            ]),
        new(
            "melvotro_ai_ac",
            "Melvotro AI ekranını kullanma",
            ["melvotro ai nasıl", "canlı ses", "asistan ayar"],
            [
                "Sol menüden Yönetim bölümünü açın.",
                "Melvotro AI (Canlı Ses)’e tıklayın.",
                "Mikrofona dokunarak oturumu başlatın.",
                "Gerekirse ayarlar ikonundan API anahtarı ve ses seçeneklerini kaydedin."
            ]),
        new(
            "yardim",
            "Yazılı kılavuzu açma",
            ["yardım", "kılavuz", "ilk kullanım"],
            [
                "Sol menüden Yardım bölümünü açın.",
                "İlk Kullanım Kılavuzu’na tıklayın.",
                "Soldaki konudan ilgili bölümü seçin.",
                "Sağdaki adımları okuyun."
            ]),
        new(
            "destek",
            "Destek talebi açma",
            ["destek", "ticket", "destek talebi", "sohbet başlat"],
            [
                "Sol menüden Yardım bölümünü açın.",
                "Destek Taleplerim’e tıklayın.",
                "Yeni Sohbet Başlat butonuna basın.",
                "Konu ve mesajı yazıp Sohbeti Başlat’a basın."
            ])
    ];
}
