/*
 * Checks access to a feature and exposes the current user role.
 */
using Brilalin.LordaZo.Core.Models.Auth;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IPermissionService
{
    bool HasAccess(PermissionFeature feature);
    UserRole CurrentRole { get; }
}
