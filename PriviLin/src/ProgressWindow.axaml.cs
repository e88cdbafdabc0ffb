using Avalonia.Controls;

namespace PriviLin;

public partial class ProgressWindow : Window
{
    /// <summary>
    /// Loads the fixed 400x400 borderless layout from ProgressWindow.axaml, including the PbLoading
    /// bar, which runs from 0 to 100.
    /// </summary>
    public ProgressWindow()
    {
        InitializeComponent();
    }
}
