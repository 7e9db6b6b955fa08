using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Auth;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Lê as claims do payload do access token (sem validar a assinatura; quem valida é o backend).
/// </summary>
public static class JwtHelper
{
    private const string NameIdentifierClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
    private const string RoleClaim = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

    /// <summary>
    /// User id from "sub", "nameid" or the NameIdentifier claim; Guid.Empty when none parses.
    /// </summary>
    public static Guid ExtractUserId(string token)
    {
        using var payload = ReadPayload(token);
        if (payload is null) return Guid.Empty;

        foreach (var name in new[] { "sub", "nameid", NameIdentifierClaim })
        {
            if (payload.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && Guid.TryParse(value.GetString(), out var userId))
            {
                return userId;
            }
        }
        return Guid.Empty;
    }

    /// <summary>
    /// Highest of the "role" (or Role URI) claims, a string or an array; Unknown when none.
    /// </summary>
    public static UserRole ExtractHighestRole(string token)
    {
        using var payload = ReadPayload(token);
        if (payload is null) return UserRole.Unknown;

        var roles = new List<string>();
        foreach (var name in new[] { "role", RoleClaim })
        {
            if (!payload.RootElement.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.String) roles.Add(value.GetString()!);
            else if (value.ValueKind == JsonValueKind.Array)
                roles.AddRange(value.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!));
        }
        return UserRoleExtensions.ParseHighestRole(roles);
    }

    /// <summary>
    /// Decodes the middle, base64url part; null for anything that isn't a JSON object there.
    /// </summary>
    private static JsonDocument? ReadPayload(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2) return null;

        var base64 = parts[1].Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        try
        {
            var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }
        return null;
    }
}
