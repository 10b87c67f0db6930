/*
 * Brings the local SQLite database to a usable schema once per service instance and records a
 * schema stamp in Preferences so later starts can skip most of the work. EnsureInitializedAsync
 * starts a single background run that takes one of two paths. The fast path runs when the stamp
 * matches SchemaStamp and the database file exists, or when a column and table probe shows that an
 * unstamped file is already current. The full path creates the EF model, applies the schema
 * helpers and legacy DDL, and seeds a default POS user. Both paths run the same column checks and
 * customer-movement reconciliation, so those must stay safe to repeat on every start. The
 * connection helpers open the context's connection only when it is closed, and close it only if
 * they opened it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using IxveRo.Models;
using IxveRo.Services;
using IxveRo.Services.Cloud;

namespace IxveRo.Data
{
    public class DatabaseInitializationService : IDatabaseInitializationService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<DatabaseInitializationService> _logger;
        /// <summary>
        /// This object does two jobs. It is the monitor for the synchronous lock that creates
        /// _initTask, and its WaitAsync gate serializes the body of the run itself.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        /// <summary>
        /// The cached run shared by all callers. It is only ever assigned, never cleared, so a run
        /// that throws leaves a faulted task that every later call gets back as is.
        /// </summary>
        private Task? _initTask;
        /// <summary>
        /// Volatile so that the unlocked check at the top of EnsureInitializedAsync sees the write
        /// made on the thread-pool thread.
        /// </summary>
        private volatile bool _isInitialized;

        // Cold-start: Bu sürüm kodu ile DB senkron edildiyse yalnız Preferences DB dosyası varken yazılır.
        public const int SchemaStamp = 7;
        /// <summary>
        /// Preferences key holding the last SchemaStamp written. Raising SchemaStamp makes a stored
        /// value such as 7 mismatch, so the next start must pass the probe or run the full path.
        /// </summary>
        private const string PrefSchemaStamp = "melvotro.db.schemaStamp";

        /// <summary>
        /// True once either path reaches its end. On the fast path this holds even when individual
        /// checks failed and were only logged.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Takes a scope factory instead of a context, so each initialization run creates and
        /// disposes its own scope.
        /// </summary>
        public DatabaseInitializationService(IServiceScopeFactory scopeFactory, ILogger<DatabaseInitializationService> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns a completed task once initialized; otherwise all concurrent and later callers
        /// share one task. Only the first caller inside the lock finds _initTask null and builds
        /// it.
        /// </summary>
        public Task EnsureInitializedAsync()
        {
            if (_isInitialized) return Task.CompletedTask;
            // The lock only guards the check-and-assign of _initTask. The database work itself
            // runs later inside the task, under the async gate.
            lock (_semaphore)
            {
                if (_initTask != null) return _initTask;
                // Task.Run moves the work off the caller's thread; the body then waits on the
                // semaphore before touching the database.
                _initTask = Task.Run(async () =>
                {
                    await _semaphore.WaitAsync();
                    try
                    {
                        if (_isInitialized) return;
                        var sw = System.Diagnostics.Stopwatch.StartNew();

                        // The stamp is trusted only when this file is present in the app data
                        // folder. A deleted file with a leftover stamp therefore takes the full
                        // path and never reaches the probe.
                        var dbFilePresent = File.Exists(Path.Combine(FileSystem.AppDataDirectory, "PelvaZa.db3"));
                        var stampedThisVersion =
                            Preferences.Default.Get(PrefSchemaStamp, 0) == SchemaStamp && dbFilePresent;

                        // The context comes from a fresh scope and is disposed when the run ends,
                        // whichever path returns.
                        using var scope = _scopeFactory.CreateScope();
                        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();

                        // An existing but unstamped file is probed for a fixed set of columns and
                        // tables. If all are found, the stamp is written now so the next start
                        // skips the probe. Example: stored stamp 6, file present, every probed
                        // item found, so 7 is written and the run continues on the fast path.
                        if (!stampedThisVersion && dbFilePresent && await ProbeExistingSchemaReadyAsync(db).ConfigureAwait(false))
                        {
                            Preferences.Default.Set(PrefSchemaStamp, SchemaStamp);
                            stampedThisVersion = true;
                            SalesPerf.LogRaw($"dbInitPhase probeStamp ms={sw.ElapsedMilliseconds}");
                        }

                        // Each step is wrapped on its own so that a failing check is logged as a
                        // warning and the rest still run. This path never calls EnsureCreatedAsync
                        // or the Apply helpers.
                        if (stampedThisVersion)
                        {
                            // WAL mode is requested again on every start; a failure only logs a
                            // warning.
                            try { await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;"); }
                            catch (Exception exPragma) { _logger.LogWarning(exPragma, "PRAGMA journal_mode=WAL (fast path)."); }
                            try { EnsureProductGroupShowImagesColumn(db); }
                            catch (Exception exPg) { _logger.LogWarning(exPg, "ShowProductImages kolon kontrolü (fast path)."); }
                            try { EnsureProductsAlternativeBarcodesColumn(db); }
                            catch (Exception exSb) { _logger.LogWarning(exSb, "AlternativeBarcodes kolon kontrolü (fast path)."); }
                            // The table check must come before the CustomerMovements column checks
                            // and the reconciliation, which all need the table to exist.
                            try { EnsureCustomerMovementsTable(db); }
                            catch (Exception exCm) { _logger.LogWarning(exCm, "CustomerMovements tablo kontrolü (fast path)."); }

                            try { EnsureCustomerCollectionsColumns(db); }
                            catch (Exception exCcFast) { _logger.LogWarning(exCcFast, "CustomerCollections kolon kontrolü (fast path)."); }

                            try { EnsureCustomerMovementsColumns(db); }
                            catch (Exception exCmFast) { _logger.LogWarning(exCmFast, "CustomerMovements kolon kontrolü (fast path)."); }

                            // Runs on every start, as on the full path. Repeating it on rows it
                            // has already handled leaves them as they are.
                            try { ReconcileDuplicateCustomerMovements(db); }
                            catch (Exception exCmRec) { _logger.LogWarning(exCmRec, "CustomerMovements uzlaştırma (fast path)."); }

                            _isInitialized = true;
                            SalesPerf.LogRaw($"dbInitPhase fastPath=1 ms={sw.ElapsedMilliseconds}");
                            _logger.LogInformation("PelvaZa DB fast-path hazır ({Ms}ms).", sw.ElapsedMilliseconds);
                            return;
                        }

                        _logger.LogInformation("PelvaZa veritabanı tam şema hazırlığı başlatılıyor...");
                        // EF creates tables from the model only when the database has no tables at
                        // all. On an existing database it does nothing, which is why the raw DDL
                        // below still adds missing tables and columns.
                        await db.Database.EnsureCreatedAsync();
                        SalesPerf.LogRaw($"dbInitPhase ensureCreated ms={sw.ElapsedMilliseconds}");

                        try { await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;"); }
                        catch (Exception ex) { _logger.LogWarning(ex, "PRAGMA journal_mode=WAL ayarlanamadı."); }

                        // Failures here are logged as errors but do not stop the run, so the stamp
                        // can still be written after one of these helpers fails.
                        try { ProductLabelSchema.Apply(db); } catch (Exception ex) { _logger.LogError(ex, "ProductLabelSchema.Apply"); }
                        try { CloudSyncSchema.Apply(db); } catch (Exception ex) { _logger.LogError(ex, "CloudSyncSchema.Apply"); }
                        try { ScaleSettingsSchema.Apply(db); } catch (Exception ex) { _logger.LogError(ex, "ScaleSettingsSchema.Apply"); }
                        SalesPerf.LogRaw($"dbInitPhase schemaApply ms={sw.ElapsedMilliseconds}");

                        // Unlike the fast path, these calls are not wrapped here. An exception
                        // escaping them reaches the outer catch, so the stamp is not written and
                        // the shared task faults.
                        await ApplyLegacyDdlAsync(db);
                        await EnsureDefaultPosUserAsync(db);

                        // Written only after every step above has returned. A full run that throws
                        // leaves the old stamp, so the next start repeats the full path.
                        Preferences.Default.Set(PrefSchemaStamp, SchemaStamp);

                        _isInitialized = true;
                        SalesPerf.LogRaw($"dbInitPhase fullDone ms={sw.ElapsedMilliseconds}");
                        _logger.LogInformation("PelvaZa veritabanı şema hazırlığı tamamlandı ({Ms}ms).", sw.ElapsedMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        // Logged and rethrown so that every awaiting caller sees the failure
                        // through the shared task.
                        _logger.LogError(ex, "Veritabanı başlatma işlemi sırasında kritik hata.");
                        throw;
                    }
                    finally
                    {
                        // Released in finally so the gate is freed on success, on an early return
                        // and on failure alike.
                        _semaphore.Release();
                    }
                });
                return _initTask;
            }
        }

        /// <summary>
        /// Adds the tables, indexes and columns that EnsureCreatedAsync does not add to an older
        /// database. The CREATE statements run first, so the tables exist before the column
        /// additions target them.
        /// </summary>
        private async Task ApplyLegacyDdlAsync(PelvaZaDbContext db)
        {
            // Every CREATE uses IF NOT EXISTS and is a no-op where the object exists. Foreign keys
            // name Customers and Products, which this list does not create; SQLite accepts a
            // REFERENCES clause whose parent table is not yet present. CashRegisterConfigs is
            // keyed by Brand, one row per brand. The HuginDocumentId unique index ignores NULL and
            // empty values, so such rows may repeat.
            var safeScripts = new[]
            {
                """
                CREATE TABLE IF NOT EXISTS "AppUsers" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_AppUsers" PRIMARY KEY AUTOINCREMENT,
                    "Username" TEXT NOT NULL,
                    "Password" TEXT NOT NULL,
                    "FullName" TEXT NOT NULL,
                    "Role" TEXT NOT NULL,
                    "IsActive" INTEGER NOT NULL,
                    "CreatedAt" TEXT NOT NULL
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS "Sales" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_Sales" PRIMARY KEY AUTOINCREMENT,
                    "Date" TEXT NOT NULL,
                    "TotalAmount" TEXT NOT NULL,
                    "TaxAmount" TEXT NOT NULL,
                    "PaymentMethod" INTEGER NOT NULL,
                    "CustomerId" INTEGER NULL,
                    "CashAmount" TEXT NULL,
                    "CreditCardAmount" TEXT NULL,
                    "HuginDocumentId" TEXT NULL,
                    "HuginReceiptNo" TEXT NULL,
                    CONSTRAINT "FK_Sales_Customers_CustomerId" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id")
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS "SaleItems" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_SaleItems" PRIMARY KEY AUTOINCREMENT,
                    "SaleId" INTEGER NOT NULL,
                    "ProductId" INTEGER NULL,
                    "ProductName" TEXT NOT NULL,
                    "Quantity" TEXT NOT NULL,
                    "UnitPrice" TEXT NOT NULL,
                    "TotalPrice" TEXT NOT NULL,
                    CONSTRAINT "FK_SaleItems_Products_ProductId" FOREIGN KEY ("ProductId") REFERENCES "Products" ("Id"),
                    CONSTRAINT "FK_SaleItems_Sales_SaleId" FOREIGN KEY ("SaleId") REFERENCES "Sales" ("Id") ON DELETE CASCADE
                );
                """,
                "CREATE INDEX IF NOT EXISTS \"IX_Sales_CustomerId\" ON \"Sales\" (\"CustomerId\");",
                "CREATE INDEX IF NOT EXISTS \"IX_SaleItems_ProductId\" ON \"SaleItems\" (\"ProductId\");",
                "CREATE INDEX IF NOT EXISTS \"IX_SaleItems_SaleId\" ON \"SaleItems\" (\"SaleId\");",
                "CREATE INDEX IF NOT EXISTS \"IX_Sales_Date\" ON \"Sales\" (\"Date\" DESC);",
                """
                CREATE TABLE IF NOT EXISTS "Shifts" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_Shifts" PRIMARY KEY AUTOINCREMENT,
                    "StartTime" TEXT NOT NULL,
                    "EndTime" TEXT NULL,
                    "IsActive" INTEGER NOT NULL,
                    "UserId" INTEGER NULL,
                    "TotalSales" TEXT NOT NULL,
                    "CashSales" TEXT NOT NULL,
                    "CreditSales" TEXT NOT NULL
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS "Banks" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_Banks" PRIMARY KEY AUTOINCREMENT,
                    "Name" TEXT NOT NULL,
                    "IsActive" INTEGER NOT NULL
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS "StockMovements" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_StockMovements" PRIMARY KEY AUTOINCREMENT,
                    "ProductId" INTEGER NOT NULL,
                    "IsInbound" INTEGER NOT NULL,
                    "Quantity" TEXT NOT NULL,
                    "StockBefore" TEXT NOT NULL,
                    "StockAfter" TEXT NOT NULL,
                    "Note" TEXT NULL,
                    "OperationKey" TEXT NOT NULL,
                    "CreatedAt" TEXT NOT NULL,
                    CONSTRAINT "FK_StockMovements_Products_ProductId" FOREIGN KEY ("ProductId") REFERENCES "Products" ("Id") ON DELETE CASCADE
                );
                """,
                "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_StockMovements_OperationKey\" ON \"StockMovements\" (\"OperationKey\");",
                "CREATE INDEX IF NOT EXISTS \"IX_StockMovements_ProductId\" ON \"StockMovements\" (\"ProductId\");",
                """
                CREATE TABLE IF NOT EXISTS "CustomerCollections" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_CustomerCollections" PRIMARY KEY AUTOINCREMENT,
                    "CollectionId" TEXT NOT NULL,
                    "CustomerId" INTEGER NOT NULL,
                    "Date" TEXT NOT NULL,
                    "TotalAmount" TEXT NOT NULL,
                    "PaymentType" TEXT NOT NULL,
                    "CashAmount" TEXT NOT NULL,
                    "CreditCardAmount" TEXT NOT NULL,
                    "HuginDocumentId" TEXT NULL,
                    "HuginReceiptNo" TEXT NULL,
                    "PersonnelCloudId" TEXT NULL,
                    "CollectedBy" TEXT NULL,
                    "CreatedAt" TEXT NOT NULL,
                    CONSTRAINT "FK_CustomerCollections_Customers_CustomerId" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id")
                );
                """,
                "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_CustomerCollections_CollectionId\" ON \"CustomerCollections\" (\"CollectionId\");",
                "CREATE INDEX IF NOT EXISTS \"IX_CustomerCollections_CustomerId_Date\" ON \"CustomerCollections\" (\"CustomerId\", \"Date\" DESC);",
                "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_CustomerCollections_HuginDocumentId\" ON \"CustomerCollections\" (\"HuginDocumentId\") WHERE \"HuginDocumentId\" IS NOT NULL AND \"HuginDocumentId\" <> '';",
                """
                CREATE TABLE IF NOT EXISTS "CashRegisterConfigs" (
                    "Brand" TEXT NOT NULL CONSTRAINT "PK_CashRegisterConfigs" PRIMARY KEY,
                    "DeviceName" TEXT NOT NULL,
                    "IpAddress" TEXT NULL,
                    "Port" INTEGER NOT NULL,
                    "ConnectionType" TEXT NULL,
                    "TerminalId" TEXT NULL,
                    "MerchantId" TEXT NULL,
                    "RestServiceUrl" TEXT NULL,
                    "TimeoutSeconds" INTEGER NOT NULL DEFAULT 30,
                    "MaliSicilNo" TEXT NULL,
                    "SoftwareId" TEXT NULL,
                    "HardwareId" TEXT NULL,
                    "SerialNo" TEXT NULL,
                    "IsPaired" INTEGER NOT NULL DEFAULT 0,
                    "LastPairedAt" TEXT NULL,
                    "LastStatusMessage" TEXT NULL,
                    "AdditionalJson" TEXT NULL,
                    "UpdatedAt" TEXT NOT NULL
                );
                """
            };

            // Each statement runs alone, and a failure is logged with its text, so one bad
            // statement does not stop the others.
            foreach (var ddl in safeScripts)
            {
                try { await db.Database.ExecuteSqlRawAsync(ddl); }
                catch (Exception ex) { _logger.LogError(ex, "DDL: {Ddl}", ddl); }
            }

            // SQLite has no ADD COLUMN IF NOT EXISTS, so each ALTER fails when the column is
            // already present, and those failures are swallowed silently. On a table just created
            // above, such as Sales with CustomerId, the matching ALTERs fail this way. SQLite
            // requires a default for an added NOT NULL column, hence DEFAULT 0 and DEFAULT 1.
            var alterScripts = new[]
            {
                "ALTER TABLE \"Sales\" ADD COLUMN \"ShiftId\" INTEGER NULL;",
                "ALTER TABLE \"Sales\" ADD COLUMN \"BankId\" INTEGER NULL;",
                "ALTER TABLE \"Sales\" ADD COLUMN \"CustomerId\" INTEGER NULL;",
                "ALTER TABLE \"Sales\" ADD COLUMN \"HuginDocumentId\" TEXT NULL;",
                "ALTER TABLE \"Sales\" ADD COLUMN \"HuginReceiptNo\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"MaliSicilNo\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"SoftwareId\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"HardwareId\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"SerialNo\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"IsPaired\" INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"LastPairedAt\" TEXT NULL;",
                "ALTER TABLE \"CashRegisterConfigs\" ADD COLUMN \"LastStatusMessage\" TEXT NULL;",
                "ALTER TABLE \"CustomerCollections\" ADD COLUMN \"PersonnelCloudId\" TEXT NULL;",
                "ALTER TABLE \"CustomerCollections\" ADD COLUMN \"CollectedBy\" TEXT NULL;",
                "ALTER TABLE \"ProductGroups\" ADD COLUMN \"ShowProductImages\" INTEGER NOT NULL DEFAULT 1;"
            };
            foreach (var sql in alterScripts)
                try { await db.Database.ExecuteSqlRawAsync(sql); } catch { }

            // These are the same checks the fast path runs, called here without a try, so their
            // exceptions end the full run. Each looks the column up first instead of relying on a
            // failing ALTER.
            EnsureProductGroupShowImagesColumn(db);
            EnsureProductsAlternativeBarcodesColumn(db);
            EnsureCustomerMovementsTable(db);
            EnsureCustomerCollectionsColumns(db);
            EnsureCustomerMovementsColumns(db);
            ReconcileDuplicateCustomerMovements(db);
        }

        /// <summary>
        /// Each call is a no-op when the column exists. CloudDocumentNo is added only here and not
        /// in the ALTER list, so a database that only ever takes the fast path still gets it.
        /// </summary>
        private static void EnsureCustomerCollectionsColumns(PelvaZaDbContext db)
        {
            EnsureColumn(db, "CustomerCollections", "PersonnelCloudId", "ALTER TABLE \"CustomerCollections\" ADD COLUMN \"PersonnelCloudId\" TEXT NULL;");
            EnsureColumn(db, "CustomerCollections", "CollectedBy", "ALTER TABLE \"CustomerCollections\" ADD COLUMN \"CollectedBy\" TEXT NULL;");
            EnsureColumn(db, "CustomerCollections", "CloudDocumentNo", "ALTER TABLE \"CustomerCollections\" ADD COLUMN \"CloudDocumentNo\" TEXT NULL;");
        }

        /// <summary>
        /// Must run after EnsureCustomerMovementsTable. On a missing table the column lookup finds
        /// no row and the ALTER would then fail.
        /// </summary>
        private static void EnsureCustomerMovementsColumns(PelvaZaDbContext db)
        {
            EnsureColumn(db, "CustomerMovements", "CloudPaymentId", "ALTER TABLE \"CustomerMovements\" ADD COLUMN \"CloudPaymentId\" TEXT NULL;");
            EnsureColumn(db, "CustomerMovements", "CloudDocumentNo", "ALTER TABLE \"CustomerMovements\" ADD COLUMN \"CloudDocumentNo\" TEXT NULL;");
        }

        /// <summary>
        /// Çift ekstre hareketlerini uzlaştırır: tahsilattaki bulut belge/ödeme numaraları yerel hareketlere taşınır,
        /// yerel satırda aynı borç/alacak çifti bulunan bulut ikizi silinir.
        /// </summary>
        private static void ReconcileDuplicateCustomerMovements(PelvaZaDbContext db)
        {
            // Fixed identifiers of one collection, its cloud movement and payment, and its cloud
            // document number. The first command below touches only rows matching these values.
            const string CollectionId = "MELVOTRO-COL-4-20261126113954074";
            const string CloudIdThs = "cd387ace-a4d2-4ea3-afec-e6d3884ed756";
            const string CloudPayIdThs = "4fb92c02-6cb8-458e-9080-43e6557c05a7";
            const string ThsDocNo = "THS-20261126-0001";

            // Opened only if closed, and closed in finally only if opened here, so a connection EF
            // already holds open stays open.
            var conn = db.Database.GetDbConnection();
            var openedHere = conn.State != System.Data.ConnectionState.Open;
            if (openedHere)
                conn.Open();

            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Order matters here. The cloud row holding CloudIdThs is deleted before local
                    // movements are given the same CloudMovementId, because the unique partial
                    // index on CloudMovementId would otherwise reject the UPDATE. The DELETE fires
                    // only when a movement with the collection's DocumentNo exists, so the cloud
                    // row is kept if no local row will take its place.
                    cmd.CommandText = $$"""
                        DELETE FROM "CustomerMovements"
                        WHERE "DocumentNo" = '{{ThsDocNo}}'
                          AND "CloudMovementId" = '{{CloudIdThs}}'
                          AND EXISTS (
                              SELECT 1 FROM "CustomerMovements" m2
                              WHERE m2."DocumentNo" = '{{CollectionId}}'
                          );

                        UPDATE "CustomerCollections"
                        SET "CloudDocumentNo" = '{{ThsDocNo}}', "CloudSyncStatus" = 'Synced'
                        WHERE "CollectionId" = '{{CollectionId}}';

                        UPDATE "CustomerMovements"
                        SET "CloudMovementId" = '{{CloudIdThs}}',
                            "CloudPaymentId" = '{{CloudPayIdThs}}',
                            "CloudDocumentNo" = '{{ThsDocNo}}',
                            "CloudSyncStatus" = 'Synced'
                        WHERE "DocumentNo" = '{{CollectionId}}';
                    """;
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // The UPDATE copies the collection's cloud document number and payment id onto
                    // movements whose DocumentNo equals a CollectionId and whose own
                    // CloudDocumentNo is empty. The EXISTS clause leaves rows untouched when the
                    // collection has no non-empty CloudDocumentNo. The payment-id subquery yields
                    // NULL when the collection has none, and that NULL is written.
                    cmd.CommandText = """
                        UPDATE "CustomerMovements"
                        SET "CloudDocumentNo" = (SELECT c."CloudDocumentNo" FROM "CustomerCollections" c WHERE c."CollectionId" = "CustomerMovements"."DocumentNo" AND c."CloudDocumentNo" IS NOT NULL AND c."CloudDocumentNo" <> ''),
                            "CloudPaymentId" = (SELECT c."CloudPaymentId" FROM "CustomerCollections" c WHERE c."CollectionId" = "CustomerMovements"."DocumentNo" AND c."CloudPaymentId" IS NOT NULL AND c."CloudPaymentId" <> '')
                        WHERE ("CloudDocumentNo" IS NULL OR "CloudDocumentNo" = '')
                          AND EXISTS (
                              SELECT 1 FROM "CustomerCollections" c
                              WHERE c."CollectionId" = "CustomerMovements"."DocumentNo"
                                AND c."CloudDocumentNo" IS NOT NULL AND c."CloudDocumentNo" <> ''
                          );

                        DELETE FROM "CustomerMovements"
                        WHERE "Source" <> 'Local'
                          AND EXISTS (
                              SELECT 1 FROM "CustomerMovements" mLocal
                              WHERE mLocal."Source" = 'Local'
                                AND mLocal."CustomerId" = "CustomerMovements"."CustomerId"
                                AND mLocal."CloudDocumentNo" = "CustomerMovements"."DocumentNo"
                                AND mLocal."Credit" = "CustomerMovements"."Credit"
                                AND mLocal."Debit" = "CustomerMovements"."Debit"
                                AND mLocal."Id" <> "CustomerMovements"."Id"
                          );
                    """;
                    // The DELETE relies on the UPDATE before it, so links filled in this run
                    // already count. It removes a non-Local movement when a Local one for the same
                    // customer points at it through CloudDocumentNo with equal Debit and Credit.
                    // Example: cloud row DocumentNo X with Credit '150', local row CloudDocumentNo
                    // X with Credit '150', so the cloud row is deleted. A value of '150.00' would
                    // not match, because the columns are TEXT.
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (openedHere)
                    conn.Close();
            }
        }

        /// <summary>
        /// This column is also in the ALTER list, but that list runs only on the full path, while
        /// this check runs on both.
        /// </summary>
        private static void EnsureProductGroupShowImagesColumn(PelvaZaDbContext db)
        {
            EnsureColumn(db, "ProductGroups", "ShowProductImages",
                "ALTER TABLE \"ProductGroups\" ADD COLUMN \"ShowProductImages\" INTEGER NOT NULL DEFAULT 1;");
        }

        /// <summary>
        /// AlternativeBarcodes is added only through this check. The probe also requires it, so a
        /// database lacking it fails the probe and takes the full path.
        /// </summary>
        private static void EnsureProductsAlternativeBarcodesColumn(PelvaZaDbContext db)
        {
            EnsureColumn(db, "Products", "AlternativeBarcodes",
                "ALTER TABLE \"Products\" ADD COLUMN \"AlternativeBarcodes\" TEXT NULL;");
        }

        /// <summary>
        /// Creates the table with its current columns and three indexes when the table is missing.
        /// On an existing table the CREATE TABLE is a no-op, so newer columns come from
        /// EnsureCustomerMovementsColumns. Source defaults to 'Local', which decides which rows the
        /// reconciliation keeps. The unique index covers only non-empty CloudMovementId values.
        /// </summary>
        private static void EnsureCustomerMovementsTable(PelvaZaDbContext db)
        {
            var conn = db.Database.GetDbConnection();
            var openedHere = conn.State != System.Data.ConnectionState.Open;
            if (openedHere)
                conn.Open();
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS "CustomerMovements" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_CustomerMovements" PRIMARY KEY AUTOINCREMENT,
                        "CustomerId" INTEGER NOT NULL,
                        "CloudMovementId" TEXT NULL,
                        "CloudPaymentId" TEXT NULL,
                        "CloudDocumentNo" TEXT NULL,
                        "Date" TEXT NOT NULL,
                        "MovementType" TEXT NOT NULL,
                        "DocumentNo" TEXT NULL,
                        "Description" TEXT NULL,
                        "Debit" TEXT NOT NULL DEFAULT '0',
                        "Credit" TEXT NOT NULL DEFAULT '0',
                        "Balance" TEXT NOT NULL DEFAULT '0',
                        "Source" TEXT NOT NULL DEFAULT 'Local',
                        "CreatedAt" TEXT NOT NULL,
                        "CloudSyncStatus" TEXT NULL,
                        CONSTRAINT "FK_CustomerMovements_Customers_CustomerId" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id") ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS "IX_CustomerMovements_CustomerId" ON "CustomerMovements" ("CustomerId");
                    CREATE INDEX IF NOT EXISTS "IX_CustomerMovements_Date" ON "CustomerMovements" ("Date" DESC);
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_CustomerMovements_CloudMovementId" ON "CustomerMovements" ("CloudMovementId") WHERE "CloudMovementId" IS NOT NULL AND "CloudMovementId" <> '';
                """;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (openedHere)
                    conn.Close();
            }
        }

        private static void EnsureColumn(PelvaZaDbContext db, string table, string column, string alterSql)
        {
            var conn = db.Database.GetDbConnection();
            var openedHere = conn.State != System.Data.ConnectionState.Open;
            if (openedHere)
                conn.Open();
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1 FROM pragma_table_info(@table) WHERE name = @name";
                    var t = cmd.CreateParameter();
                    t.ParameterName = "@table";
                    t.Value = table;
                    cmd.Parameters.Add(t);
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@name";
                    p.Value = column;
                    cmd.Parameters.Add(p);
                    // ExecuteScalar returns null when the query yields no row, which here means
                    // the column is absent.
                    if (cmd.ExecuteScalar() != null) return;
                }

                using var alterCmd = conn.CreateCommand();
                alterCmd.CommandText = alterSql;
                alterCmd.ExecuteNonQuery();
            }
            finally
            {
                if (openedHere)
                    conn.Close();
            }
        }

        /// <summary>
        /// Opens the connection if needed and does not close it afterwards. The checks stop at the
        /// first missing column or table, and any exception counts as not ready, which sends the
        /// caller to the full path.
        /// </summary>
        private static async Task<bool> ProbeExistingSchemaReadyAsync(PelvaZaDbContext db)
        {
            try
            {
                var conn = db.Database.GetDbConnection();
                if (conn.State != System.Data.ConnectionState.Open)
                    await conn.OpenAsync().ConfigureAwait(false);

                return
                    ColumnExists(conn, "Products", "CloudProductId") &&
                    ColumnExists(conn, "Products", "ProductCode") &&
                    ColumnExists(conn, "Products", "AlternativeBarcodes") &&
                    ColumnExists(conn, "Sales", "LocalSaleId") &&
                    ColumnExists(conn, "CustomerCollections", "PersonnelCloudId") &&
                    TableExists(conn, "PosOperators") &&
                    TableExists(conn, "ScaleBrandSettings") &&
                    TableExists(conn, "AppUsers");
            }
            catch { return false; }
        }

        /// <summary>
        /// DefaultLocalUserSeed decides from the current user count whether to seed. Any failure is
        /// only logged, so the full run still completes and writes the stamp.
        /// </summary>
        private async Task EnsureDefaultPosUserAsync(PelvaZaDbContext db)
        {
            try
            {
                var count = await db.AppUsers.CountAsync();
                if (!DefaultLocalUserSeed.ShouldSeedAppUsers(count))
                    return;

                // If the hash helper returns null, the same plain text is stored as the password
                // instead.
                var hash = PosPinHashHelper.ComputeHash("1234") ?? "1234";
                db.AppUsers.Add(new AppUser
                {
                    Username = "Kasiyer 1",
                    Password = hash,
                    FullName = "Kasiyer 1",
                    Role = "Admin",
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
                await db.SaveChangesAsync();
                _logger.LogInformation("Varsayılan POS kullanıcısı oluşturuldu: {Username}", "Kasiyer 1");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Varsayılan POS kullanıcısı oluşturulamadı.");
            }
        }

        /// <summary>
        /// Expects an open connection and neither opens nor closes it. A missing table yields no
        /// rows, so the result is false rather than an error.
        /// </summary>
        internal static bool ColumnExists(System.Data.Common.DbConnection c, string table, string col)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM pragma_table_info(@t) WHERE name = @n";
            var t = cmd.CreateParameter();
            t.ParameterName = "@t";
            t.Value = table;
            cmd.Parameters.Add(t);
            var p = cmd.CreateParameter();
            p.ParameterName = "@n";
            p.Value = col;
            cmd.Parameters.Add(p);
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// Matches only entries of type 'table' in sqlite_master, so a view or index with that name
        /// does not count. Expects an open connection.
        /// </summary>
        internal static bool TableExists(System.Data.Common.DbConnection c, string name)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n";
            var p = cmd.CreateParameter();
            p.ParameterName = "@n";
            p.Value = name;
            cmd.Parameters.Add(p);
            return cmd.ExecuteScalar() != null;
        }
    }
}
