/*
 * Persists one ProPay transaction record as indented JSON in the app data directory, and appends
 * timestamped lines to a recovery log beside it. Every operation takes the same lock, so record
 * and log access are serialised within the process. I/O errors inside each operation are swallowed
 * rather than passed to the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using IxveRo.Models;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Payment.ProPay;

public static class ProPayTransactionStore
{
    private static readonly object FileLock = new();

    private static readonly string StoreFilePath = Path.Combine(
        FileSystem.AppDataDirectory,
        "propay-txn.json");

    private static readonly string LogFilePath = Path.Combine(
        FileSystem.AppDataDirectory,
        "propay-recovery.log");

    public static void Save(ProPayTransactionRecord record)
    {
        lock (FileLock)
        {
            try
            {
                var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the previous record, so only the latest one is kept.
                File.WriteAllText(StoreFilePath, json);
            }
            catch
            {
                // Yedek hafıza yazımı ödeme akışını durdurmamalı.
            }
        }
    }

    public static ProPayTransactionRecord? Load()
    {
        lock (FileLock)
        {
            try
            {
                if (!File.Exists(StoreFilePath))
                    return null;

                var json = File.ReadAllText(StoreFilePath);
                // A missing, unreadable or malformed file returns null, the same as having no
                // record.
                return JsonSerializer.Deserialize<ProPayTransactionRecord>(json);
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
            catch
            {
            }
        }
    }

    public static void AppendRecoveryLog(string message)
    {
        lock (FileLock)
        {
            try
            {
                // Timestamps are UTC with second precision.
                var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line);
            }
            catch
            {
            }
        }
    }
}
