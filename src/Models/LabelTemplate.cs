/*
 * A label design: each new instance gets a fresh GUID string id, an 80 by 38 size matching the
 * ShelfLabelSheet slot, a background and a list of placed elements.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IxveRo.Models;

public class LabelTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Yeni Şablon";
    public string Description { get; set; } = "";
    public double Width { get; set; } = 80;
    public double Height { get; set; } = 38;
    public string ExampleImageUrl { get; set; } = string.Empty;
    public string DesignImageUrl { get; set; } = string.Empty;
    public LabelBackground Background { get; set; } = new();
    public List<LabelElement> Elements { get; set; } = new();
}
