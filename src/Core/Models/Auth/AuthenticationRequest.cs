using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Auth;

/// <summary>Response from authentication/login containing user info and tokens.</summary>
public record AuthenticationResponse(
    Guid Id,
    string FirstName,
    string LastName,
    string Email,
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    OfflineCredentialContract? OfflineCredential = null);

/// <summary>Pacote de credencial offline recebido do servidor apos login online.</summary>
public record OfflineCredentialContract(
    string Hash,
    int Version,
    DateTime UpdatedAt);
