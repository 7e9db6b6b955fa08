using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("LocalSessions")]
public class LocalSession
{
    /// <summary>
    /// Guid key, unlike the string ids of the other cached entities.
    /// </summary>
    [Key]
    public Guid Id { get; set; }

    [Required]
    [MaxLength(36)]
    public string UserId { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    /// <summary>
    /// Optional; a session can exist before any terminal is bound.
    /// </summary>
    [MaxLength(36)]
    public string? TerminalId { get; set; }

    [Required]
    public DateTime IssuedAt { get; set; }

    /// <summary>
    /// Expiry is stored explicitly so an offline session can be checked without the server.
    /// </summary>
    [Required]
    public DateTime ExpiresAt { get; set; }

    /// <summary>Sessão herdada de offline — precisa fazer handshake online assim que voltar a rede.</summary>
    public bool IsOffline { get; set; }

    /// <summary>True quando o handshake `auth/exchange` já aconteceu (ou quando a sessão veio origem online).</summary>
    public bool Exchanged { get; set; }

    /// <summary>
    /// Versão da credencial offline empacotada neste login (OfflineCredentialVersion da API,
    /// exposta no claim `offline_cred_ver`). Ao reentrar offline, uma credencial com versão menor
    /// que a anterior é rejeitada — impede aceitar a senha antiga após rotação local.
    /// </summary>
    public int OfflineCredentialVersion { get; set; }
}
