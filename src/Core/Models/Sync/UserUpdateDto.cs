namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Snapshot de usuário em /sync/updates, com a credencial offline (Argon2id PHC) quando habilitada.
/// </summary>
public class UserUpdateDto
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Role { get; set; }
    public OfflineCredentialUpdateDto? OfflineCredential { get; set; }
    public bool OfflineLoginEnabled { get; set; }
    public DateTime UpdatedAt { get; set; }
}
