// Stand-in for Markdown.Avalonia's MarkdownScrollViewer, whose served versions need Avalonia 12.
// It shows the Markdown text as it is, without rendering it, in a scroll viewer.
using Avalonia.Controls;
using Avalonia.Media;

namespace Markdown.Avalonia;

public class MarkdownScrollViewer : ScrollViewer
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public MarkdownScrollViewer()
    {
        Content = _text;
    }

    public string? Markdown
    {
        get => _text.Text;
        set => _text.Text = value;
    }
}
