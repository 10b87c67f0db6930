/*
 * Pairs a product with a print quantity, which defaults to one.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

public class PrintItem
{
    public Product Product { get; set; } = new();
    public int Quantity { get; set; } = 1;
}
