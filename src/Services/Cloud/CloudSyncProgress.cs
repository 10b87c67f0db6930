/*
 * Defines the phases a sync progress screen can show, and an immutable snapshot carrying phase,
 * title, optional detail, percent or count progress, error text and whether retry is offered.
 */
namespace IxveRo.Services.Cloud;

/// <summary>İlk senkron ekranı için ilerleme aşamaları.</summary>
public enum CloudSyncProgressPhase
{
    Idle,
    ValidatingApi,
    ValidatingWorkPermit,
    SyncingPersonnel,
    SyncingCategories,
    PreparingCatalog,
    DownloadingProducts,
    SavingProducts,
    FetchingGroups,
    FetchingProducts,
    UpdatingPricesStock,
    DownloadingImages,
    Completed,
    Failed,
}

public sealed record CloudSyncProgressSnapshot(
    bool IsActive,
    bool IsInteractive,
    CloudSyncProgressPhase Phase,
    string Title,
    string? Detail,
    int? Percent,
    int? Current,
    int? Total,
    string? Error,
    bool CanRetry);
