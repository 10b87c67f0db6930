/*
 * Connection and pairing settings for one cash register brand: network address and port (default
 * 4444), connection type, timeout in seconds, terminal and merchant identifiers, device identity
 * fields, and pairing state with its time and last status message. Any extra brand-specific data
 * can be kept as a JSON string in AdditionalJson.
 */
namespace IxveRo.Models;

public class CashRegisterConfig
{
    public CashRegisterBrand Brand { get; set; }

    public string DeviceName { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public int Port { get; set; } = 4444;

    public string ConnectionType { get; set; } = "Ethernet (TCP/IP)";
    public int TimeoutSeconds { get; set; } = 30;
    public string? TerminalId { get; set; }
    public string? MerchantId { get; set; }
    public string? RestServiceUrl { get; set; }

    public string? MaliSicilNo { get; set; }

    public string? SoftwareId { get; set; }

    public string? HardwareId { get; set; }

    public string? SerialNo { get; set; }

    public string? ReconnectUrl { get; set; }
    public bool IsPaired { get; set; }
    public DateTime? LastPairedAt { get; set; }
    public string? LastStatusMessage { get; set; }

    public string? AdditionalJson { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
