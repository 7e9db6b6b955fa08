/*
 * Shows and clears the locally stored terminal, open cash register and authentication tokens.
 * LoadInfo reads all three storages into display texts and Has* flags. It runs from the
 * constructor and again after every clear, so what is shown always follows what is stored. Each
 * clear command first asks for Yes/No confirmation and does nothing on No. Otherwise it clears one
 * storage, or all three, then reloads and sets a status message.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Admin;

public partial class AdminPanelViewModel : ObservableObject
{
    private readonly PosTerminalStorage _terminalStorage;
    private readonly CashRegisterStorage _cashRegisterStorage;
    private readonly TokenStorage _tokenStorage;

    [ObservableProperty]
    private string _machineName = Environment.MachineName;

    [ObservableProperty]
    private string _appDataPath;

    [ObservableProperty]
    private string _terminalInfo = "Carregando...";

    [ObservableProperty]
    private string _cashRegisterInfo = "Carregando...";

    [ObservableProperty]
    private string _tokenInfo = "Carregando...";

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasTerminal;

    [ObservableProperty]
    private bool _hasCashRegister;

    [ObservableProperty]
    private bool _hasTokens;

    public AdminPanelViewModel(
        PosTerminalStorage terminalStorage,
        CashRegisterStorage cashRegisterStorage,
        TokenStorage tokenStorage)
    {
        _terminalStorage = terminalStorage;
        _cashRegisterStorage = cashRegisterStorage;
        _tokenStorage = tokenStorage;
        // Assigned through the backing field, not the generated property, so no change
        // notification is raised while the object is still being built.
        _appDataPath = AppPaths.RoamingRoot;

        // Replaces the "Carregando..." placeholders with real values before any view reads them.
        LoadInfo();
    }

    public void LoadInfo()
    {
        // Terminal
        var terminal = _terminalStorage.LoadTerminal();
        // A null terminal means none is registered, and the fallback text is shown instead of its
        // ids.
        HasTerminal = terminal is not null;
        TerminalInfo = terminal is not null
            ? $"{terminal.TerminalId} — loja: {terminal.StoreName} ({terminal.StoreId})"
            : "Nenhum terminal registrado";

        // Caixa
        var cashRegisterId = _cashRegisterStorage.LoadCashRegisterId();
        // A missing id means no cash register is open; when one exists its value is shown as plain
        // text.
        HasCashRegister = cashRegisterId.HasValue;
        CashRegisterInfo = cashRegisterId.HasValue
            ? cashRegisterId.Value.ToString()
            : "Nenhum caixa aberto";

        // Tokens
        var (bearer, _, accessExp) = _tokenStorage.LoadTokens();
        // A null or empty bearer counts as having no tokens, even if an expiry is stored.
        HasTokens = !string.IsNullOrEmpty(bearer);
        if (HasTokens)
        {
            var expiry = accessExp.HasValue
                ? $"Expira: {accessExp.Value.ToLocalTime():dd/MM/yyyy HH:mm:ss}"
                : "Sem data de expiração";
            // The expiry is compared with UtcNow, so it is treated as UTC. For example, an expiry
            // of 10:00 UTC checked at 10:05 UTC appends " (EXPIRADO)". A missing expiry never
            // counts as expired.
            var isExpired = accessExp.HasValue && accessExp.Value < DateTime.UtcNow;
            TokenInfo = $"{expiry}{(isExpired ? " (EXPIRADO)" : "")}";
        }
        else
        {
            TokenInfo = "Sem tokens armazenados";
        }
    }

    [RelayCommand]
    private void ClearTerminal()
    {
        if (!Confirm("Limpar o terminal registrado?\n\nNo próximo login será necessário configurar um novo terminal e escolher a loja."))
            return;

        _terminalStorage.Clear();
        // Reloading after the clear updates the flags and texts before the success message is set.
        LoadInfo();
        StatusMessage = "Terminal limpo com sucesso.";
    }

    [RelayCommand]
    private void ClearCashRegister()
    {
        if (!Confirm("Limpar o caixa aberto?\n\nNo próximo login será necessário abrir um novo caixa."))
            return;

        _cashRegisterStorage.Clear();
        LoadInfo();
        StatusMessage = "Caixa limpo com sucesso.";
    }

    [RelayCommand]
    private void ClearTokens()
    {
        if (!Confirm("Limpar os tokens de autenticação?\n\nO auto-login não funcionará e será necessário fazer login novamente."))
            return;

        _tokenStorage.Clear();
        LoadInfo();
        StatusMessage = "Tokens limpos com sucesso.";
    }

    [RelayCommand]
    private void ClearAllData()
    {
        if (!Confirm("Limpar TODOS os dados locais?\n\nIsso irá remover terminal, caixa e tokens.\nSerá necessário reconfigurar tudo no próximo login."))
            return;

        // Clears run in this order; if one throws, the later ones are skipped and no status
        // message is set.
        _terminalStorage.Clear();
        _cashRegisterStorage.Clear();
        _tokenStorage.Clear();
        LoadInfo();
        StatusMessage = "Todos os dados locais foram limpos.";
    }

    [RelayCommand]
    private void OpenAppDataFolder()
    {
        try
        {
            // Opens Explorer at the stored data path; any failure to start it is caught and shown
            // as a status message instead.
            Process.Start("explorer.exe", AppDataPath);
        }
        catch
        {
            StatusMessage = "Não foi possível abrir a pasta.";
        }
    }

    /// <summary>
    /// Shows a modal Yes/No question; only a Yes answer returns true.
    /// </summary>
    private static bool Confirm(string message)
    {
        var result = MessageBox.Show(
            message,
            "Confirmar",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }
}
