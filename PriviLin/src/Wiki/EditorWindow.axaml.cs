/*
 * Edits one wiki text file in a window. The constructor normalizes the given path and loads the
 * file's text into TbContent. Save writes TbContent back to that same path, and Delete removes the
 * file after confirmation. Both then ask the main window's single instance to rebuild its
 * navigation tree. A missing or unreadable file shows an error and closes the window as soon as it
 * opens, while an empty name opens an empty editor bound to no file.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace PriviLin.Wiki;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Normalized path of the edited file; it stays empty when no name is passed, and Save and
    /// Delete use it as it is.
    /// </summary>
    public string filename = "";
    public EditorWindow(string filename = "")
    {
        try
        {
            InitializeComponent();
            this.filename = PathUtilities.NormalizeFileSystemPath(filename);

            if (!string.IsNullOrWhiteSpace(this.filename) && System.IO.File.Exists(this.filename))
            {
                // If the named control is not assigned, the editor stays empty instead of
                // throwing.
                if (TbContent != null)
                    TbContent.Text = System.IO.File.ReadAllText(this.filename);
                // The title shows the argument as passed, not the normalized path.
                Title = "Wiki Editor - "+filename;
            } else if (!string.IsNullOrWhiteSpace(this.filename))
            {
                MessageBox.Show(null, "Die Datei existiert nicht", "Fehler", MessageBoxButton.Ok);
                // Closed once shown: a window closed before it was shown cannot be shown.
                Opened += (_, _) => Close();
            }

        } catch (Exception e)
        {
            // A file that cannot be read is not opened, so saving cannot overwrite it with nothing.
            MessageBox.Show(null, "Die Datei konnte nicht gelesen werden", "Fehler", MessageBoxButton.Ok);
            Opened += (_, _) => Close();
            Logger.Log("Error while : " + e.Message, Logger.LogType.Error);
        }
    }

    private void BtnSave_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            System.IO.File.WriteAllText(this.filename, TbContent.Text);
            // Runs only after a successful write, since a failed write jumps to the handler.
            MainWindow._instance.PopulateNavTree(filename, filename);
        }
        catch (Exception ex)
        {
            MessageBox.Show(null,"Es ist ein Fehler aufgetreten. Bitte senden Sie ihn über git.example/support/issues ein:\n"+ex.StackTrace, "Fehler", MessageBoxButton.Ok);
            Logger.Log("Error while : " + ex.Message, Logger.LogType.Error);
        }
    }

    private void BtnSaveAs_OnClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(null, "Feature noch nicht implemetiert.\nErstelle neue Dateien unter "+PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path), "Fehler", MessageBoxButton.Ok);
    }

    private async void BtnDelete_OnClick(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes deletes; No and closing the box cancel.
        var result = await MessageBox.Show(null, "Sicher?", "Sicher?", MessageBoxButton.YesNo);
        if (result!=MessageBoxResult.Yes)
            return;
        try
        {
            // File.Delete does not throw for an absent file, so a file already gone still rebuilds
            // the tree and closes the window.
            System.IO.File.Delete(filename);
        }
        catch (Exception ex)
        {
            MessageBox.Show(null, "Die Datei konnte nicht gelöscht werden:\n" + ex.Message, "Fehler", MessageBoxButton.Ok);
            Logger.Log("Error while : " + ex.Message, Logger.LogType.Error);
            return;
        }
        // The tree is rebuilt and the window closed only after the file was deleted.
        MainWindow._instance.PopulateNavTree(null, null);
        Close();
    }
}
