using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveRo.Models;

/// <summary>
/// Desktop yerel POS operatörü / çalışanı.
/// CloudKullaniciId: Güncel yazılımda benzersiz Personel Id,
/// PersonelKart icindeki Kullanicilar listesinde de ayni deger vardir;
/// bu alan eski satirlarda gercek UyeId/UserId saklayabilir (geriye donuk).
/// </summary>
public class PosOperator
{
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string Login { get; set; }

    /// <summary>10 haneli sifresiz erisim kodu (Personel barkodu).</summary>
    [System.ComponentModel.DataAnnotations.StringLength(50)]
    public string? UserCode { get; set; }

    /// <summary>PIN hash'i saklanır.</summary>
    [System.ComponentModel.DataAnnotations.StringLength(128)]
    public string PinHash { get; set; }

    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Cloud'da POS/PosController/Login POST'unda kullanılan düz Pin.
    /// Sync ile indirilir, sadece bu alana yazılır; PinHash'e dokunulmaz.
    /// </summary>
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string? Pin { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(80)]
    public string? CloudPersonelId { get; set; }

    /// <summary>'Tanim' prefixli benzersiz Id (PersonelKart.Kullanicilar[].Id). Servis auth'unda PersonelKartId claim'i olarak geliyor.</summary>
    [System.ComponentModel.DataAnnotations.StringLength(80)]
    public string? CloudKullaniciId { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string? YetkiGrubuAdi { get; set; }

    /// <summary>XPosUser.Role alanı (eski/legacy): Admin / User / Operator. Yetki kontrolü için YetkiGrubu/Permissions kullanılır.</summary>
    [System.ComponentModel.DataAnnotations.StringLength(50)]
    public string Rol { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(50)]
    public string? TenantId { get; set; }

    [System.ComponentModel.DataAnnotations.StringLength(50)]
    public string? FirmaId { get; set; }

    /// <summary>
    /// Defaults to true, so a new operator can sign in on the desktop unless this is turned off.
    /// </summary>
    public bool AllowDesktopLogin { get; set; } = true;

    public bool IsActive { get; set; } = true;

    public bool IsDeleted { get; set; } = false;

    /// <summary>
    /// Cloud'dan wksync ile gelen gerçek kullanıcı (personel.Kullanicilar[*].KullaniciAdi).
    /// false ise manuel oluşturulmuş operatör; sync ezmez/silmez.
    /// </summary>
    public bool IsCloudUser { get; set; } = false;

    /// <summary>
    /// Bu operatöre atanmış YETKİ ANAHTARLARI (JSON dizi). Cloud'da POSYetki grid'inde
    /// checkbox'lar işaretli olan Anahtar değerleri (örn. InvPowerDelete, SellBlock...).
    /// XPosOperator PinHash ile giriş yaparken kontrol edilir; PinHash ile yetki KARIŞTIRILMAZ.
    /// </summary>
    public string? PermissionsJson { get; set; }

    /// <summary>Ağ sync: o anki POS dalı (şube) Id'si.</summary>
    [System.ComponentModel.DataAnnotations.StringLength(80)]
    public string? BranchId { get; set; }
    /// <summary>Operatörün AYNI sync'te gördüğü dal (şube) adı (tanı/rapor amaçlı).</summary>
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string? BranchName { get; set; }

    /// <summary>Son personel senkronizması zamanı.</summary>
    public DateTime? LastSyncAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    private HashSet<string>? _permissionsCache;

    /// <summary>Yetki anahtarlarını döndürür (cache'li). Boşsa boş set.</summary>
    public HashSet<string> GetPermissions()
    {
        // The cache is filled on first call and only replaced by SetPermissions; assigning
        // PermissionsJson directly leaves the old set in place until a new instance is loaded.
        if (_permissionsCache != null) return _permissionsCache;
        // Null, empty or whitespace JSON yields an empty case-insensitive set, so every permission
        // check returns false.
        if (string.IsNullOrWhiteSpace(PermissionsJson))
            return _permissionsCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any JSON that is not a string array, such as an object or malformed text, throws and
            // lands in the catch below.
            var list = JsonSerializer.Deserialize<List<string>>(PermissionsJson);
            _permissionsCache = list != null
                ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Unreadable JSON is treated as no permissions rather than failing the login or the
            // permission check.
            _permissionsCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return _permissionsCache;
    }

    /// <summary>Yetki anahtarlarını JSON'a yazar.</summary>
    public void SetPermissions(IEnumerable<string> permissions)
    {
        // Blank keys are dropped and the rest trimmed; Distinct is case-sensitive, so "SellBlock"
        // and "sellblock" both stay in the JSON while the set below holds one.
        var list = permissions?.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct().ToList()
                   ?? new List<string>();
        PermissionsJson = JsonSerializer.Serialize(list);
        // The cache is rebuilt from the same list so checks match the new JSON without parsing it
        // again.
        _permissionsCache = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Belirli bir yetki anahtarına sahip mi? Yetki yoksa false.</summary>
    public bool HasPermission(string key)
    {
        // A blank key returns false even for an AuthSuperAdmin holder, because this check runs
        // before the super-admin one.
        if (string.IsNullOrWhiteSpace(key)) return false;
        var perms = GetPermissions();
        // AuthSuperAdmin grants every non-blank key, and the lookup ignores case.
        if (perms.Contains("AuthSuperAdmin")) return true;
        return perms.Contains(key.Trim());
    }

    /// <summary>Verilen kümeden en az biri var mı? Hiç yoksa false.</summary>
    public bool HasAnyPermission(params string[] keys)
    {
        // An empty or null key list returns false even when the operator holds AuthSuperAdmin.
        if (keys == null || keys.Length == 0) return false;
        var perms = GetPermissions();
        if (perms.Contains("AuthSuperAdmin")) return true;
        foreach (var k in keys)
        {
            // Blank entries are skipped, so a list holding only blanks returns false unless the
            // operator is AuthSuperAdmin.
            if (!string.IsNullOrWhiteSpace(k) && perms.Contains(k.Trim())) return true;
        }
        return false;
    }

    // Eski IsAdmin: Rol="Admin" tanımına ek olarak yetki tabanlı admin de sayılsın
    public bool IsAdmin => string.Equals(Rol, "Admin", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Rol, "Yönetici", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(YetkiGrubuAdi, "Admin", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(YetkiGrubuAdi, "Yönetici", StringComparison.OrdinalIgnoreCase)
                         || HasPermission("AuthSuperAdmin");
}
