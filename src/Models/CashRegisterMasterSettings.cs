/*
 * Global on/off switch, the active brand, and the last connection test time and status text.
 */
namespace IxveRo.Models;

public class CashRegisterMasterSettings
{
    public bool IsEnabled { get; set; }
    public CashRegisterBrand ActiveBrand { get; set; }
    public DateTime? LastTestAt { get; set; }
    public string ConnectionStatusText { get; set; } = "Henüz bağlanmadı";
}
