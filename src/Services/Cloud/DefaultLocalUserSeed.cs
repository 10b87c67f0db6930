/*
 * Provides fixed name, username, password, role and user-code constants for the first local login
 * user, the permission codes for the seeded operator, and two predicates that decide when seeding
 * applies.
 */
namespace IxveRo.Services.Cloud;

/// <summary>İlk açılıştaki yerel login kullanıcısı: Kasiyer 1 / 1234.</summary>
public static class DefaultLocalUserSeed
{
    public const string FullName = "Kasiyer 1";
    public const string Username = "Kasiyer 1";
    public const string Password = "1234";
    public const string AppUserRole = "Admin";
    public const string OperatorRole = "Admin";
    public const string UserCode = "KAS01";

    /// <summary>
    /// Cihaz yerel <c>AppUsers</c> boş olduğunda tohum uygulanır.
    /// </summary>
    public static bool ShouldSeedAppUsers(int existingAppUserCount)
    {
        // Any count of zero or less triggers seeding, so a negative count is treated as empty.
        return existingAppUserCount <= 0;
    }

    public static bool ShouldSeedLocalOperators(int existingNonCloudOperatorCount)
    {
        // Counts only non-cloud operators, so cloud-imported operators alone still allow the local
        // seed.
        return existingNonCloudOperatorCount <= 0;
    }

    /// <summary>
    /// Permission codes granted to the seeded local operator.
    /// </summary>
    public static readonly string[] OperatorPermissions =
    [
        "AuthSuperAdmin",
        "Satis.Yap",
        "Satis.Nakit",
        "Satis.Kart",
        "Satis.Veresiye",
        "Satis.Iskonto",
        "Raporlar.Goruntule"
    ];
}
