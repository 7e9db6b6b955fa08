/*
 * Backs the printer settings screen. The constructor copies the session's printer settings into
 * display strings and selects the charset option that matches the session's normalized charset.
 * Picking another option writes it to the session and, when storage is supplied, persists it. Two
 * commands, one printing a sample kitchen ticket and one printing an accent diagnostic page, both
 * use ResolveDriver to validate settings and build a driver. They also share IsTesting, TestResult
 * and TestSuccess as their status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Settings;

/// <summary>Escolha de codificacao para o combo de acentuacao.</summary>
public sealed record PrinterCharsetOption(PrinterCharset Value, string Label, string Description);

public partial class PrinterSetupViewModel : ObservableObject
{
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;
    /// <summary>
    /// Optional; when null, a charset choice lives only in the session and is still reported as
    /// applied.
    /// </summary>
    private readonly PrinterCharsetStorage? _charsetStorage;

    /// <summary>
    /// Codificacoes oferecidas no combo de acentuacao. Cada impressora pode aceitar
    /// um conjunto de codepages diferente. Voce imprime o teste de acentuacao e
    /// escolhe aqui a opcao que saiu com os acentos corretos. A escolha vale para
    /// as demais impressoes.
    /// </summary>
    public IReadOnlyList<PrinterCharsetOption> CharsetOptions { get; } =
        PrinterCharsets.All.Select(c => new PrinterCharsetOption(
            c, $"{(int)c} - {PrinterCharsets.Label(c)}", PrinterCharsets.Description(c))).ToList();

    [ObservableProperty]
    private PrinterCharsetOption _selectedCharsetOption = null!;

    /// <summary>
    /// Feedback for the last charset change, kept apart from TestResult so a print test does not
    /// overwrite it.
    /// </summary>
    [ObservableProperty]
    private string _charsetResult = string.Empty;

    /// <summary>
    /// These defaults match the not-configured branch of LoadSettings, so the screen looks the same
    /// before and after loading an empty configuration.
    /// </summary>
    [ObservableProperty]
    private string _connectionType = "Nenhuma";

    [ObservableProperty]
    private string _connectionString = "—";

    [ObservableProperty]
    private string _paperWidth = "—";

    [ObservableProperty]
    private bool _kitchenTicketEnabled;

    [ObservableProperty]
    private bool _fiscalReceiptEnabled;

    [ObservableProperty]
    private bool _isConfigured;

    /// <summary>
    /// True for the whole run of either print command, including early returns, because each
    /// command resets it in finally.
    /// </summary>
    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private string _testResult = string.Empty;

    [ObservableProperty]
    private bool _testSuccess;

    public PrinterSetupViewModel(ISessionService sessionService, IPrintService printService,
        PrinterCharsetStorage? charsetStorage = null)
    {
        _sessionService = sessionService;
        _printService = printService;
        _charsetStorage = charsetStorage;
        // Settings are read once here; later changes to the session's printer settings are not
        // shown until a new instance is created.
        LoadSettings();

        var current = PrinterCharsets.Normalize(_sessionService.PrinterCharset);
        // First throws if the normalized charset is not among CharsetOptions. The value is
        // assigned to the backing field, so OnSelectedCharsetOptionChanged does not run at
        // construction and nothing is saved.
        _selectedCharsetOption = CharsetOptions.First(o => o.Value == current);
    }

    /// <summary>
    /// Aplica a codificacao escolhida na sessao e tenta grava-la. Se a gravacao
    /// falhar, a escolha vale ate fechar o programa.
    /// </summary>
    partial void OnSelectedCharsetOptionChanged(PrinterCharsetOption? value)
    {
        // A null selection, for example when the binding clears the combo, leaves the session
        // charset unchanged.
        if (value is null)
            return;

        // The session is updated before saving, so a failed save still leaves the choice in effect
        // for this run.
        _sessionService.PrinterCharset = value.Value;

        try
        {
            _charsetStorage?.Save(value.Value);
            CharsetResult = "Acentuação alterada para \"" +
                            PrinterCharsets.Label(value.Value) +
                            "\". Vale para os próximos impressos.";
        }
        catch (Exception ex)
        {
            CharsetResult =
                "A escolha vale até fechar o programa, mas não foi gravada: " + ex.Message;
        }
    }

    private void LoadSettings()
    {
        var settings = _sessionService.PrinterSettings;

        // Null or unconfigured settings reset every display field to its placeholder and clear the
        // feature flags.
        if (settings == null || !settings.IsConfigured)
        {
            ConnectionType = "Nenhuma";
            ConnectionString = "—";
            PaperWidth = "—";
            KitchenTicketEnabled = false;
            FiscalReceiptEnabled = false;
            IsConfigured = false;
            return;
        }

        IsConfigured = true;
        // An unrecognised connection type is shown by its raw name, e.g. "Custom" stays "Custom".
        ConnectionType = settings.ConnectionType switch
        {
            "Network" => "Rede (TCP/IP)",
            "Usb" => "USB",
            "Serial" => "Serial (RS-232)",
            "Bluetooth" => "Bluetooth",
            "Integrated" => "Integrada (POS)",
            _ => settings.ConnectionType
        };
        ConnectionString = settings.ConnectionString ?? "—";
        // Any value other than "Mm58", including null, is displayed as 80mm.
        PaperWidth = settings.PaperWidth == "Mm58" ? "58mm" : "80mm";
        KitchenTicketEnabled = settings.KitchenTicketEnabled;
        FiscalReceiptEnabled = settings.FiscalReceiptEnabled;
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        IsTesting = true;
        // Clears the previous result so an early return from ResolveDriver shows only its own
        // message.
        TestResult = string.Empty;

        try
        {
            var (settings, driver) = ResolveDriver();
            // ResolveDriver has already written the reason to TestResult and TestSuccess.
            if (settings == null || driver == null)
                return;

            // Constrói ticket de teste
            var testData = new KitchenTicketData
            {
                StoreName = _sessionService.StoreName ?? BrandInfo.Current.DisplayName,
                OrderNumber = "TESTE",
                OrderDate = DateTime.Now,
                Items = new List<KitchenTicketItem>
                {
                    new() { ProductName = "Produto Teste 1", Quantity = 2 },
                    new() { ProductName = "Produto Teste 2", Quantity = 1, VariationText = "Grande" },
                    new() { ProductName = "Produto Teste 3", Quantity = 1, Addons = new() { "Extra Queijo", "Bacon" } }
                },
                Notes = "*** IMPRESSAO DE TESTE ***"
            };

            // The charset is read from the session at print time, so an option picked just before
            // the test is used.
            var bytes = KitchenTicketBuilder.Build(testData, settings.ColumnCount,
                PrinterCharsets.Normalize(_sessionService.PrinterCharset));
            // A false return is reported as a send failure; thrown exceptions go to the catch
            // below instead.
            var success = await driver.PrintAsync(bytes);

            if (success)
            {
                TestResult = "Impressao de teste enviada com sucesso!";
                TestSuccess = true;
            }
            else
            {
                TestResult = "Falha ao enviar dados para a impressora.";
                TestSuccess = false;
            }
        }
        catch (Exception ex)
        {
            TestResult = "Erro: " + ex.Message;
            TestSuccess = false;
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Imprime a pagina de teste de acentuacao e deixa voce escolher pelo numero a
    /// opcao que saiu certa.
    /// </summary>
    [RelayCommand]
    private async Task TestAccentsAsync()
    {
        IsTesting = true;
        TestResult = string.Empty;

        try
        {
            var (settings, driver) = ResolveDriver();
            if (settings == null || driver == null)
                return;

            // The diagnostic page takes only the column count and no charset, so its output does
            // not depend on the option currently selected.
            var bytes = PrinterCharsets.BuildDiagnosticPage(settings.ColumnCount);
            var success = await driver.PrintAsync(bytes);

            TestSuccess = success;
            TestResult = success
                ? "Teste de acentuação enviado. Escolha abaixo o número da opção que saiu com os" +
                  " acentos certos."
                : "Falha ao enviar dados para a impressora.";
        }
        catch (Exception ex)
        {
            TestResult = "Erro: " + ex.Message;
            TestSuccess = false;
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Valida configuração e dispositivo e devolve a impressora pronta para uso, ou
    /// nulo em ambos quando deu errado - nesse caso deixa a mensagem explicando o
    /// motivo em <see cref="TestResult"/>.
    /// </summary>
    private (PrinterSettings? Settings, IPrinterDriver? Driver) ResolveDriver()
    {
        // Checks run in order: configuration, driver support, then availability; the first failure
        // sets the message and returns (null, null).
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            TestResult = "Impressora não configurada. Configure pelo WebAdmin.";
            TestSuccess = false;
            return (null, null);
        }

        // A null driver means the factory does not handle this connection type on this device.
        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            TestResult = "Tipo de conexão '" + settings.ConnectionType + "' não suportado neste dispositivo.";
            TestSuccess = false;
            return (null, null);
        }

        // Probes the device before any bytes are built, so an offline printer yields a message
        // naming its connection string.
        if (!driver.IsAvailable())
        {
            TestResult = "Impressora não encontrada ou offline: " + settings.ConnectionString;
            TestSuccess = false;
            return (null, null);
        }

        return (settings, driver);
    }
}
