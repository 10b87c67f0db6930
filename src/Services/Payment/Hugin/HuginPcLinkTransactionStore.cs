/*
 * Keeps one fiscal-receipt transaction record in a static cache and mirrors it to a JSON file in
 * the app data folder, so that an open transaction can be reloaded after the app restarts. Current
 * reads the file once and then reuses the cache. Load always rereads the file. Save replaces the
 * cache and writes it to disk. Clear resets the cache to an idle record and deletes the file.
 * These four share one lock. The payment helpers, the reject marker and the recovery log take no
 * lock. File errors are swallowed everywhere, so the cache and the disk can disagree.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Payment.Hugin
{
    /// <summary>
    /// Uygulama RAM'den düşse bile aktif mali fiş transaction'ını disk üzerinden kurtarır.
    /// </summary>
    public static class HuginPcLinkTransactionStore
    {
        public const string PhaseIdle = "IDLE";
        public const string PhaseOpen = "DOC_OPEN";
        public const string PhaseCardCaptured = "CARD_CAPTURED";
        public const string PhaseCardDeclined = "CARD_DECLINED";
        public const string PhasePaperOut = "PAPER_OUT";
        public const string PhaseRecoveryRequired = "RECOVERY_REQUIRED";
        public const string PhaseUnknown = "UNKNOWN";
        public const string PhaseCompleted = "COMPLETED";
        public const string PhaseCancelled = "CANCELLED";

        private static readonly object Sync = new();
        /// <summary>
        /// Stays null until the first Current or Load call; after that it is only replaced, never
        /// reset to null.
        /// </summary>
        private static HuginTransactionRecord? _current;

        private static string StorePath => Path.Combine(FileSystem.AppDataDirectory, "hugin-txn.json");
        private static string RecoveryLogPath => Path.Combine(FileSystem.AppDataDirectory, "hugin-recovery-log.txt");
        private static string CustomRejectPath => Path.Combine(FileSystem.AppDataDirectory, "hugin-custom-rejected.txt");

        public static HuginTransactionRecord Current
        {
            get
            {
                lock (Sync)
                {
                    // Loads lazily only on first access, so later changes to the file are not seen
                    // here until Load is called.
                    _current ??= LoadUnlocked();
                    return _current;
                }
            }
        }

        public static HuginTransactionRecord Load()
        {
            lock (Sync)
            {
                _current = LoadUnlocked();
                return _current;
            }
        }

        public static void Save(HuginTransactionRecord record)
        {
            lock (Sync)
            {
                // A null record is stored as a fresh record whose Phase is left at its default,
                // unlike Clear and LoadUnlocked, which set PhaseIdle.
                _current = record ?? new HuginTransactionRecord();
                try
                {
                    var json = JsonSerializer.Serialize(_current, new JsonSerializerOptions { WriteIndented = true });
                    // The JSON is written to a temporary file first, so a failure during the write
                    // leaves the previous file intact instead of a truncated one.
                    var tmp = StorePath + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(StorePath)) File.Delete(StorePath);
                    File.Move(tmp, StorePath);
                }
                catch
                {
                    // Persist edilemezse bellekteki aktif kayıt korunur.
                }
            }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                _current = new HuginTransactionRecord { Phase = PhaseIdle };
                try
                {
                    if (File.Exists(StorePath)) File.Delete(StorePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// A payment matches only if it is captured, has the same type ignoring case, and has an
        /// equal decimal amount. For example, a captured "Card" payment of 100.00 matches type
        /// "card" with amount 100.
        /// </summary>
        public static bool AlreadyCaptured(HuginTransactionRecord? txn, string type, decimal amount)
        {
            if (txn?.Payments == null) return false;
            foreach (var p in txn.Payments)
            {
                if (p == null) continue;
                if (p.Captured && string.Equals(p.Type, type, StringComparison.OrdinalIgnoreCase) && p.Amount == amount)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Changes only the given record in memory; nothing reaches disk until Save is called with
        /// it.
        /// </summary>
        public static void RememberCaptured(HuginTransactionRecord? txn, string type, decimal amount, string transactionId, string authCode)
        {
            if (txn == null) return;
            txn.Payments ??= new List<HuginCapturedPayment>();
            // The match ignores Captured, so a second payment with the same type and amount
            // updates the first entry instead of adding a new one.
            var existing = txn.Payments.Find(p => string.Equals(p.Type, type, StringComparison.OrdinalIgnoreCase) && p.Amount == amount);
            if (existing != null)
            {
                existing.Captured = true;
                // Blank IDs never overwrite values that are already stored.
                if (!string.IsNullOrWhiteSpace(transactionId)) existing.TransactionId = transactionId;
                if (!string.IsNullOrWhiteSpace(authCode)) existing.AuthorizationCode = authCode;
                return;
            }

            txn.Payments.Add(new HuginCapturedPayment
            {
                Type = type,
                Amount = amount,
                TransactionId = transactionId,
                AuthorizationCode = authCode,
                Captured = true
            });
        }

        /// <summary>
        /// The flag is simply whether the file exists; its content is never read, and no method
        /// here deletes it.
        /// </summary>
        public static bool IsCustomSlipRejected()
        {
            try { return File.Exists(CustomRejectPath); }
            catch { return false; }
        }

        public static void MarkCustomSlipRejected(string reason)
        {
            try
            {
                File.WriteAllText(CustomRejectPath, $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {reason}");
            }
            catch { }
        }

        public static void AppendRecoveryLog(string message)
        {
            try
            {
                // Timestamps are in UTC, and each call appends exactly one line.
                var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(RecoveryLogPath, line);
            }
            catch { }
        }

        private static HuginTransactionRecord LoadUnlocked()
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    var json = File.ReadAllText(StorePath);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var rec = JsonSerializer.Deserialize<HuginTransactionRecord>(json);
                        if (rec != null) return rec;
                    }
                }
            }
            catch { }

            // Used when the file is missing, blank, unreadable, or deserializes to null.
            return new HuginTransactionRecord { Phase = PhaseIdle };
        }
    }
}
