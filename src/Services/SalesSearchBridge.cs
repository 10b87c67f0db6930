namespace IxveRo.Services;

/// <summary>
/// Puente entre el buscador y la vista de ventas: texto de búsqueda, escaneo y envío
/// de código de barras, y acceso a favoritos.
/// </summary>
public sealed class SalesSearchBridge
{
    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // Null is stored as an empty string, and the event fires only when the text actually
            // changes.
            var next = value ?? "";
            if (!string.Equals(_searchQuery, next, StringComparison.Ordinal))
            {
                _searchQuery = next;
                SearchQueryChanged?.Invoke(_searchQuery);
            }
        }
    }

    /// <summary>
    /// Actualiza el estado sin disparar <see cref="SearchQueryChanged"/>.
    /// </summary>
    public void SetQuerySilent(string value) => _searchQuery = value ?? "";

    public event Action<string>? SearchQueryChanged;

    public event Action? BarcodeClicked;

    public event Action? FavoritesClicked;

    public event Action<string>? BarcodeSubmitted;

    public void TriggerBarcodeScan() => BarcodeClicked?.Invoke();
    public void TriggerFavorites() => FavoritesClicked?.Invoke();

    public void SubmitBarcode(string code) => BarcodeSubmitted?.Invoke(code);
}
