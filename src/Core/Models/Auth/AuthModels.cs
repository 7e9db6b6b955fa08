using System;
using System.Collections.Generic;

namespace Brilalin.LordaZo.Core.Models.Auth;

/// <summary>
/// Dados de uma loja retornados pelo backend.
/// </summary>
public record StoreInfoDto(Guid Id, string Name, string? Cnpj = null);

/// <summary>
/// Resposta do login online.
/// </summary>
public record UserContextResponse(
    Guid Id,
    string FirstName,
    string LastName,
    string Email,
    Guid OrganizationId,
    List<StoreInfoDto> Stores,
    bool DeliveryReleased = false,
    List<string>? EnabledModules = null
);

/// <summary>
/// Extension methods para parse de UserRole a partir de strings/roles do backend.
/// </summary>
public static class UserRoleExtensions
{
    /// <summary>
    /// Converte o nome do papel recebido do backend (ex: "ADMIN", "MANAGER", "OPERATOR")
    /// no enum correspondente.
    /// </summary>
    public static UserRole ParseFromRoleName(string roleName)
    {
        // The match ignores case, so "admin" and "Admin" both map to Admin. Any name outside the
        // listed ones maps to Unknown instead of throwing. A null name is not handled here.
        return roleName.ToUpperInvariant() switch
        {
            "SYSTEM" => UserRole.System,
            "ADMIN" => UserRole.Admin,
            "MANAGER" => UserRole.Manager,
            "LEADER" => UserRole.Leader,
            "OPERATOR" => UserRole.Operator,
            _ => UserRole.Unknown
        };
    }

    /// <summary>
    /// Extrair o papel de maior privilégio de uma lista de roles.
    /// </summary>
    public static UserRole ParseHighestRole(IEnumerable<string> roleNames)
    {
        // Starting from Unknown means an empty list, or a list with no recognised names, returns
        // Unknown.
        var highest = UserRole.Unknown;
        foreach (var roleName in roleNames)
        {
            var role = ParseFromRoleName(roleName);
            // This treats a larger UserRole value as a higher privilege, so reordering the enum
            // changes which role wins. Duplicates and order in the input don't affect the result.
            if (role > highest)
                highest = role;
        }
        return highest;
    }
}

/// <summary>
/// Request de login.
/// </summary>
public record LoginRequest(
    string Email,
    string Password
);

/// <summary>
/// Request para exchange de sessão local para online.
/// </summary>
public record ExchangeLocalSessionRequest(
    Guid LocalSessionId,
    Guid UserId,
    Guid StoreId,
    DateTime IssuedAt,
    int OfflineCredentialVersion,
    string CredentialProof
);
