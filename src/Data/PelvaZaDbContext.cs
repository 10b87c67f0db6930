using Microsoft.EntityFrameworkCore;
using IxveRo.Models;
using IxveRo.Services.Cloud;

// PelvaZaDbContext.cs - Veritabanı bağlantısı ve tablo yolları

namespace IxveRo.Data;

/// <summary>
/// EF Core context for the local SQLite store. Saves go through StampNewCloudPending, so sync flags
/// are set on every save path.
/// </summary>
public class PelvaZaDbContext : DbContext
{
    public DbSet<Product> Products { get; set; }
    public DbSet<ProductGroup> ProductGroups { get; set; }
    public DbSet<Customer> Customers { get; set; }
    public DbSet<AppUser> AppUsers { get; set; }
    public DbSet<Sale> Sales { get; set; }
    public DbSet<SaleItem> SaleItems { get; set; }

    // Vardiya tablosu
    public DbSet<Shift> Shifts { get; set; }

    public PelvaZaDbContext(DbContextOptions<PelvaZaDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Toplu veri aktarımı yapılırken true olmalı — aktarılan kayıtlar bulut SyncWorker'ı
    /// tarafından otomatik olarak yeniden gönderilmesin diye otomatik "Pending" işaretleme durur.
    /// </summary>
    public bool SuppressCloudPendingStamp { get; set; }

    public Microsoft.EntityFrameworkCore.DbSet<Bank> Banks { get; set; }

    /// <summary>
    /// Ürün stok hareketleri (alış/satış/iade/sayım).
    /// </summary>
    public DbSet<StockMovement> StockMovements { get; set; }

    /// <summary>
    /// Cari tahsilat/ödeme kayıtları.
    /// </summary>
    public DbSet<CustomerCollection> CustomerCollections { get; set; }

    /// <summary>Cari hareketleri.</summary>
    public DbSet<CustomerMovement> CustomerMovements { get; set; }

    /// <summary>Terazi etiket okuma ayarları (yerel — bulutla senkronize edilmez).</summary>
    public DbSet<ScaleBrandSetting> ScaleBrandSettings { get; set; }

    /// <summary>Cihazda bulunan POS operatörü/kasiyer profilleri.</summary>
    public DbSet<PosOperator> PosOperators { get; set; }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Stamping must run before base save so the assigned values are part of the same
        // INSERT/UPDATE.
        StampNewCloudPending();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampNewCloudPending();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Sales always get a LocalSaleId, even when cloud sync is off or suppressed. The later Pending
    /// and tenant stamping is skipped in those cases.
    /// </summary>
    private void StampNewCloudPending()
    {
        // Materialized once and reused by both sale loops, so the Added states checked are the
        // ones from before this save.
        var saleEntries = ChangeTracker.Entries<Sale>().ToList();

        // Sunucu üzerinden birden fazla POS cihazından okunabilsin diye
        // cihaza/istemciye bağımlı, server tarafından tahmin edilemeyen
        // benzersiz bir POS fiş Numarası (LocalSaleId)
        // tüm cihazlar arasında çakışmadan korunur.
        foreach (var entry in saleEntries)
        {
            // A caller-supplied LocalSaleId is kept as is. Only blank or whitespace ids are
            // replaced.
            if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(entry.Entity.LocalSaleId))
            {
                // The N format gives 32 hex digits, so the id is 8 + 32 = 40 characters, within
                // the 80-character column limit.
                entry.Entity.LocalSaleId = $"melvotro-{Guid.NewGuid():N}";
            }
        }

        // Everything below is skipped during bulk imports or when sync is off, so those rows keep
        // whatever status they arrived with.
        if (SuppressCloudPendingStamp || !CloudSyncSettingsStore.IsEnabled) return;

        var currentFirmaId = CloudSyncSettingsStore.GetFirmaId();
        foreach (var entry in saleEntries)
        {
            // Sales are only stamped on insert. Later edits to a sale are not re-flagged here,
            // unlike customers, products and groups.
            if (entry.State != EntityState.Added) continue;

            if (string.IsNullOrWhiteSpace(entry.Entity.CloudSyncStatus))
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }

            // Sunucu tarafında, hangi tenantın verisi olduğu daha fazla
            // olmadan cihaz Id'si ile hem de JWT authenticated tenant ile
            // kesin olarak doğrulanabilsin diye TenantFirmaId damgalanır.
            if (string.IsNullOrWhiteSpace(entry.Entity.TenantFirmaId) && !string.IsNullOrWhiteSpace(currentFirmaId))
            {
                // An empty stored firm id leaves TenantFirmaId untouched rather than writing a
                // blank value.
                entry.Entity.TenantFirmaId = currentFirmaId;
            }
        }

