using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services;

/// <inheritdoc />
public class PermissionService : IPermissionService
{
    private readonly ISessionService _sessionService;

    /// <summary>
    /// Feature → nível mínimo (espelho do servidor).
    /// </summary>
    private static readonly Dictionary<PermissionFeature, UserRole> FeatureMinLevel = new()
    {
        [PermissionFeature.Login] = UserRole.Operator,
        [PermissionFeature.TerminalSetup] = UserRole.Manager,

        [PermissionFeature.CashRegisterOwnOperate] = UserRole.Operator,

        [PermissionFeature.OrderCreate] = UserRole.Operator,
        [PermissionFeature.OrderCancel] = UserRole.Leader,
        [PermissionFeature.Payment] = UserRole.Operator,

        [PermissionFeature.SalesHistory] = UserRole.Operator,
        [PermissionFeature.SalesRevenueView] = UserRole.Leader,

        [PermissionFeature.EventLog] = UserRole.Leader,
        [PermissionFeature.PrinterSetup] = UserRole.Leader,
        // Painel Líder/Admin; gate REAL no painel (canAccessLeaderArea).
        // A entrada "Líder" aparece desde Operator pela lógica inclusiva
        // CanExecuteIfHasPermission do CanInAuthorizeCodeConverter.
        [PermissionFeature.LeaderArea] = UserRole.Leader,
        [PermissionFeature.AdminPanel] = UserRole.Admin,

        [PermissionFeature.Sync] = UserRole.Operator,
    };

    /// <summary>
    /// Cria o serviço com injeção da sessão (papel efetivo do terminal).
    /// </summary>
    public PermissionService(ISessionService sessionService)
    {
        _sessionService = sessionService;
    }

    /// <inheritdoc />
    public UserRole CurrentRole => _sessionService.CurrentRole;

    /// <inheritdoc />
    public bool HasAccess(PermissionFeature feature)
    {
        // An unmapped feature is always denied, so new features stay locked until they are added
        // here.
        if (!FeatureMinLevel.TryGetValue(feature, out var min))
            return false;
        // This relies on the UserRole enum values rising with privilege; reordering the enum
        // changes who gets access.
        return _sessionService.CurrentRole >= min;
    }
}
