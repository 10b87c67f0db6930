/*
 * Brings older SQLite databases up to the current schema on each start without using migrations.
 * Apply opens the context's connection if it is not already open, creates the quick-menu and
 * operator tables with IF NOT EXISTS, then adds each listed column only where its table exists and
 * the column is missing, and finally creates indexes only on tables that exist. Every step is
 * guarded, so a second run changes nothing. Table and column checks come from
 * DatabaseInitializationService, and the connection is closed again only if Apply opened it.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace IxveRo.Data;

/// <summary>
/// Bulut senkron alanlarını, hızlı menü önbelleğini ve PosOperators tablosunu eski yerel
/// veritabanlarına idempotent biçimde ekler. Her başlatmada güvenle çalışır.
/// </summary>
public static class CloudSyncSchema
{
    // (tablo, kolon, tip) — yalnızca başka bir adımın eklemediği kolonlar.
    private static readonly (string Table, string Column, string Type)[] Columns =
    {
        ("Sales", "CloudSaleId", "TEXT NULL"),
        ("Sales", "CloudDocumentNo", "TEXT NULL"),
        ("Sales", "CloudSyncStatus", "TEXT NULL"),
        ("Sales", "CloudSyncedAt", "TEXT NULL"),
        ("Sales", "CloudSyncError", "TEXT NULL"),
        ("Sales", "LocalSaleId", "TEXT NULL"),
        ("Sales", "TenantFirmaId", "TEXT NULL"),
        ("Sales", "CashierName", "TEXT NULL"),
        ("Sales", "PersonnelCloudId", "TEXT NULL"),
        ("Sales", "DiscountTotal", "TEXT NOT NULL DEFAULT '0'"),
        ("Sales", "IsCancelled", "INTEGER NOT NULL DEFAULT 0"),
        ("Sales", "IsReturn", "INTEGER NOT NULL DEFAULT 0"),
        ("Sales", "CloudReturnId", "TEXT NULL"),
        ("Sales", "CloudReturnStatus", "TEXT NULL"),
        ("SaleItems", "VatRate", "TEXT NULL"),
        ("SaleItems", "DiscountAmount", "TEXT NOT NULL DEFAULT '0'"),
        ("CustomerCollections", "CloudPaymentId", "TEXT NULL"),
        ("CustomerCollections", "CloudSyncStatus", "TEXT NULL"),
        ("CustomerCollections", "CloudSyncedAt", "TEXT NULL"),
        ("CustomerCollections", "CloudSyncError", "TEXT NULL"),
        ("Customers", "CariKodu", "TEXT NULL"),
        ("Customers", "CloudCariId", "TEXT NULL"),
        ("Customers", "CloudSyncStatus", "TEXT NULL"),
        ("Customers", "CloudSyncedAt", "TEXT NULL"),
        ("Customers", "UpdatedAt", "TEXT NULL"),
        ("ProductGroups", "ShowInQuickMenu", "INTEGER NOT NULL DEFAULT 0"),
        ("ProductGroups", "CloudCategoryId", "TEXT NULL"),
        ("ProductGroups", "CloudSyncStatus", "TEXT NULL"),
        ("ProductGroups", "CloudSyncedAt", "TEXT NULL"),
        ("ProductGroups", "UpdatedAt", "TEXT NULL"),
        ("Products", "SalePrice2", "TEXT NULL"),
        ("Products", "SalePrice3", "TEXT NULL"),
        ("Products", "ShowInQuickMenu", "INTEGER NOT NULL DEFAULT 0"),
        ("Products", "CloudProductId", "TEXT NULL"),
        ("Products", "CloudSyncStatus", "TEXT NULL"),
        ("Products", "CloudSyncedAt", "TEXT NULL"),
        ("Products", "UpdatedAt", "TEXT NULL"),
        ("Products", "CatalogSnapshotGen", "INTEGER NOT NULL DEFAULT 0"),
    };

    /// <summary>
    /// The order matters: tables first, then columns, then indexes, because the Sales indexes use
    /// LocalSaleId and CloudSyncStatus, which the column loop may have only just added.
    /// </summary>
    public static void Apply(PelvaZaDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        // Records whether the caller already had the connection open, so finally closes only a
        // connection Apply opened itself.
        bool shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose) connection.Open();

        try
        {
            // IF NOT EXISTS turns each CREATE into a no-op when the table already exists, so an
            // existing QuickMenu or PosOperators table is never altered here. Their columns are
            // not in the Columns list either.
            Execute(connection, """
                CREATE TABLE IF NOT EXISTS "QuickMenuGroups" (
                    "CloudGroupId" TEXT NOT NULL CONSTRAINT "PK_QuickMenuGroups" PRIMARY KEY,
                    "Name" TEXT NOT NULL,
                    "SortOrder" INTEGER NOT NULL DEFAULT 0
                );
                CREATE TABLE IF NOT EXISTS "QuickMenuItems" (
                    "CloudGroupId" TEXT NOT NULL,
                    "CloudProductId" TEXT NOT NULL,
                    "SortOrder" INTEGER NOT NULL DEFAULT 0,
                    CONSTRAINT "PK_QuickMenuItems" PRIMARY KEY ("CloudGroupId", "CloudProductId")
                );
                CREATE TABLE IF NOT EXISTS "PosOperators" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_PosOperators" PRIMARY KEY AUTOINCREMENT,
                    "Login" TEXT NOT NULL,
                    "UserCode" TEXT NULL,
                    "PinHash" TEXT NOT NULL,
                    "DisplayName" TEXT NOT NULL,
                    "Pin" TEXT NULL,
                    "CloudPersonelId" TEXT NULL,
                    "CloudKullaniciId" TEXT NULL,
                    "YetkiGrubuAdi" TEXT NULL,
                    "Rol" TEXT NOT NULL,
                    "TenantId" TEXT NULL,
                    "FirmaId" TEXT NULL,
                    "AllowDesktopLogin" INTEGER NOT NULL,
                    "IsActive" INTEGER NOT NULL,
                    "IsDeleted" INTEGER NOT NULL,
                    "IsCloudUser" INTEGER NOT NULL,
                    "PermissionsJson" TEXT NULL,
                    "BranchId" TEXT NULL,
                    "BranchName" TEXT NULL,
                    "LastSyncAt" TEXT NULL,
                    "CreatedAt" TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS "IX_PosOperators_TenantId_FirmaId" ON "PosOperators" ("TenantId", "FirmaId");
                CREATE INDEX IF NOT EXISTS "IX_PosOperators_CloudPersonelId" ON "PosOperators" ("CloudPersonelId");
                """);

            // Tablo henüz yoksa (ör. eski DDL sonra oluşturacak) kolon ekleme atlanır.
            foreach (var (table, column, type) in Columns)
            {
                // SQLite can add a NOT NULL column to a table that already has rows only if the
                // column has a DEFAULT. Every NOT NULL entry in Columns carries one, and a new
                // entry without a default would throw here on such tables.
                if (DatabaseInitializationService.TableExists(connection, table)
                    && !DatabaseInitializationService.ColumnExists(connection, table, column))
                    Execute(connection, $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {type}");
            }

            // Existing rows get NULL in the new LocalSaleId column, and a SQLite unique index
            // accepts any number of NULLs. Duplicate non-null values would make this statement
            // throw, and the finally block would still close the connection.
            IndexIfTable(connection, "Sales", "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Sales_LocalSaleId\" ON \"Sales\" (\"LocalSaleId\");");
            IndexIfTable(connection, "Sales", "CREATE INDEX IF NOT EXISTS \"IX_Sales_CloudSyncStatus\" ON \"Sales\" (\"CloudSyncStatus\");");
            IndexIfTable(connection, "Products", "CREATE INDEX IF NOT EXISTS \"IX_Products_CloudProductId\" ON \"Products\" (\"CloudProductId\");");
            IndexIfTable(connection, "ProductGroups", "CREATE INDEX IF NOT EXISTS \"IX_ProductGroups_CloudCategoryId\" ON \"ProductGroups\" (\"CloudCategoryId\");");
            IndexIfTable(connection, "Customers", "CREATE INDEX IF NOT EXISTS \"IX_Customers_CloudCariId\" ON \"Customers\" (\"CloudCariId\");");
        }
        finally
        {
            if (shouldClose) connection.Close();
        }
    }

    /// <summary>
    /// Skips the statement when the table is missing, because CREATE INDEX on a missing table
    /// throws.
    /// </summary>
    private static void IndexIfTable(DbConnection connection, string table, string sql)
    {
        if (DatabaseInitializationService.TableExists(connection, table))
            Execute(connection, sql);
    }

    /// <summary>
    /// Each statement gets its own disposed command, and no transaction wraps them. If one throws,
    /// the statements before it stay applied and the exception reaches Apply's caller.
    /// </summary>
    private static void Execute(DbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
