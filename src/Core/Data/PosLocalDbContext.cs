/*
 * Defines the Entity Framework Core context for the device's local database. It exposes sets for
 * events, catalog data, users, stores, payment methods, fiscal documents, sync checkpoints,
 * sessions and device identities. OnModelCreating sets primary keys and named indexes for the
 * configured entities, and two of those indexes reject duplicates per store. GetDatabasePath
 * creates the roaming folder before returning the database file path.
 */
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace Brilalin.LordaZo.Core.Data;

public class PosLocalDbContext : DbContext
{
    /// <summary>
    /// The caller supplies the provider and connection through the options, so this class never
    /// chooses where or how the database is opened.
    /// </summary>
    public PosLocalDbContext(DbContextOptions<PosLocalDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and returns the context's set for that
    /// entity type.
    /// </summary>
    public DbSet<LocalEvent> LocalEvents => Set<LocalEvent>();
    public DbSet<LocalProduct> LocalProducts => Set<LocalProduct>();
    public DbSet<LocalBarcode> LocalBarcodes => Set<LocalBarcode>();
    public DbSet<LocalCategory> LocalCategories => Set<LocalCategory>();
    public DbSet<LocalUser> LocalUsers => Set<LocalUser>();
    public DbSet<LocalStore> LocalStores => Set<LocalStore>();
    public DbSet<LocalPaymentMethod> LocalPaymentMethods => Set<LocalPaymentMethod>();
    public DbSet<LocalFiscalDocument> LocalFiscalDocuments => Set<LocalFiscalDocument>();
    public DbSet<SyncCheckpoint> SyncCheckpoints => Set<SyncCheckpoint>();
    public DbSet<LocalSession> LocalSessions => Set<LocalSession>();
    public DbSet<DeviceIdentity> DeviceIdentities => Set<DeviceIdentity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<LocalEvent>(entity =>
        {
            // Explicit index names keep the database object names fixed instead of depending on EF
            // naming conventions.
            entity.HasKey(e => e.EventId);
            entity.HasIndex(e => e.SyncedAt).HasDatabaseName("IX_LocalEvents_SyncedAt");
            entity.HasIndex(e => e.OccurredAt).HasDatabaseName("IX_LocalEvents_OccurredAt");
            entity.HasIndex(e => new { e.AggregateType, e.AggregateId }).HasDatabaseName("IX_LocalEvents_Aggregate");
            entity.HasIndex(e => e.StoreId).HasDatabaseName("IX_LocalEvents_StoreId");
            // This index is not unique, so the database itself accepts two events with the same
            // install id and sequence number.
            entity.HasIndex(e => new { e.DeviceInstallId, e.DeviceSequence }).HasDatabaseName("IX_LocalEvents_DeviceSequence");
        });

        modelBuilder.Entity<LocalProduct>(entity =>
        {
            entity.HasKey(e => e.ProductId);
            entity.HasIndex(e => e.CategoryId).HasDatabaseName("IX_LocalProducts_CategoryId");
            entity.HasIndex(e => e.IsActive).HasDatabaseName("IX_LocalProducts_IsActive");
            // Uniqueness is per store: SKU "A1" can exist in two stores, but a second product with
            // the same Sku and StoreId fails on SaveChanges.
            entity.HasIndex(e => new { e.Sku, e.StoreId }).HasDatabaseName("IX_LocalProducts_Sku_StoreId").IsUnique();
        });

        modelBuilder.Entity<LocalBarcode>(entity =>
        {
            entity.HasKey(e => e.BarcodeId);
            // A barcode code can repeat across stores but not within one store.
            entity.HasIndex(e => new { e.StoreId, e.Code }).HasDatabaseName("IX_LocalBarcodes_StoreId_Code").IsUnique();
            entity.HasIndex(e => e.ProductId).HasDatabaseName("IX_LocalBarcodes_ProductId");
        });

        modelBuilder.Entity<LocalCategory>(entity =>
        {
            entity.HasKey(e => e.CategoryId);
            entity.HasIndex(e => e.IsActive).HasDatabaseName("IX_LocalCategories_IsActive");
        });

        modelBuilder.Entity<LocalUser>(entity =>
        {
            entity.HasKey(e => e.UserId);
            // Unlike SKUs and barcodes, email is unique across all local users, not per store.
            entity.HasIndex(e => e.Email).HasDatabaseName("IX_LocalUsers_Email").IsUnique();
        });

        modelBuilder.Entity<LocalStore>(entity =>
        {
            entity.HasKey(e => e.StoreId);
            entity.HasIndex(e => e.IsActive).HasDatabaseName("IX_LocalStores_IsActive");
        });

        modelBuilder.Entity<LocalPaymentMethod>(entity =>
        {
            entity.HasKey(e => e.PaymentMethodId);
            // This composite index is not unique, so several payment methods of the same type may
            // exist for one terminal.
            entity.HasIndex(e => new { e.StoreId, e.PosTerminalId, e.Type })
                .HasDatabaseName("IX_LocalPaymentMethods_Store_Terminal_Type");
            entity.HasIndex(e => e.StoreId).HasDatabaseName("IX_LocalPaymentMethods_StoreId");
        });

        modelBuilder.Entity<LocalFiscalDocument>(entity =>
        {
            // Keying by OrderId allows at most one local fiscal document per order.
            entity.HasKey(e => e.OrderId);
            entity.HasIndex(e => e.UpdatedAt).HasDatabaseName("IX_LocalFiscalDocuments_UpdatedAt");
            entity.HasIndex(e => e.Status).HasDatabaseName("IX_LocalFiscalDocuments_Status");
        });

        modelBuilder.Entity<SyncCheckpoint>(entity =>
        {
            entity.HasKey(e => e.Key);
        });

        modelBuilder.Entity<LocalSession>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.UserId).HasDatabaseName("IX_LocalSessions_UserId");
            entity.HasIndex(e => e.ExpiresAt).HasDatabaseName("IX_LocalSessions_ExpiresAt");
        });

    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this is safe to call on
    /// every startup before opening the database file.
    /// </summary>
    public static string GetDatabasePath()
    {
        Directory.CreateDirectory(AppPaths.RoamingRoot);
        return AppPaths.DatabaseFile;
    }
}
