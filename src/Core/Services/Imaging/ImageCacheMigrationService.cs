using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services.Imaging;

/// <summary>
/// Converts cached product images to the bounded layout under a version stamp.
///
/// This exists because the cache previously stored product images at their native resolution — a
/// phone photo cached at 4032×3024 decodes to ~49 MB of bitmap. Downscaling on
/// write (<see cref="ImageCacheService"/>) prevents the growth but does nothing for files already
/// on disk, which is what this service reclaims.
///
/// Runs until a complete run writes the stamp.
/// </summary>
public class ImageCacheMigrationService
{
    /// <summary>Layout version this service migrates the cache to.</summary>
    public const int CurrentLayoutVersion = 2;

    /// Legacy files carry no URL, so they are minted under this key.
    public const string MigratedSourceKey = "migrated";

    /// <summary>
    /// Each pending file yields exactly one outcome, and MigrateAsync counts them into the result.
    /// </summary>
    private enum MigrationOutcome
    {
        /// Rewritten in the bounded layout; the original file was removed.
        Converted,

        /// Left as it is: unreadable, not smaller once bounded, or not named after an id.
        Skipped,

        /// The file could not be written or replaced — leaves the stamp unset.
        Failed,
    }

    private readonly IImageCacheService _imageCacheService;
    private readonly IImageDerivativeGenerator _derivativeGenerator;
    private readonly string _stampFilePath;

    public ImageCacheMigrationService(IImageCacheService imageCacheService, IImageDerivativeGenerator derivativeGenerator)
        : this(imageCacheService, derivativeGenerator, DefaultStampPath())
    {
    }

    /// Explicit stamp path keeps the migration testable against a scratch directory instead of %APPDATA%.
    public ImageCacheMigrationService(IImageCacheService imageCacheService, IImageDerivativeGenerator derivativeGenerator, string stampFilePath)
    {
        _imageCacheService = imageCacheService;
        _derivativeGenerator = derivativeGenerator;
        _stampFilePath = stampFilePath;
    }

    private static string DefaultStampPath() => AppPaths.ImageCacheVersionFile;

    /// Whether the cache still predates the current layout. Only a complete run writes the stamp,
    /// so an install that stopped mid-migration re-enters here and resumes.
    public bool IsMigrationPending()
    {
        try
        {
            // A missing stamp means no run has completed yet, so migration is still owed.
            if (!File.Exists(_stampFilePath)) return true;

            // Unparseable or older stamp contents both count as pending; a newer version is
            // accepted as done.
            return !int.TryParse(File.ReadAllText(_stampFilePath).Trim(), out var version)
                   || version < CurrentLayoutVersion;
        }
        catch
        {
            // Unreadable stamp is treated as pending so the migration retries rather than being
            // skipped for good.
            return true;
        }
    }

