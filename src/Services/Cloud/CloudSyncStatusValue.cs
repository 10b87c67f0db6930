namespace IxveRo.Services.Cloud;

/// <summary>Bulut senkron durumları (CloudSyncStatus kolonu).</summary>
public static class CloudSyncStatusValue
{
    public const string Pending = "Pending";
    public const string Synced = "Synced";
    public const string Failed = "Failed";
}

/// <summary>Satış iadesinin bulut durumları (Sale.CloudReturnStatus).</summary>
public static class CloudSaleReturnStatusValue
{
    public const string Pending = "Pending";
    public const string Failed = "Failed";
}
