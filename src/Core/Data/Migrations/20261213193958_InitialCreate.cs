/*
 * Builds the first schema of the local database: Up creates eleven tables and then their indexes,
 * and Down drops the same eleven tables. Column types are SQLite type names, so bool, int and long
 * columns become INTEGER, while string, Guid, DateTime and decimal columns are all TEXT. No
 * foreign keys are declared, so ids such as ProductId, CategoryId or StoreId that point at other
 * tables are plain columns, and the database does not keep them consistent. Beyond the primary
 * keys, uniqueness comes only from three unique indexes: barcode code per store, SKU per store,
 * and user email.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brilalin.LordaZo.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Small key/value table. Key is the primary key, so each key holds a single Value of
            // at most 64 characters, and inserting a key that already exists fails instead of
            // adding a second row.
            migrationBuilder.CreateTable(
                name: "DeviceIdentities",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceIdentities", x => x.Key);
                });

            // One row per barcode. ProductId is required, while VariationId and VariantId are
            // optional, so a barcode can point at a whole product or narrow it to one variation or
            // variant. There is no foreign key, so the database does not remove these rows when
            // their product goes away.
            migrationBuilder.CreateTable(
                name: "LocalBarcodes",
                columns: table => new
                {
                    BarcodeId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    ProductId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    VariationId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    VariantId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is BarcodeId, not Code. The rule that a code appears only once per
                    // store comes from the unique StoreId and Code index created further down.
                    table.PrimaryKey("PK_LocalBarcodes", x => x.BarcodeId);
                });

            // Categories tagged with a StoreId. UpdatedAt and SortOrder are required,
            // ImageCachePath is optional, and IsActive gets its own index below.
            migrationBuilder.CreateTable(
                name: "LocalCategories",
                columns: table => new
                {
                    CategoryId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ImageCachePath = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalCategories", x => x.CategoryId);
                });

            // Local event log. Payload is unbounded TEXT holding serialized JSON, which is how
            // SyncReconciliation.BuildRemoteCancelEvent fills it. A non-null SyncedAt marks an
            // event as synced; that method sets it at creation, so a mirrored cancellation is not
            // pushed back. RetryCount and LastRetryAt drive SyncPushBatch.IsReady. With a null
            // LastRetryAt the event is ready at once; otherwise it waits 15 s, doubled for each
            // retry. For example, RetryCount 3 with LastRetryAt 12:00:00 becomes ready at
            // 12:02:00. From RetryCount 5 the wait would be 480 s, so it is capped at 300 s.
            migrationBuilder.CreateTable(
                name: "LocalEvents",
                columns: table => new
                {
                    EventId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    CashRegisterId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastRetryAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    RejectionStatus = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    RejectionReason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    DeviceInstallId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    DeviceSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    LeaderPin = table.Column<string>(type: "TEXT", maxLength: 6, nullable: true)
                },
                constraints: table =>
                {
                    // EventId is the primary key, so storing the same event id twice fails.
                    // BuildRemoteCancelEvent takes its eventId from the caller, so the caller has
                    // to supply a new one each time.
                    table.PrimaryKey("PK_LocalEvents", x => x.EventId);
                });

            // Fiscal document state for a sale. Status and EmissionType are required strings of up
            // to 30 characters. Number, Series, AccessKey, ProtocolNumber and the Authorized and
            // Cancelled timestamps are all nullable, so a row can hold a Status with none of them
            // filled.
            migrationBuilder.CreateTable(
                name: "LocalFiscalDocuments",
                columns: table => new
                {
                    OrderId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    FiscalDocumentId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    EmissionType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: true),
                    Series = table.Column<int>(type: "INTEGER", nullable: true),
                    AccessKey = table.Column<string>(type: "TEXT", maxLength: 44, nullable: true),
                    ProtocolNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    QrCodeContent = table.Column<string>(type: "TEXT", nullable: true),
                    ConsultationUrl = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    AuthorizedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    LastErrorMessage = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is OrderId, not FiscalDocumentId, so each order has at most one row
                    // here. A later document for the same order has to replace that row, and
                    // FiscalDocumentId itself has no index or uniqueness.
                    table.PrimaryKey("PK_LocalFiscalDocuments", x => x.OrderId);
                });

            // Payment methods for a store, optionally tied to one terminal through the nullable
            // PosTerminalId. Type is an integer column. Fee is a decimal stored as TEXT, which
            // keeps its exact digits instead of turning it into a floating-point REAL.
            migrationBuilder.CreateTable(
                name: "LocalPaymentMethods",
                columns: table => new
                {
                    PaymentMethodId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    PosTerminalId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Brand = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Acquirer = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Fee = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReceiveDays = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalPaymentMethods", x => x.PaymentMethodId);
                });

            // Product snapshot per store. ProductDataJson is a required, unbounded TEXT column, so
            // every row needs a string there. HasVariations and HasAddons are booleans stored as 0
            // or 1, and CategoryId is nullable, so a product may have no category.
            migrationBuilder.CreateTable(
                name: "LocalProducts",
                columns: table => new
                {
                    ProductId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Sku = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    BasePrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    ProductType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CategoryId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    HasVariations = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasAddons = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImageCachePath = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ProductDataJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalProducts", x => x.ProductId);
                });

            // Login sessions. Id is a Guid stored as TEXT, unlike the string ids of the other
            // tables. Each session records IsOffline, Exchanged and a non-null
            // OfflineCredentialVersion, while LocalUsers holds that version as nullable.
            migrationBuilder.CreateTable(
                name: "LocalSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    TerminalId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    IssuedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsOffline = table.Column<bool>(type: "INTEGER", nullable: false),
                    Exchanged = table.Column<bool>(type: "INTEGER", nullable: false),
                    OfflineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalSessions", x => x.Id);
                });

            // Store record with optional fiscal data (Cnpj, IE, legal name and address parts), a
            // nullable integer FiscalEmissionMode and a required IsFiscalActive flag. The leader
            // PIN is held as LeaderPinHash (up to 128 characters) plus LeaderPinSalt (up to 64),
            // and both are nullable.
            migrationBuilder.CreateTable(
                name: "LocalStores",
                columns: table => new
                {
                    StoreId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Cnpj = table.Column<string>(type: "TEXT", maxLength: 14, nullable: true),
                    FiscalEmissionMode = table.Column<int>(type: "INTEGER", nullable: true),
                    IsFiscalActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LegalName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IE = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    FiscalStreet = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    FiscalNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    FiscalNeighborhood = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FiscalCity = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FiscalUF = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    FiscalZipCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LeaderPinHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    LeaderPinSalt = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalStores", x => x.StoreId);
                });

            // Local copies of users. OfflineCredentialHash and OfflineCredentialVersion are
            // nullable, while OfflineLoginEnabled is a required flag, so a user row can exist with
            // no offline credential at all.
            migrationBuilder.CreateTable(
                name: "LocalUsers",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    LastName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Role = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OfflineCredentialHash = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    OfflineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    OfflineLoginEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OfflinePasswordUpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalUsers", x => x.UserId);
                });

            // Checkpoint rows keyed by a Key of up to 100 characters. Each one holds a required
            // LastSyncTimestamp and DeviceId, with Metadata as optional unbounded text.
            migrationBuilder.CreateTable(
                name: "SyncCheckpoints",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    LastSyncTimestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Metadata = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncCheckpoints", x => x.Key);
                });

            // Non-unique, so many barcodes may share one ProductId. It serves lookups of all
            // barcodes of a product.
            migrationBuilder.CreateIndex(
                name: "IX_LocalBarcodes_ProductId",
                table: "LocalBarcodes",
                column: "ProductId");

            // Unique over the pair, in this order. Code 7891000 may exist once in store A and once
            // in store B, but a second 7891000 in store A makes the insert or update fail. Because
            // StoreId comes first, queries filtering by store alone can also use this index.
            migrationBuilder.CreateIndex(
                name: "IX_LocalBarcodes_StoreId_Code",
                table: "LocalBarcodes",
                columns: new[] { "StoreId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocalCategories_IsActive",
                table: "LocalCategories",
                column: "IsActive");

            // Composite index on AggregateType, then AggregateId. It matches lookups of one
            // aggregate's events, such as all events of one order, and a filter on AggregateType
            // alone can use its leading column.
            migrationBuilder.CreateIndex(
                name: "IX_LocalEvents_Aggregate",
                table: "LocalEvents",
                columns: new[] { "AggregateType", "AggregateId" });

            // Not unique, so two rows with the same DeviceInstallId and DeviceSequence are both
            // accepted. Both columns are nullable, so rows without them are indexed under null.
            migrationBuilder.CreateIndex(
                name: "IX_LocalEvents_DeviceSequence",
                table: "LocalEvents",
                columns: new[] { "DeviceInstallId", "DeviceSequence" });

            migrationBuilder.CreateIndex(
                name: "IX_LocalEvents_OccurredAt",
                table: "LocalEvents",
                column: "OccurredAt");

            migrationBuilder.CreateIndex(
                name: "IX_LocalEvents_StoreId",
                table: "LocalEvents",
                column: "StoreId");

            // Indexes SyncedAt, whose null or set value separates unsynced events from synced
            // ones, so pending events can be found without scanning the whole log.
            migrationBuilder.CreateIndex(
                name: "IX_LocalEvents_SyncedAt",
                table: "LocalEvents",
                column: "SyncedAt");

            // Status and UpdatedAt get separate single-column indexes, so fiscal documents can be
            // filtered by state or by time independently.
            migrationBuilder.CreateIndex(
                name: "IX_LocalFiscalDocuments_Status",
                table: "LocalFiscalDocuments",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_LocalFiscalDocuments_UpdatedAt",
                table: "LocalFiscalDocuments",
                column: "UpdatedAt");

            // The column order StoreId, PosTerminalId, Type matches a lookup of a store's methods
            // for one terminal and one type. Because PosTerminalId is nullable, methods with no
            // terminal sit under null in the middle column.
            migrationBuilder.CreateIndex(
                name: "IX_LocalPaymentMethods_Store_Terminal_Type",
                table: "LocalPaymentMethods",
                columns: new[] { "StoreId", "PosTerminalId", "Type" });

            migrationBuilder.CreateIndex(
                name: "IX_LocalPaymentMethods_StoreId",
                table: "LocalPaymentMethods",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalProducts_CategoryId",
                table: "LocalProducts",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalProducts_IsActive",
                table: "LocalProducts",
                column: "IsActive");

            // Unique on the pair. The same SKU can appear in two stores, but saving a second
            // product with an existing SKU in one store fails.
            migrationBuilder.CreateIndex(
                name: "IX_LocalProducts_Sku_StoreId",
                table: "LocalProducts",
                columns: new[] { "Sku", "StoreId" },
                unique: true);

            // Supports picking sessions by an ExpiresAt time range.
            migrationBuilder.CreateIndex(
                name: "IX_LocalSessions_ExpiresAt",
                table: "LocalSessions",
                column: "ExpiresAt");

            migrationBuilder.CreateIndex(
                name: "IX_LocalSessions_UserId",
                table: "LocalSessions",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalStores_IsActive",
                table: "LocalStores",
                column: "IsActive");

            // Unique across the whole table, so two users with the same Email cannot both be
            // stored. No collation is given here, so matching follows the database default.
            migrationBuilder.CreateIndex(
                name: "IX_LocalUsers_Email",
                table: "LocalUsers",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every table that Up created, which also removes their indexes and all local
            // data in them. With no foreign keys between the tables, the order of these drops does
            // not matter.
            migrationBuilder.DropTable(
                name: "DeviceIdentities");

            migrationBuilder.DropTable(
                name: "LocalBarcodes");

            migrationBuilder.DropTable(
                name: "LocalCategories");

            migrationBuilder.DropTable(
                name: "LocalEvents");

            migrationBuilder.DropTable(
                name: "LocalFiscalDocuments");

            migrationBuilder.DropTable(
                name: "LocalPaymentMethods");

            migrationBuilder.DropTable(
                name: "LocalProducts");

            migrationBuilder.DropTable(
                name: "LocalSessions");

            migrationBuilder.DropTable(
                name: "LocalStores");

            migrationBuilder.DropTable(
                name: "LocalUsers");

            migrationBuilder.DropTable(
                name: "SyncCheckpoints");
        }
    }
}
