/*
 * Creates the ScaleBrandSettings table and its IsActive index on the context's SQLite connection
 * when they are missing, using IF NOT EXISTS so the call can repeat on every start without error.
 * An existing table is left untouched, so columns later added to this statement do not reach
 * databases that already have it.
 */
using Microsoft.EntityFrameworkCore;

namespace IxveRo.Data;

/// <summary>
/// EnsureCreated() zaten var olan bir yerel veritabanını yükseltmiyor —
/// ScaleBrandSetting tablosu eklendikten sonra eski kurulumlarda
/// "no such table" hatası alınmasın diye idempotent biçimde garanti ediyoruz.
/// </summary>
public static class ScaleSettingsSchema
{
    public static void Apply(PelvaZaDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        // Records ownership of the open, so the finally block closes only a connection this method
        // opened.
        bool openedHere = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
            openedHere = true;
        }

        try
        {
            // CheckDigitEnabled and IsActive are INTEGER columns holding 0 or 1, and AUTOINCREMENT
            // keeps Id values from being reused after deletions.
            Execute(connection,
                """
                CREATE TABLE IF NOT EXISTS "ScaleBrandSettings" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_ScaleBrandSettings" PRIMARY KEY AUTOINCREMENT,
                    "BrandName" TEXT NOT NULL,
                    "BarcodeType" TEXT NOT NULL,
                    "Prefix" TEXT NOT NULL,
                    "ProductCodeStart" INTEGER NOT NULL,
                    "ProductCodeLength" INTEGER NOT NULL,
                    "ValueStart" INTEGER NOT NULL,
                    "ValueLength" INTEGER NOT NULL,
                    "ValueType" INTEGER NOT NULL,
                    "Divisor" TEXT NOT NULL,
                    "CheckDigitEnabled" INTEGER NOT NULL,
                    "IsActive" INTEGER NOT NULL,
                    "SampleBarcode" TEXT NULL,
                    "CreatedAt" TEXT NOT NULL,
                    "UpdatedAt" TEXT NULL
                );
                """);

            Execute(connection,
                """
                CREATE INDEX IF NOT EXISTS "IX_ScaleBrandSettings_IsActive"
                ON "ScaleBrandSettings" ("IsActive");
                """);
        }
        finally
        {
            if (openedHere) connection.Close();
        }
    }

    private static void Execute(System.Data.IDbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
