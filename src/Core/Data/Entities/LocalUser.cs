using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

/// <summary>
/// Cached user; offline login relies on OfflineCredentialHash being present.
/// </summary>
[Table("LocalUsers")]
public class LocalUser
{
    [Key]
    [MaxLength(36)]
    public string UserId { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string FirstName { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string LastName { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string Email { get; set; } = string.Empty;

    [MaxLength(50)]
    public string? Role { get; set; }

    [Required]
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Credencial local PBKDF2-SHA256 derivada pela API em runtime (EnrollOffline ou
    /// WhoAmI). Formato: <c>pbkdf2-sha256$&lt;iters&gt;$&lt;saltHex&gt;$&lt;hashHex&gt;</c>. A API nunca
    /// armazena a senha em texto puro. Null = usuario nao enrolado para login offline.
    /// </summary>
    [MaxLength(500)]
    public string? OfflineCredentialHash { get; set; }

    /// <summary>Versao da credencial local — protege contra roll back.</summary>
    public int? OfflineCredentialVersion { get; set; }

    /// <summary>Espelho da flag server-side <c>User.OfflineLoginEnabled</c>.</summary>
    public bool OfflineLoginEnabled { get; set; }

    /// <summary>
    /// Null when no offline password change has been recorded.
    /// </summary>
    public DateTime? OfflinePasswordUpdatedAt { get; set; }
}
