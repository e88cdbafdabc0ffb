using System.Collections.ObjectModel;

namespace PriviLin.Wiki;

public class WikiItem
{
    public string Name { get; set; }        // Datei- oder Ordnername
    public string Path { get; set; }        // Vollständiger Pfad
    public bool IsFolder { get; set; }      // true = Ordner, false = Datei
    /// <summary>
    /// Get-only and always created. Files keep it empty, and only folders get entries from
    /// WikiService.
    /// </summary>
    public ObservableCollection<WikiItem> Children { get; } = new();
    public override string ToString()
    {
        return Name;
    }
}
