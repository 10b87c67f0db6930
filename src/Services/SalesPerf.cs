/*
 * Keeps the last measured duration in milliseconds for each step of the sales flow, such as adding
 * to the cart, opening payment, paying, saving to SQLite, menu and dashboard loads. Each value
 * sits in a static long that is written with Interlocked.Exchange and read with Interlocked.Read,
 * so threads never see half of a 64-bit value. Every Mark method stores its value first and then
 * appends a timestamped line to salesperf.log in the app data directory. Login timing is a
 * two-step pair: MarkLoginClickStart stamps a tick, and MarkLoginToDashReady measures from that
 * tick and then clears it.
 */
namespace IxveRo.Services;

/// <summary>
/// Métricas livianas de rendimiento en flujos de ventas (última medición en ms).
/// Cada medición se anota en <c>salesperf.log</c>; <see cref="MarkLoginClickStart"/> mide login→dashboard listo.
/// </summary>
public static class SalesPerf
{
    private const string Tag = "SalesPerf";

    /// <summary>
    /// Serializes appends to salesperf.log within the process so lines from concurrent marks do not
    /// interleave; only the file write is inside the lock.
    /// </summary>
    private static readonly object FileGate = new();
    private static long _lastAddMs;
    private static long _lastOpenPayMs;
    private static long _lastPayMs;
    private static long _lastMenuMs;
    private static long _lastDashboardMs;
    private static long _lastSalesLoadMs;
    private static long _lastCatalogRefreshMs;
    private static long _lastPermitMs;
    private static long _lastCartMutateMs;
    private static long _lastCartRenderMs;
    private static long _lastTapToInvokeMs;
    private static long _lastSqliteSaveMs;
    /// <summary>
    /// Holds Environment.TickCount64 from the login click, or 0 when no login is being timed;
    /// MarkLoginToDashReady reads 0 as "no start recorded".
    /// </summary>
    private static long _loginClickTick;
    private static long _lastLoginToNavMs;
    private static long _lastLoginToDashMs;

    public static long LastAddToCartMs => Interlocked.Read(ref _lastAddMs);
    public static long LastLoginToNavMs => Interlocked.Read(ref _lastLoginToNavMs);
    public static long LastLoginToDashMs => Interlocked.Read(ref _lastLoginToDashMs);
    public static long LastSqliteSaveMs => Interlocked.Read(ref _lastSqliteSaveMs);
    public static long LastOpenPaymentMs => Interlocked.Read(ref _lastOpenPayMs);
    public static long LastPaymentMs => Interlocked.Read(ref _lastPayMs);
    public static long LastMenuOpenMs => Interlocked.Read(ref _lastMenuMs);
    public static long LastDashboardLoadMs => Interlocked.Read(ref _lastDashboardMs);
    public static long LastSalesCatalogLoadMs => Interlocked.Read(ref _lastSalesLoadMs);
    public static long LastCatalogRefreshMs => Interlocked.Read(ref _lastCatalogRefreshMs);
    public static long LastPermitMs => Interlocked.Read(ref _lastPermitMs);
    public static long LastCartMutateMs => Interlocked.Read(ref _lastCartMutateMs);
    public static long LastCartRenderMs => Interlocked.Read(ref _lastCartRenderMs);
    public static long LastTapToInvokeMs => Interlocked.Read(ref _lastTapToInvokeMs);

