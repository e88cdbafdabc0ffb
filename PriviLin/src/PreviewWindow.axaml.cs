/*
 * Avalonia window that lists KasPerson entries, binds its XAML to itself, and raises change
 * notices for the selected entry; closing it saves Settings and Global.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PriviLin;

public partial class PreviewWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Holds a copy of the constructor's sequence, so later changes to that source don't reach the
    /// list.
    /// </summary>
    public ObservableCollection<KasPerson> Addresses { get; }

    private KasPerson _selectedAddress;

    public KasPerson SelectedAddress
    {
        get => _selectedAddress;
        set
        {
            _selectedAddress = value;
            // Raised on every set, even when the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedAddress)));
        }
    }

    /// <summary>
    /// The XAML loader needs a parameterless constructor; it shows an empty list.
    /// </summary>
    public PreviewWindow() : this(new List<KasPerson>())
    {
    }

    public PreviewWindow(IEnumerable<KasPerson> addresses)
    {
        InitializeComponent();
        Addresses = new ObservableCollection<KasPerson>(addresses);
        // Set after Addresses is filled, so bindings resolve against the populated list.
        DataContext = this; // Bindings pull these
    }

    private void Window_OnClosing(object? sender, WindowClosingEventArgs e)
    {
      Settings.Save();
      Global.Save();
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
}
