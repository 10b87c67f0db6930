/*
 * Background settings for a label, stored as CSS-style strings: a solid colour or two-colour
 * gradient with a direction, an optional pattern with its colour, size and opacity, and an image
 * URL.
 */
namespace IxveRo.Models;

public class LabelBackground
{
    public bool IsActive { get; set; } = true;
    public string BackgroundType { get; set; } = "Solid";
    public string Color1 { get; set; } = "#ffffff";
    public string Color2 { get; set; } = "#ffffff";
    public string GradientDirection { get; set; } = "135deg";
    public string PatternType { get; set; } = "None";
    public string PatternColor { get; set; } = "rgba(0,0,0,0.1)";
    public double PatternSize { get; set; } = 100;
    public double PatternOpacity { get; set; } = 1;
    public string ImageUrl { get; set; } = "";
}
