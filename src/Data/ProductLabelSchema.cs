using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace IxveRo.Data;

/// <summary>
/// Migration altyapısı eklenmeden önce oluşmuş yerel veritabanları da ürün
/// etiket alanlarını kaybetmesin diye idempotent bir yükseltme uygular.
/// </summary>
public static class ProductLabelSchema
{
    public const string MigrationId = "20261009_ProductLabelFields";

    public static void Apply(PelvaZaDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        // Remembers whether the connection was closed, so the finally block restores the caller's
        // state rather than closing a connection still in use elsewhere.
        bool shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose) connection.Open();

        try
        {
            Execute(connection, "CREATE TABLE IF NOT EXISTS \"SchemaMigrations\" (\r\n    \"Id\" TEXT NOT NULL CONSTRAINT \"PK_SchemaMigrations\" PRIMARY KEY,\r\n    \"AppliedAt\" TEXT NOT NULL\r\n);");

            var columns = new[]
            {
                ("Description", "TEXT NULL"),
                ("Origin", "TEXT NULL"),
                ("ProductCode", "TEXT NULL"),
                ("NetQuantity", "TEXT NULL"),
                ("MeasureUnit", "TEXT NULL"),
                ("PriceChangedAt", "TEXT NULL")
            };

            foreach (var (name, type) in columns)
            {
                // SQLite has no ADD COLUMN IF NOT EXISTS, so each column is checked first;
                // otherwise a rerun would fail with a duplicate column error.
                if (!ColumnExists(connection, name))
                    Execute(connection, $"ALTER TABLE \"Products\" ADD COLUMN \"{name}\" {type}");
            }

            // Must run after the column loop, since ProductCode may only now exist; rows with null
            // or empty codes are excluded, so many products may lack a code while non-empty codes
            // stay unique.
            Execute(connection, "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Products_ProductCode\"\r\nON \"Products\" (\"ProductCode\")\r\nWHERE \"ProductCode\" IS NOT NULL AND \"ProductCode\" <> '';");

            if (!MigrationApplied(connection))
            {
                using var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO \"SchemaMigrations\" (\"Id\", \"AppliedAt\") VALUES (@id, @at)";
                Add(command, "@id", MigrationId);
                // Round-trip "o" format in invariant culture keeps the stored time sortable and
                // independent of the device locale.
                Add(command, "@at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }
        finally
        {
            if (shouldClose) connection.Close();
        }
    }

    private static bool ColumnExists(System.Data.Common.DbConnection connection, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM pragma_table_info('Products') WHERE name = @name";
        Add(command, "@name", name);
        return command.ExecuteScalar() != null;
    }

    private static bool MigrationApplied(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM \"SchemaMigrations\" WHERE \"Id\" = @id";
        Add(command, "@id", MigrationId);
        return command.ExecuteScalar() != null;
    }

    private static void Execute(System.Data.Common.DbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static void Add(System.Data.Common.DbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
