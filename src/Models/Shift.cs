/*
 * Records a till shift with its local start time, optional end, user, and total sales split into
 * cash and credit.
 */
namespace IxveRo.Models;

/// <summary>
/// Kasa vardiyası.
/// </summary>
public class Shift
{
    public int Id { get; set; }

    /// <summary>Yerel saat.</summary>
    public DateTime StartTime { get; set; } = DateTime.Now;

    public DateTime? EndTime { get; set; }
    public bool IsActive { get; set; }
    public int? UserId { get; set; }
    public decimal TotalSales { get; set; }
    public decimal CashSales { get; set; }
    public decimal CreditSales { get; set; }
}
