/*
 * Keeps one fiscal transaction record as indented JSON in a file under the app data directory and
 * appends lines to a recovery log beside it. Every file operation runs under the same lock.
 * Exceptions are swallowed, so Save, Clear and AppendRecoveryLog fail silently. Load returns null
 * when the file is missing, unreadable or not valid JSON.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Payment.Pavo;

public static class PavoRestTransactionStore
{
    /// <summary>
    /// One lock guards both the record file and the log file, so a log append waits for a save in
    /// progress.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly string StoreFilePath =
        Path.Combine(FileSystem.AppDataDirectory, "pavo-txn.json");
    private static readonly string LogFilePath =
        Path.Combine(FileSystem.AppDataDirectory, "pavo-recovery.log");

    public static void Save(PavoTransactionRecord record)
    {
        lock (FileLock)
        {
            try
            {
                var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file, so only the most recently saved record is kept.
                File.WriteAllText(StoreFilePath, json);
            }
            catch { }
        }
    }

    public static PavoTransactionRecord? Load()
    {
        lock (FileLock)
        {
            try
            {
                if (!File.Exists(StoreFilePath))
                    return null;
                var json = File.ReadAllText(StoreFilePath);
                return JsonSerializer.Deserialize<PavoTransactionRecord>(json);
            }
            catch
            {
                return null;
            }
        }
    }

    public static void Clear()
    {
        lock (FileLock)
        {
            try
            {
                if (File.Exists(StoreFilePath))
                    File.Delete(StoreFilePath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Marks the local save of an already confirmed sale as consumed.
    /// </summary>
    public static void MarkLocalSaveConsumed()
    {
        // The guard loads and saves through this class, and Load and Save each take the lock on
        // their own.
        PavoSaleGuard.MarkLocalSaveConsumed();
    }

    public static void AppendRecoveryLog(string message)
    {
        lock (FileLock)
        {
            try
            {
                // The timestamp is in UTC, with the date and a 24-hour time.
                var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line);
            }
            catch { }
        }
    }
}
