namespace IxveRo.Data;

/// <summary>
/// Yerel SQLite şemasını süreç başına bir kez hazırlar.
/// </summary>
public interface IDatabaseInitializationService
{
    bool IsInitialized { get; }

    Task EnsureInitializedAsync();
}
