/*
 * Lets a leader switch three device preferences: disabling product images, using the legacy sales
 * flow, and enabling the scanner. Each switch is an observable property whose generated change
 * hook saves the new value to its storage, then copies it to the session service, then sets that
 * switch's status message. The constructor seeds all three from the session while the suppression
 * flags are raised, so loading does not save anything back. Turning images off also deletes the
 * image cache and clears the local image paths of products.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Models.Preferences;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Admin;

public partial class LeaderAreaViewModel : ObservableObject
{
    private readonly ImagePreferencesStorage _imagePreferencesStorage;
    private readonly SalesFlowPreferencesStorage _salesFlowPreferencesStorage;
    private readonly IImageCacheService _imageCacheService;
    private readonly IDbContextFactory<PosLocalDbContext> _dbFactory;
    private readonly ISessionService _sessionService;

    // Suprime a reação de salvar/limpar enquanto carregamos o valor inicial no construtor.
    private bool _suppressDisableImagesHandler;
    private bool _suppressLegacySalesFlowHandler;
    private bool _suppressScannerHandler;

    private readonly ScannerPreferencesStorage _scannerPreferencesStorage;

    [ObservableProperty]
    private bool _disableImages;

    [ObservableProperty]
    private bool _useLegacySalesFlow;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _salesFlowStatusMessage = string.Empty;

    [ObservableProperty]
    private bool _scannerEnabled = true;

    [ObservableProperty]
    private string _scannerStatusMessage = string.Empty;

    public LeaderAreaViewModel(
        ImagePreferencesStorage imagePreferencesStorage,
        SalesFlowPreferencesStorage salesFlowPreferencesStorage,
        ScannerPreferencesStorage scannerPreferencesStorage,
        IImageCacheService imageCacheService,
        IDbContextFactory<PosLocalDbContext> dbFactory,
        ISessionService sessionService)
    {
        _imagePreferencesStorage = imagePreferencesStorage;
        _salesFlowPreferencesStorage = salesFlowPreferencesStorage;
        _scannerPreferencesStorage = scannerPreferencesStorage;
        _imageCacheService = imageCacheService;
        _dbFactory = dbFactory;
        _sessionService = sessionService;

        // The flags must be raised before the properties are assigned, because each assignment
        // runs its On...Changed hook; without them, opening this screen with images disabled would
        // save again and wipe the cache.
        _suppressDisableImagesHandler = true;
        _suppressLegacySalesFlowHandler = true;
        _suppressScannerHandler = true;

        try
        {
            DisableImages = _sessionService.ImagePreferences.DisableImages;
            UseLegacySalesFlow = _sessionService.SalesFlowPreferences.UseLegacyFlow;
            ScannerEnabled = _sessionService.ScannerPreferences.Enabled;
        }
        finally
        {
            // Lowering the flags in finally means that later toggles still take effect even if
            // reading the session preferences throws.
            _suppressDisableImagesHandler = false;
            _suppressLegacySalesFlowHandler = false;
            _suppressScannerHandler = false;
        }
    }

    private async Task ApplyDisableImagesAsync(bool disable)
    {
        try
        {
            var preferences = new ImagePreferences { DisableImages = disable };
            // Storage is saved before the session is updated, so if Save throws, the session and
            // the cache are left alone and the catch reports the failure.
            _imagePreferencesStorage.Save(preferences);
            _sessionService.ImagePreferences = preferences;

            if (disable)
            {
                await _imageCacheService.ClearAllCachedImagesAsync();
                // After this, no product row still points at a cached file that was just deleted.
                await NullOutImageCachePathsAsync();
                StatusMessage = "Imagens desabilitadas. Cache local apagado.";
            }
            else
            {
                StatusMessage = "Imagens habilitadas. Serão baixadas conforme os produtos forem atualizados no backend.";
            }
        }
        catch (System.Exception)
        {
            StatusMessage = "Não foi possível aplicar a configuração de imagens.";
        }
    }

    private async Task NullOutImageCachePathsAsync()
    {
        await using var context = await _dbFactory.CreateDbContextAsync();
        // A single raw UPDATE clears every non-empty path without loading entities; rows whose
        // path is already empty or NULL are left as they are.
        await context.Database.ExecuteSqlRawAsync(
            "UPDATE Products SET LocalImagePath = NULL WHERE LocalImagePath IS NOT NULL AND LocalImagePath <> ''");
    }

    partial void OnDisableImagesChanged(bool value)
    {
        if (_suppressDisableImagesHandler)
            return;

        // The hook is synchronous, so the task is discarded; ApplyDisableImagesAsync catches its
        // own exceptions and reports them through StatusMessage.
        _ = ApplyDisableImagesAsync(value);
    }

    partial void OnUseLegacySalesFlowChanged(bool value)
    {
        if (_suppressLegacySalesFlowHandler)
            return;

        try
        {
            // The stored sales-flow preference is replaced by a new object that carries only
            // UseLegacyFlow.
            var preferences = new SalesFlowPreferences { UseLegacyFlow = value };
            _salesFlowPreferencesStorage.Save(preferences);
            _sessionService.SalesFlowPreferences = preferences;
            SalesFlowStatusMessage = value
                ? "Fluxo antigo ativado. Ao voltar, o PDV usará o carrinho e a montagem anteriores."
                : "Fluxo novo ativado. Ao voltar, o PDV usará a montagem em tela única.";
        }
        catch (System.Exception)
        {
            SalesFlowStatusMessage = "Não foi possível salvar a preferência de fluxo de vendas.";
        }
    }

    partial void OnScannerEnabledChanged(bool value)
    {
        if (_suppressScannerHandler)
            return;

        try
        {
            // Starts from the stored scanner preferences and changes only Enabled, so any other
            // stored scanner settings are kept when it saves.
            var preferences = _scannerPreferencesStorage.LoadOrDefault();
            preferences.Enabled = value;
            _scannerPreferencesStorage.Save(preferences);
            _sessionService.ScannerPreferences = preferences;
            ScannerStatusMessage = value
                ? "Leitor ativado. Bipe um produto na tela de vendas para lançá-lo no carrinho."
                : "Leitor desativado. As leituras passam a ser tratadas como digitação comum.";
        }
        catch (System.Exception)
        {
            // Only the message reports the failure; ScannerEnabled keeps the value the user
            // toggled.
            ScannerStatusMessage = "Não foi possível salvar a preferência do leitor.";
        }
    }
}
