using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PriviLin;

public partial class NamingWindow : Window
{
    public NamingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks modally for a name, starting from text. OK gives the text entered, cancel or closing
    /// gives null.
    /// </summary>
    public static Task<string?> Show(Window owner, string text, string prompt)
    {
        var window = new NamingWindow();
        window.TbPrompt.Text = prompt;
        window.TbName.Text = text;
        return window.ShowDialog<string?>(owner);
    }

    private void BtnOk_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(TbName.Text ?? "");
    }

    private void BtnCancel_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
