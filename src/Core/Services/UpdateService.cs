/*
 * Wraps a Velopack UpdateManager in a check, download and apply sequence that shares the cached
 * _updateInfo. CheckForUpdateAsync stores what the feed returns. DownloadUpdateAsync and
 * ApplyUpdateAndRestart throw InvalidOperationException while it is null, so they must be called
 * in that order. Every step writes to UpdateLog.
 */
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;
using Velopack;
using Velopack.Sources;

namespace Brilalin.LordaZo.Core.Services;

public class UpdateService : IUpdateService
{
    /// <summary>
    /// Read once when the type initializes; every instance uses the same feed.
    /// </summary>
    private static readonly string UpdateFeedUrl = BrandInfo.Current.UpdateFeedUrl;
    private readonly UpdateManager _updateManager;
    private UpdateInfo? _updateInfo;

    public bool IsUpdateAvailable => _updateInfo != null;
    public string? AvailableVersion => _updateInfo?.TargetFullRelease?.Version?.ToString();

    public UpdateService()
    {
        var source = new SimpleWebSource(UpdateFeedUrl);
        _updateManager = new UpdateManager(source);
    }

    public async Task<string?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            UpdateLog.Write($"CheckForUpdate: start. IsInstalled={_updateManager.IsInstalled}, feed={UpdateFeedUrl}");

            try
            {
                // This read has its own try, so a failure here only skips the log line and does
                // not end the check.
                UpdateLog.Write($"CheckForUpdate: CurrentVersion={_updateManager.CurrentVersion}");
            }
            catch { /* ignora se nao conseguir ler a versao instalada */ }

            // When the app was not installed through Velopack, the method returns before the feed
            // is contacted and leaves _updateInfo unchanged.
            if (!_updateManager.IsInstalled)
            {
                UpdateLog.Write("CheckForUpdate: NOT installed via Velopack — skipping.");
                return null;
            }

            var checkTask = _updateManager.CheckForUpdatesAsync();

            // Velopack's CheckForUpdatesAsync takes no cancellation token.
            // Observe the faulted task in the background to prevent UnobservedTaskException.
            var completed = await Task.WhenAny(checkTask, Task.Delay(Timeout.Infinite, cancellationToken));
            if (completed != checkTask)
            {
                // Reading Exception on a faulted, abandoned task marks the error as observed.
                checkTask.ContinueWith(
                    t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

                cancellationToken.ThrowIfCancellationRequested();
            }

            // When the check won the race, this await returns at once and rethrows any failure
            // into the catch blocks below.
            _updateInfo = await checkTask;

            if (_updateInfo != null)
            {
                UpdateLog.Write($"CheckForUpdate: UPDATE AVAILABLE -> {AvailableVersion}");
                return AvailableVersion;
            }

            UpdateLog.Write("CheckForUpdate: no update available (Velopack returned null).");
            return null;
        }
        catch (OperationCanceledException)
        {
            UpdateLog.Write("CheckForUpdate: cancelled/timeout.");
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged and return null, so callers see the same result as when no
            // update is available.
            UpdateLog.Write($"CheckForUpdate: EXCEPTION {ex}");
            return null;
        }
    }

    public async Task DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_updateInfo == null)
            throw new InvalidOperationException("No update available. Call CheckForUpdateAsync first.");

        // Converts the optional IProgress into the Action<int> that Velopack accepts; a null
        // progress is passed on as null.
        Action<int>? progressAction = progress != null
            ? percent => progress.Report(percent)
            : null;

        UpdateLog.Write($"Download: start -> {AvailableVersion}");
        await _updateManager.DownloadUpdatesAsync(_updateInfo, progressAction, cancellationToken);
        UpdateLog.Write("Download: complete.");
    }

    public void ApplyUpdateAndRestart()
    {
        if (_updateInfo == null)
            throw new InvalidOperationException("No update downloaded. Call DownloadUpdateAsync first.");

        UpdateLog.Write($"Apply: applying {AvailableVersion} and restarting.");
        // Only _updateInfo is checked above, so DownloadUpdateAsync must already have completed
        // before this call.
        _updateManager.ApplyUpdatesAndRestart(_updateInfo);
    }
}