        // Collections, like sales, are flagged only when added.
        foreach (var entry in ChangeTracker.Entries<CustomerCollection>().ToList())
        {
            if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(entry.Entity.CloudSyncStatus))
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
        }

        foreach (var entry in ChangeTracker.Entries<Customer>().ToList())
        {
            if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(entry.Entity.CloudSyncStatus))
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
            else if (entry.State == EntityState.Modified && entry.Entity.CloudSyncStatus != "Pending" && entry.Entity.CloudSyncStatus != "Failed")
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
        }

        foreach (var entry in ChangeTracker.Entries<Product>().ToList())
        {
            if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(entry.Entity.CloudSyncStatus))
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
            else if (entry.State == EntityState.Modified && entry.Entity.CloudSyncStatus != "Pending" && entry.Entity.CloudSyncStatus != "Failed")
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
        }

        // Ürün Grupları (Kategorileri) de aynı şekilde otomatik olarak
        // buluta gönderilmesi için işaretlemeleri burada yapılır.
        foreach (var entry in ChangeTracker.Entries<ProductGroup>().ToList())
        {
            if (entry.State == EntityState.Added && string.IsNullOrWhiteSpace(entry.Entity.CloudSyncStatus))
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
            else if (entry.State == EntityState.Modified && entry.Entity.CloudSyncStatus != "Pending" && entry.Entity.CloudSyncStatus != "Failed")
            {
                entry.Entity.CloudSyncStatus = "Pending";
            }
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Indexes declared here only reach the database through schema creation. Existing
        // databases rely on the Schema classes.
        base.OnModelCreating(modelBuilder);

        // Product tablosundaki Barcode benzersiz olmalı
        modelBuilder.Entity<Product>()
            .HasIndex(p => p.Barcode)
            .IsUnique();

        modelBuilder.Entity<Product>()
            .HasIndex(p => p.CloudProductId);

        modelBuilder.Entity<ProductGroup>()
            .HasIndex(p => p.CloudCategoryId);

        // Aynı sunucu kaydının iki kez yerelde kopyalanmasını engellemek için
        modelBuilder.Entity<Customer>()
            .HasIndex(c => c.CloudCariId);

        // POS fiş numarası cihazlar arasında çakışmamalıdır
        modelBuilder.Entity<Sale>()
            .Property(s => s.LocalSaleId)
            .HasMaxLength(80);

        modelBuilder.Entity<Sale>()
            .Property(s => s.TenantFirmaId)
            .HasMaxLength(80);

        // A unique index means a duplicate LocalSaleId fails the save instead of creating a second
        // receipt.
        modelBuilder.Entity<Sale>()
            .HasIndex(s => s.LocalSaleId)
            .IsUnique();

        modelBuilder.Entity<Sale>()
            .HasIndex(s => s.CloudSyncStatus);

        // OperationKey is unique, so replaying the same stock operation is rejected at insert.
        modelBuilder.Entity<StockMovement>()
            .HasIndex(m => m.OperationKey)
            .IsUnique();

        // Rapor sorguları Date aralığına göre filtreliyor —
        // index yoksa her rapor yüklemesi tüm satış kayıtlarını tarıyordu.
        modelBuilder.Entity<Sale>()
            .HasIndex(s => s.Date);

        // Customer silindiğinde ona bağlı satışların CustomerId'si null yapılır (SET NULL)
        modelBuilder.Entity<Sale>()
            .HasOne(s => s.Customer)
            .WithMany()
            .HasForeignKey(s => s.CustomerId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<CustomerCollection>()
            .HasIndex(c => c.CollectionId)
            .IsUnique();

        modelBuilder.Entity<CustomerCollection>()
            .HasIndex(c => c.HuginDocumentId);

        modelBuilder.Entity<CustomerCollection>()
            .HasIndex(c => new { c.CustomerId, c.Date });

        // Restrict blocks deleting a customer who still has collection records, unlike sales,
        // which are detached with SET NULL.
        modelBuilder.Entity<CustomerCollection>()
            .HasOne(c => c.Customer)
            .WithMany()
            .HasForeignKey(c => c.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<PosOperator>()
            .HasIndex(o => new { o.TenantId, o.FirmaId });

        modelBuilder.Entity<PosOperator>()
            .HasIndex(o => o.CloudPersonelId);

        // Varsayılan bankalar
        modelBuilder.Entity<Bank>().HasData(
            new Bank { Id = 1, Name = "Ziraat POS", IsActive = true },
            new Bank { Id = 2, Name = "Garanti POS", IsActive = true },
            new Bank { Id = 3, Name = "Akbank POS", IsActive = true },
            new Bank { Id = 4, Name = "YapıKredi POS", IsActive = true }
        );
    }
}
