/*
 * One cart line: product id, name, quantity with its unit, unit price, a weighted flag and an
 * optional image path.
 */
namespace IxveRo.Models;

public class CartItem
{
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public bool IsWeighted { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "Adet";
    public decimal UnitPrice { get; set; }
    public string? ImagePath { get; set; }
}
