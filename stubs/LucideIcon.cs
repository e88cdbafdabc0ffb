// Stand-in for the Lucide icon control for Avalonia (xmlns https://github.com/computerpedia/lucide-avalonia),
// which no package registry serves. It takes Kind and Size as the windows set them and draws nothing.
using Avalonia.Controls;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/computerpedia/lucide-avalonia", "LucideAvalonia")]

namespace LucideAvalonia;

public class LucideIcon : Control
{
    public string Kind { get; set; } = "";
    public double Size { get; set; }
}
