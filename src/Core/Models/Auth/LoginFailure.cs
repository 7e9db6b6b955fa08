/*
 * Reason a login attempt failed; None means no failure.
 */
namespace Brilalin.LordaZo.Core.Models.Auth;

public enum LoginFailure
{
    None,
    InvalidCredentials,
    EmailNotVerified,
}
