/*
 * Keeps a local cache of quick-menu groups and their product ids in the QuickMenuGroups and
 * QuickMenuItems tables, using raw SQL on the context's connection instead of tracked entities.
 * Replace and Clear write inside a transaction and delete items before groups, while HasGroups and
 * Load read through Open, which opens the shared connection when it is still closed. Items link to
 * their group only by the CloudGroupId text.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using IxveRo.Data;

namespace IxveRo.Services.Cloud;

/// <summary>
/// One cached group as Load returns it; ProductCloudIds holds product ids in the item SortOrder
/// stored by Replace.
/// </summary>
public sealed class QuickMenuGroupRow
{
    public string CloudGroupId { get; init; } = "";
    public string Name { get; init; } = "";
    public int SortOrder { get; init; }
    public List<string> ProductCloudIds { get; init; } = [];
}

/// <summary>
/// Hızlı menünün lokal önbelleği (QuickMenuGroups/QuickMenuItems), ham SQL ile okunur
/// ve yazılır. Veri, sonraki eşitlemede üzerine yazılır.
/// </summary>
public static class CloudQuickMenuStore
{
    /// <summary>
    /// Önbellekte en az bir grup olup olmadığını döndürür.
    /// </summary>
    public static bool HasGroups(PelvaZaDbContext db)
    {
        // Open is needed because a raw command runs on the context's connection, which may not be
        // open yet.
        using var command = Open(db).CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM \"QuickMenuGroups\"";
        // ExecuteScalar returns an object whose numeric type depends on the provider, so Convert
        // handles it whatever type it is.
        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    public static List<QuickMenuGroupRow> Load(PelvaZaDbContext db)
    {
        var connection = Open(db);
        var groups = new List<QuickMenuGroupRow>();

        using (var command = connection.CreateCommand())
        {
            // Groups are read first so that items can be attached to them, and Name breaks ties
            // between groups with equal SortOrder.
            command.CommandText = "SELECT \"CloudGroupId\", \"Name\", \"SortOrder\" FROM \"QuickMenuGroups\" ORDER BY \"SortOrder\", \"Name\"";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                groups.Add(new QuickMenuGroupRow
                {
                    CloudGroupId = reader.GetString(0),
                    Name = reader.GetString(1),
                    SortOrder = reader.GetInt32(2),
                });
            }
        }

        // The second reader starts only after the first is disposed at the end of the previous
        // block, so only one reader is open on the connection at a time.
        using (var command = connection.CreateCommand())
        {
            // Items come in SortOrder across all groups, and Replace numbers items from 0 within
            // each group, so appending in this order keeps each group's product order.
            command.CommandText = "SELECT \"CloudGroupId\", \"CloudProductId\" FROM \"QuickMenuItems\" ORDER BY \"SortOrder\"";
            using var reader = command.ExecuteReader();
            // The lookup ignores letter case, so an item still attaches when its group id differs
            // from the group row only in case.
            var byId = groups.ToDictionary(g => g.CloudGroupId, StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                var groupId = reader.GetString(0);
                // Items whose group id matches no loaded group are dropped.
                if (byId.TryGetValue(groupId, out var group))
                    group.ProductCloudIds.Add(reader.GetString(1));
            }
        }

        return groups;
    }

    /// <summary>
    /// Önbelleği gelen grupların tam görüntüsüyle değiştirir: hepsi silinir ve yeniden
    /// eklenir. Kimliği ya da adı boş gruplar atlanır; bir gruptaki yinelenen ürün
    /// kimlikleri tek kez eklenir.
    /// </summary>
    public static void Replace(PelvaZaDbContext db, IReadOnlyList<OmniQuickMenuGroupDto> groups)
    {
        // If anything throws before Commit, disposing the uncommitted transaction rolls it back
        // and the previous cache stays.
        using var tx = db.Database.BeginTransaction();
        // Items are deleted before groups, so no item row is left pointing at a deleted group
        // between the two statements.
        db.Database.ExecuteSqlRaw("DELETE FROM \"QuickMenuItems\"");
        db.Database.ExecuteSqlRaw("DELETE FROM \"QuickMenuGroups\"");

        // This only sets insertion order, because Load sorts the rows again when it reads them.
        foreach (var group in groups.OrderBy(g => g.Sort).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (group.Id == Guid.Empty || string.IsNullOrWhiteSpace(group.Name))
                continue;
            var groupId = group.Id.ToString("D");
            var name = group.Name.Trim();
            var sort = group.Sort;
            // ExecuteSqlInterpolated sends the interpolated values as parameters, not as text
            // inside the SQL.
            db.Database.ExecuteSqlInterpolated($"INSERT INTO \"QuickMenuGroups\" (\"CloudGroupId\", \"Name\", \"SortOrder\") VALUES ({groupId}, {name}, {sort})");

            var position = 0;
            // Distinct keeps the first occurrence, so ids [A, B, A] store A at 0 and B at 1.
            foreach (var productId in group.ProductIds.Where(id => id != Guid.Empty).Distinct())
            {
                var productKey = productId.ToString("D");
                var itemSort = position++;
                db.Database.ExecuteSqlInterpolated($"INSERT INTO \"QuickMenuItems\" (\"CloudGroupId\", \"CloudProductId\", \"SortOrder\") VALUES ({groupId}, {productKey}, {itemSort})");
            }
        }

        tx.Commit();
    }

    /// <summary>
    /// Önbellekteki tüm grupları ve öğeleri siler.
    /// </summary>
    public static void Clear(PelvaZaDbContext db)
    {
        using var tx = db.Database.BeginTransaction();
        db.Database.ExecuteSqlRaw("DELETE FROM \"QuickMenuItems\"");
        db.Database.ExecuteSqlRaw("DELETE FROM \"QuickMenuGroups\"");
        tx.Commit();
    }

    private static DbConnection Open(PelvaZaDbContext db)
    {
        // GetDbConnection returns the context's own connection, so callers use it but do not
        // dispose it.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            connection.Open();
        return connection;
    }
}
