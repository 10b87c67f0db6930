/*
 * Holds a local user's login name, password, full name and role; by default a new user is active,
 * has the Kasiyer role and gets a UTC creation time.
 */
namespace IxveRo.Models;

/// <summary>
/// Yerel uygulama kullanıcısı.
/// </summary>
public class AppUser
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;

    /// <summary>"Admin" veya "Kasiyer".</summary>
    public string Role { get; set; } = "Kasiyer";

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
