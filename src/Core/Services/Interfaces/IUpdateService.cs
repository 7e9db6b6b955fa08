/*
 * Checks for, downloads with integer progress, and applies an app update with restart, and exposes
 * availability and version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IUpdateService
{
    bool IsUpdateAvailable { get; }
    string? AvailableVersion { get; }
    Task<string?> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    Task DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    void ApplyUpdateAndRestart();
}