    public static void MarkAddToCart(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastAddMs, elapsedMs);
        Log("addToCart", elapsedMs);
    }

    /// <summary>
    /// The total replaces the plain add-to-cart figure, so LastAddToCartMs reports totalMs. The
    /// name ends in "total" so that Log yields, for example, "addToCart permit=3ms mutate=5ms
    /// render=12ms total=20ms | ...".
    /// </summary>
    public static void MarkAddToCartPhases(long permitMs, long cartMutateMs, long cartRenderMs, long totalMs)
    {
        Interlocked.Exchange(ref _lastPermitMs, permitMs);
        Interlocked.Exchange(ref _lastCartMutateMs, cartMutateMs);
        Interlocked.Exchange(ref _lastCartRenderMs, cartRenderMs);
        Interlocked.Exchange(ref _lastAddMs, totalMs);
        Log($"addToCart permit={permitMs}ms mutate={cartMutateMs}ms render={cartRenderMs}ms total", totalMs);
    }

    public static void MarkTapCoalesce(long waitMs, int qty)
    {
        Interlocked.Exchange(ref _lastTapToInvokeMs, waitMs);
        Log($"tapCoalesce qty={qty}", waitMs);
    }

    public static void MarkOpenPayment(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastOpenPayMs, elapsedMs);
        Log("openPayment", elapsedMs);
    }

    public static void MarkPayment(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastPayMs, elapsedMs);
        Log("paymentComplete", elapsedMs);
    }

    public static void MarkSqliteSave(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastSqliteSaveMs, elapsedMs);
        Log("sqliteSave", elapsedMs);
    }

    /// <summary>
    /// Only the SQLite and total phases are kept in fields; prep, fiscal, shift, tx and commit
    /// appear only in the log line, and there without an "ms" suffix.
    /// </summary>
    public static void MarkPaymentPhases(long permitMs, long prepMs, long fiscalMs, long shiftMs, long txMs, long sqliteMs, long commitMs, long totalMs)
    {
        Interlocked.Exchange(ref _lastSqliteSaveMs, sqliteMs);
        Interlocked.Exchange(ref _lastPayMs, totalMs);
        Log($"payPhases permit={permitMs} prep={prepMs} fiscal={fiscalMs} shift={shiftMs} tx={txMs} sqlite={sqliteMs} commit={commitMs} total", totalMs);
    }

    public static void MarkMenuOpen(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastMenuMs, elapsedMs);
        Log("menuOpen", elapsedMs);
    }

    public static void MarkDashboardLoad(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastDashboardMs, elapsedMs);
        Log("dashboardLoad", elapsedMs);
    }

    public static void MarkLoginClickStart()
    {
        Interlocked.Exchange(ref _loginClickTick, Environment.TickCount64);
        LogRaw("loginClick start");
    }

    public static void MarkLoginToNav(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastLoginToNavMs, elapsedMs);
        LogRaw($"loginClick toNav ms={elapsedMs}");
    }

    /// <summary>
    /// Example: a click at tick 1000 and a call at tick 3500 record 2500 ms. The tick is then reset
    /// to 0, so a later dashboard load with no new click takes the fallback branch.
    /// </summary>
    public static void MarkLoginToDashReady(long dashLoadMs)
    {
        var start = Interlocked.Read(ref _loginClickTick);
        // With no click recorded, only the dashboard time is kept, and it is logged with the full
        // summary instead of as a login line.
        if (start == 0)
        {
            MarkDashboardLoad(dashLoadMs);
            return;
        }
        // TickCount64 counts milliseconds since system start, so changes to the wall clock do not
        // skew the result.
        var total = Environment.TickCount64 - start;
        Interlocked.Exchange(ref _loginClickTick, 0);
        Interlocked.Exchange(ref _lastLoginToDashMs, total);
        Interlocked.Exchange(ref _lastDashboardMs, dashLoadMs);
        LogRaw($"loginClick toDashReady ms={total} dashLoad={dashLoadMs}");
    }

    public static void MarkSalesCatalogLoad(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastSalesLoadMs, elapsedMs);
        Log("salesCatalogLoad", elapsedMs);
    }

    public static void MarkCatalogRefresh(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastCatalogRefreshMs, elapsedMs);
        Log("catalogRefresh", elapsedMs);
    }

    /// <summary>
    /// Each field is read on its own, so the snapshot can mix values from different moments. The
    /// login and tap-coalesce figures are left out.
    /// </summary>
    public static string Summary()
    {
        return
            $"menu={LastMenuOpenMs}ms dash={LastDashboardLoadMs}ms salesLoad={LastSalesCatalogLoadMs}ms add={LastAddToCartMs}ms (permit={LastPermitMs}/mutate={LastCartMutateMs}/render={LastCartRenderMs}) openPay={LastOpenPaymentMs}ms pay={LastPaymentMs}ms sqlite={LastSqliteSaveMs}ms catalogRefresh={LastCatalogRefreshMs}ms";
    }

    /// <summary>
    /// Writes the message without the summary. The timestamp is local time of day only, with no
    /// date.
    /// </summary>
    public static void LogRaw(string message)
    {
        var summary = message;
        try
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "salesperf.log");
            lock (FileGate)
            {
                // Any I/O failure is swallowed, so timing never throws into the sales flow.
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {summary}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Produces "name=elapsedms | summary". Because callers store their value before logging, the
    /// summary already includes the new measurement.
    /// </summary>
    private static void Log(string name, long elapsedMs)
    {
        var summary = $"{name}={elapsedMs}ms | {Summary()}";
        try
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "salesperf.log");
            lock (FileGate)
            {
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {summary}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