    /// Migrates every qualifying cached file and stamps the cache when none fail. Safe to re-enter:
    /// converted files fall out of the set and failed ones are retried next start.
    public async Task<ImageCacheMigrationResult> MigrateAsync(
        IProgress<ImageCacheMigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new ImageCacheMigrationResult();

        try
        {
            var cacheDir = _imageCacheService.GetCacheDirectory();
            var categoryDir = Path.Combine(cacheDir, "categories");
            var pending = new List<string>();
            // Only these two folders are scanned, each non-recursively; other subfolders are never
            // touched.
            foreach (var dir in new[] { cacheDir, categoryDir })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir))
                    if (NeedsMigration(file))
                        pending.Add(file);
            }

            result.TotalFound = pending.Count;
            if (pending.Count == 0)
            {
                // With nothing to convert the stamp is written at once, so later starts skip the
                // scan.
                MarkMigrated();
                return result;
            }

            for (var i = 0; i < pending.Count; i++)
            {
                // Cancellation is checked before each file, so a file is never abandoned
                // mid-conversion.
                ct.ThrowIfCancellationRequested();

                switch (Migrate(pending[i], result))
                {
                    case MigrationOutcome.Converted: result.Converted++; break;
                    case MigrationOutcome.Skipped: result.Skipped++; break;
                    case MigrationOutcome.Failed: result.Failed++; break;
                }

                progress?.Report(new ImageCacheMigrationProgress { Processed = i + 1, Total = pending.Count });

                // Yield between files so a large cache doesn't monopolise the caller.
                await Task.Delay(1, ct);
            }

            // Only converted files add to BytesBefore and BytesAfter, so skipped and failed files
            // don't count toward the reclaimed total.
            result.BytesReclaimed = result.BytesBefore - result.BytesAfter;

            // Skipped files don't block the stamp; only a failure forces a rerun next start.
            if (result.Failed == 0)
                MarkMigrated();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed, so the caller can tell a cancelled
            // run from one that finished.
            throw;
        }
        catch (Exception)
        {
            // Never let an imaging failure propagate into startup: a cache that defers its own
            // optimisation is strictly better than a window that refuses to open because of it.
        }

        return result;
    }

    /// A cache-owned image still in the legacy `<id>.<ext>` layout.
    private static bool NeedsMigration(string path)
    {
        var extension = Path.GetExtension(path);
        if (!ImageCacheLayout.ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return false;

        // Files already carrying a source key are in the new layout and are left alone, which
        // keeps reruns idempotent.
        return ImageCacheLayout.ReadSourceKey(path) == null;
    }

    private static Guid? ParseIdFromFileName(string path)
        => Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var id) ? id : null;

    private void MarkMigrated()
    {
        try
        {
            var directory = Path.GetDirectoryName(_stampFilePath);
            // The stamp's folder may not exist on a fresh install.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            File.WriteAllText(_stampFilePath, CurrentLayoutVersion.ToString());
        }
        catch (Exception)
        {
            // Without a stamp the migration simply runs again next start.
        }
    }

    private MigrationOutcome Migrate(string sourcePath, ImageCacheMigrationResult result)
    {
        try
        {
            var bytesBefore = new FileInfo(sourcePath).Length;
            var derivative = _derivativeGenerator.TryCreateFromFile(sourcePath, ImageCacheLayout.MaxWidth);
            // Undecodable files are skipped rather than failed, so a corrupt image can't block the
            // stamp forever.
            if (derivative == null) return MigrationOutcome.Skipped;

            // A re-encode that doesn't shrink the file isn't worth writing.
            if (derivative.Bytes.Length >= bytesBefore) return MigrationOutcome.Skipped;

            var directory = Path.GetDirectoryName(sourcePath);
            var id = ParseIdFromFileName(sourcePath);
            // Files not named after a Guid have no owner to key by, so they are left in place.
            if (!id.HasValue) return MigrationOutcome.Skipped;

            var targetPath = Path.Combine(directory!, ImageCacheLayout.FileName(id.Value, MigratedSourceKey, derivative.Extension));
            File.WriteAllBytes(targetPath, derivative.Bytes);
            // The target is verified before the source is deleted, so a bad write never loses the
            // only copy.
            if (!File.Exists(targetPath) || new FileInfo(targetPath).Length == 0) return MigrationOutcome.Failed;

            // Guards against deleting the file just written should both paths resolve to the same
            // name.
            if (!string.Equals(targetPath, sourcePath, StringComparison.OrdinalIgnoreCase))
                File.Delete(sourcePath);

            result.BytesBefore += bytesBefore;
            result.BytesAfter += derivative.Bytes.Length;
            return MigrationOutcome.Converted;
        }
        catch (Exception)
        {
            return MigrationOutcome.Failed;
        }
    }
}

/// Outcome of a migration run, surfaced so callers can log bytes reclaimed.
public sealed class ImageCacheMigrationResult
{
    public int TotalFound { get; set; }
    public int Converted { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public long BytesBefore { get; set; }
    public long BytesAfter { get; set; }
    public long BytesReclaimed { get; set; }
}

/// Progress snapshot reported while migrating.
public sealed class ImageCacheMigrationProgress
{
    public int Processed { get; set; }
    public int Total { get; set; }
}
