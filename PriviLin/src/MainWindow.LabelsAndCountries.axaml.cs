/*
 * Handles a group of MainWindow events: PDF label export and its layout options, customer sender
 * addresses, countries and their alternative names, new wiki files and folders, renaming and
 * deleting address sets, and reordering sets for combination. Most handlers change the shared
 * Settings._instance or Global._instance objects in place, persist them with Settings.Save or
 * Global.Save, and then refresh the affected list. PDF options flow from Settings into the form
 * controls through LoadPdfExportOptions and back through SavePdfExportOptions, which the start
 * button and every hooked numeric change call. Every country edit ends in RefreshCountryView,
 * which saves, rebuilds the lists and restores the selection by index, while a flag stops the
 * events it raises from re-entering it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PriviLin;

public partial class MainWindow : Window
{
    

    #region Generate labels
    /// <summary>
    /// Shows the margin options panel in place of the calculation and combine panels and fills its
    /// controls from the stored settings, so the form starts from the last saved values.
    /// </summary>
    private async void BtnGenerateLabels_OnClick(object sender, RoutedEventArgs e)
    {
        GrdCalcMan.IsVisible = false;
        GrdCombineTypes.IsVisible = false;
        GrdExportMarginOptions.IsVisible = true;
        LoadPdfExportOptions();
    }

    /// <summary>
    /// Saves the options first so that PdfBuilder receives the values now in the form, then asks
    /// for a target path and builds the label PDF for the selected address set.
    /// </summary>
    private async void BtnStartGenerateLabels_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            SavePdfExportOptions();

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                DefaultExtension = "pdf"
            };
            saveFileDialog.Filters.Add(new FileDialogFilter
            {
                Name = "PDF-Dateien",
                Extensions = { "pdf" }
            });

            // The result is null or blank when the dialog is closed without a choice, and the
            // check below then skips building the PDF.
            var pathOut = await saveFileDialog.ShowAsync(this);

            Logger.Log("RAW: " + pathOut, Logger.LogType.Info);


            if (!string.IsNullOrWhiteSpace(pathOut))
            {
                pathOut = PathUtilities.NormalizeFileSystemPath(pathOut);
                Logger.Log("PATH: " + pathOut, Logger.LogType.Info);

                // The whole pdfExport object goes to the builder; the running-sheet flag rsPvSt is
                // also passed as its own argument, next to the fixed placeholder text for the logo
                // area.
                PdfBuilder pdfBuilder = new PdfBuilder(Settings._instance.pdfExport);
                pdfBuilder.CreateAddressLabelPdfFromAddressSetWithPlaceholder(
                    ((KasAddressList)LstCustomerAdressSets.SelectedItem).ID,
                    "Company Logo/Info",
                    Settings._instance.pdfExport.rsPvSt,
                    pathOut);

                Logger.Log("PDF seems OK", Logger.LogType.Info);


            }

            // The address set list is refreshed for the selected customer whether or not a PDF was
            // written.
            RefreshAddressSetListItems((LstCustomers.SelectedItem as Customer).ID);
        }
        catch (Exception ex)
        {
            Logger.Log("Error while generating labels: " + ex.Message, Logger.LogType.Error);
        }
    }

    /// <summary>
    /// Subscribes each numeric layout control to the auto-save handler. Only the twelve controls
    /// from GetPdfExportControls are hooked, so the text boxes, check boxes and the other three
    /// numeric controls are stored only when a save runs for another reason.
    /// </summary>
    private void HookPdfExportOptionEvents()
    {
        try
        {
            foreach (var control in GetPdfExportControls())
            {
                control.ValueChanged += PdfExportOption_OnValueChanged;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Error while hooking pdf export margins: " + ex.Message, Logger.LogType.Error);
        }
    }

    /// <summary>
    /// Copies the stored export settings into the form, falling back to a new PdfExportSettings
    /// when none is stored yet.
    /// </summary>
    private void LoadPdfExportOptions()
    {
        try
        {
            // The settings object is read once into this local. If the change handlers are already
            // hooked, each assignment below can replace Settings._instance.pdfExport through a
            // save, but the remaining values still come from this original object.
            PdfExportSettings settings = Settings._instance.pdfExport ?? new PdfExportSettings();

            NudExpMargCellPaddingTop.Value = (decimal)settings.cellPaddingTopMm;
            NudExpMargCellPaddingBot.Value = (decimal)settings.cellPaddingBottomMm;
            NudExpMargCellPaddingLeft.Value = (decimal)settings.cellPaddingLeftMm;
            NudExpMargCellPaddingRight.Value = (decimal)settings.cellPaddingRightMm;

            TbExpMargMarginTop.Value = (decimal)settings.pageMarginTopMm;
            TbExpMargMarginBottom.Value = (decimal)settings.pageMarginBottomMm;
            TbExpMargMarginLeft.Value = (decimal)settings.pageMarginLeftMm;
            TbExpMargMarginRight.Value = (decimal)settings.pageMarginRightMm;

            NudExpRnsPlzcount.Value = settings.rsNumGrouped;
            TbExpMargRowsPerPage.Value = settings.rowsPerPage;
            NudExpMargColumnsPerPage.Value = settings.columnsPerPage;
            NudExpMargFontSize.Value = (decimal)settings.fontSize;
            NudExpMargSmallFontSize.Value = (decimal)settings.smallFontSize;


            CbExpRnsPvSt.IsChecked = settings.rsPvSt;
            CbExpRnsEnable.IsChecked = settings.exportRunningSheets;
            TbExpRnsKNrAbs.Text = settings.rsKNrAbs;
            TbExpRnsKNrEmp.Text = settings.rsKNrEmp;
            TbExpRnsZKZ.Text = settings.rsZKZ;
            TbExpRnsIntVer.Text = settings.rsIntVer;
            TbExpRnsLaufz.Text = settings.rsLaufz;
            TbExpRnsEinldat.Text = settings.rsEinldat;
            TbExpRnsAMANr.Text = settings.rsAMANr;
            TbExpRnsBundGew.Text = settings.rsBundGew;
            NudExpRnsPalNr.Value = settings.rsPalNr;
            NudExpRnsBundNrPal.Value = settings.rsBundNrPal;


        }
        catch (Exception ex)
        {
            Logger.Log("Error while loading PDF Export Options: " + ex.Message, Logger.LogType.Error);
        }
    }

    /// <summary>
    /// Builds a new PdfExportSettings from the current control values and writes it to disk.
    /// Because a new object replaces the stored one, any member not assigned here takes whatever
    /// value the PdfExportSettings constructor gives it.
    /// </summary>
    private void SavePdfExportOptions()
    {
        // Integer fields carry fallbacks for an empty control, e.g. rowsPerPage becomes 7 and
        // columnsPerPage 3; empty double fields become 0.
        Settings._instance.pdfExport = new PdfExportSettings
        {
            cellPaddingTopMm = ReadDouble(NudExpMargCellPaddingTop),
            cellPaddingBottomMm = ReadDouble(NudExpMargCellPaddingBot),
            cellPaddingLeftMm = ReadDouble(NudExpMargCellPaddingLeft),
            cellPaddingRightMm = ReadDouble(NudExpMargCellPaddingRight),

            pageMarginTopMm = ReadDouble(TbExpMargMarginTop),
            pageMarginBottomMm = ReadDouble(TbExpMargMarginBottom),
            pageMarginLeftMm = ReadDouble(TbExpMargMarginLeft),
            pageMarginRightMm = ReadDouble(TbExpMargMarginRight),

            rowsPerPage = ReadInt(TbExpMargRowsPerPage, 7),
            columnsPerPage = ReadInt(NudExpMargColumnsPerPage, 3),
            fontSize = ReadDouble(NudExpMargFontSize),
            smallFontSize = ReadDouble(NudExpMargSmallFontSize),

            rsKNrAbs = TbExpRnsKNrAbs.Text,
            rsKNrEmp = TbExpRnsKNrEmp.Text,
            rsZKZ = TbExpRnsZKZ.Text,
            rsIntVer = TbExpRnsIntVer.Text,
            rsLaufz = TbExpRnsLaufz.Text,
            rsEinldat = TbExpRnsEinldat.Text,
            rsAMANr = TbExpRnsAMANr.Text,
            rsBundGew = TbExpRnsBundGew.Text,
            rsPalNr = ReadInt(NudExpRnsPalNr, 1),
            rsBundNrPal = ReadInt(NudExpRnsBundNrPal, 20),
            rsNumGrouped = ReadInt(NudExpRnsPlzcount, 25),
            rsPvSt = (bool)CbExpRnsPvSt.IsChecked,
            exportRunningSheets = (bool)CbExpRnsEnable.IsChecked
        };

        Settings.Save();
    }

    /// <summary>
    /// Persists the options after each change of a hooked numeric control, so layout changes
    /// survive without pressing the start button.
    /// </summary>
    private void PdfExportOption_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        SavePdfExportOptions();
    }

    /// <summary>
    /// An empty NumericUpDown, whose Value is null, reads as 0.
    /// </summary>
    private double ReadDouble(NumericUpDown control)
    {
        return (double)(control.Value ?? 0m);
    }

    /// <summary>
    /// Math.Round on a decimal rounds halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4;
    /// a null Value yields the fallback.
    /// </summary>
    private int ReadInt(NumericUpDown control, int fallback)
    {
        return (int)Math.Round(control.Value ?? fallback);
    }

    /// <summary>
    /// Lists the layout controls whose changes are auto-saved; a control added here gets the
    /// handler on the next call to HookPdfExportOptionEvents.
    /// </summary>
    private NumericUpDown[] GetPdfExportControls()
    {
        return new[]
        {
            NudExpMargCellPaddingTop,
            NudExpMargCellPaddingBot,
            NudExpMargCellPaddingLeft,
            NudExpMargCellPaddingRight,
            TbExpMargMarginTop,
            TbExpMargMarginBottom,
            TbExpMargMarginLeft,
            TbExpMargMarginRight,
            TbExpMargRowsPerPage,
            NudExpMargColumnsPerPage,
            NudExpMargFontSize,
            NudExpMargSmallFontSize
        };
    }


    #endregion

    #region Customers

    /// <summary>
    /// Copies the sender address text onto the stored customer whose ID equals customers.current,
    /// which may differ from the one selected in the list; the selection only decides whether
    /// anything happens.
    /// </summary>
    private void TbSettingsCustomerSenderAddress_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (LstSettingsCustomers.SelectedIndex == -1) return;

        // Every customer with a matching ID is updated, so duplicate IDs would all receive the
        // text. No save happens here.
        foreach (Customer cus in Settings._instance.customers.customers)
        {
            if (cus.ID == Settings._instance.customers.current.ID)
            {
                cus.sender_address = TbSettingsCustomerSenderAddress.Text;
            }
        }



    }

    #endregion

    #region Settings

    /// <summary>
    /// Removes the selected country and clears the selection; the refresh then saves the country
    /// list.
    /// </summary>
    private void BtnSettingsRemoveCountry_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedCountry != null)
        {
            Global._instance.countries.Remove(_selectedCountry);
            _selectedCountry = null;
        }

        RefreshCountryView();
    }

    /// <summary>
    /// Saves the global data, rebuilds the country and alternative lists and restores both
    /// selections by their previous index. For example, after the third of five countries is
    /// removed, preIndex is still 2, so the country that followed it becomes selected.
    /// </summary>
    public void RefreshCountryView()
    {
        // Setting list items and text boxes below raises selection and text change events whose
        // handlers call this method again; the flag makes those nested calls return at once, and
        // the finally block clears it on every exit.
        if (_suppressCountryRefresh) return;

        try
        {
            _suppressCountryRefresh = true;
            // Saving comes first, so each handler that ends in this refresh also persists its
            // change.
            Global.Save();

            int preIndexAlternatives = LbSettingsAlternatives.SelectedIndex;
            int preIndex = CountryList.SelectedIndex;

            LbSettingsAlternatives.Items.Clear();
            try
            {
                CountryList.Items.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log("Error while clearing country list: " + ex.Message, Logger.LogType.Error);
            }


            // The list holds only names, so the selected country is found again by its name
            // string.
            foreach (Country country in Global._instance.countries)
            {
                CountryList.Items.Add(country.name);
            }

            try
            {
                CountryList.SelectedIndex = preIndex;
            }
            catch (Exception ex)
            {
                Logger.Log("Error while setting selected item: " + ex.Message, Logger.LogType.Error);
            }

            try
            {
                // With nothing selected SelectedItems is empty and the index access throws; the
                // catch then leaves no country selected and the method returns before filling the
                // details.
                _selectedCountry = Country.GetByName(CountryList.SelectedItems[0].ToString());
            }
            catch (Exception ex)
            {
                _selectedCountry = null;
                Logger.Log("Error while getting country: " + ex.Message, Logger.LogType.Error);
            }

            if (_selectedCountry == null) return;

            foreach (string alt in _selectedCountry.alternatives)
            {
                LbSettingsAlternatives.Items.Add(alt);
            }

            // These assignments raise the TextChanged handlers, which the re-entry flag turns into
            // no-ops apart from writing the same trimmed values back.
            TbSettingsCountryName.Text = _selectedCountry.name;
            TbSettingsCountryTranslation.Text = _selectedCountry.translation;

            try
            {
                LbSettingsAlternatives.SelectedIndex = preIndexAlternatives;
            }
            catch (Exception ex)
            {
                Logger.Log("Error while setting selected item: " + ex.Message, Logger.LogType.Error);
            }
        }
        finally
        {
            _suppressCountryRefresh = false;
        }
    }

    /// <summary>
    /// Removes each selected alternative from the current country by its text, then redraws the
    /// lists.
    /// </summary>
    private void BtnSettingsRemoveSelectedAlternatives_OnClick(object? sender, RoutedEventArgs e)
    {
        foreach (var item in LbSettingsAlternatives.SelectedItems)
        {
            try
            {
                _selectedCountry.alternatives.Remove(item.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log("Error while removing alternatives: " + ex.Message, Logger.LogType.Error);
            }
        }

        RefreshCountryView();
    }

    /// <summary>
    /// Adds the trimmed text as a new alternative of the selected country; blank input or no
    /// selected country does nothing, and duplicates are not checked here.
    /// </summary>
    private void BtnSettingsNewCountryAlternative_OnClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TbSettingsNewCountryAlternative.Text) || _selectedCountry == null)
            return;

        _selectedCountry.alternatives.Add(TbSettingsNewCountryAlternative.Text.Trim());
        RefreshCountryView();
    }

    /// <summary>
    /// Writes the trimmed translation into the selected country on each keystroke. Blank text is
    /// ignored, so clearing the box keeps the last non-blank translation.
    /// </summary>
    private void TbSettingsCountryTranslation_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TbSettingsCountryTranslation.Text) && _selectedCountry != null)
        {
            _selectedCountry.translation = TbSettingsCountryTranslation.Text.Trim();
            RefreshCountryView();
        }
    }

    /// <summary>
    /// Renames the selected country on each keystroke and redraws, so the list entry follows the
    /// typed name; blank text keeps the old name.
    /// </summary>
    private void TbSettingsCountryName_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TbSettingsCountryName.Text) && _selectedCountry != null)
        {
            _selectedCountry.name = TbSettingsCountryName.Text.Trim();
            RefreshCountryView();
        }
    }

    /// <summary>
    /// Adds a country with the text as typed, without trimming; blank text is ignored.
    /// </summary>
    private void BtnSettingsNewCountry_OnClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TbSettingsNewCountry.Text)) return;

        Global._instance.countries.Add(new Country(TbSettingsNewCountry.Text));
        RefreshCountryView();
    }

    /// <summary>
    /// Looks up the country behind the first selected name and shows its details.
    /// </summary>
    private void CountryList_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _selectedCountry = Country.GetByName(CountryList.SelectedItems[0].ToString());
        RefreshCountryView();
    }

    /// <summary>
    /// Appends one country per entry of the ISO3166 list. Nothing checks for existing entries, so a
    /// second click adds the whole list again.
    /// </summary>
    private void BtnSettingsInsertDefaultCountries_OnClick(object? sender, RoutedEventArgs e)
    {
        foreach (var country in ISO3166.Country.List)
        {
            // The English name serves as both name and translation, and the three- and two-letter
            // codes become alternatives, e.g. a country gets alternatives like "DEU" and "DE".
            Global._instance.countries.Add(new Country(country.Name, country.Name, new List<string> { country.ThreeLetterCode, country.TwoLetterCode }));
        }
        RefreshCountryView();
    }

    #endregion

    #region Wiki / Nav tree

    /// <summary>
    /// Asks for a name and creates an empty Markdown file in the folder chosen by
    /// GetSelectedWikiTargetDirectory, then redraws the navigation tree.
    /// </summary>
    private async void BtnWikiAddFile_OnClick(object? sender, RoutedEventArgs e)
    {
        string? fileName = await NamingWindow.Show(this, "", "Bitte geben Sie einen Namen ein:");
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        fileName = fileName.Trim();

        // The extension check ignores case, so "Notes" becomes "Notes.md" while "Notes.MD" stays
        // as typed.
        if (!fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            fileName += ".md";

        string? rootPath = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);

        if (!Directory.Exists(rootPath))
            Directory.CreateDirectory(rootPath);

        try
        {
            if (PathUtilities.HasInvalidFileNameChars(fileName))
            {
                MessageBox.Show(this,
                    "Der Dateiname enthält ungültige Zeichen.",
                    "Fehler",
                    MessageBoxButton.Ok);
                return;
            }

            string selectedPath = GetSelectedWikiTargetDirectory();
            Directory.CreateDirectory(selectedPath);

            string fullPath = Path.Combine(selectedPath, fileName);

            // File.WriteAllText creates the file, and a file with the same name in that folder is
            // overwritten with empty content.
            File.WriteAllText(fullPath, "");

            PopulateNavTree(selectedPath, fullPath);
        }
        catch (Exception exception)
        {
            // Failures show the stack trace to the user and log only the message.
            MessageBox.Show(
                this,
                exception.StackTrace,
                "Fehler",
                MessageBoxButton.Ok);

            Logger.Log("Error while adding wiki file: " + exception.Message, Logger.LogType.Error);
        }
    }

    /// <summary>
    /// Same flow as adding a file, but creates a folder under the selected wiki directory and adds
    /// no extension.
    /// </summary>
    private async void BtnWikiAddFolder_OnClick(object? sender, RoutedEventArgs e)
    {
        string? folderName = await NamingWindow.Show(this, "", "Bitte geben Sie einen Namen ein:");
        if (string.IsNullOrWhiteSpace(folderName))
            return;

        folderName = folderName.Trim();

        string? rootPath = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);

        if (!Directory.Exists(rootPath))
            Directory.CreateDirectory(rootPath);

        try
        {
            if (PathUtilities.HasInvalidFileNameChars(folderName))
            {
                MessageBox.Show(this,
                    "Der Ordnername enthält ungültige Zeichen.",
                    "Fehler",
                    MessageBoxButton.Ok);
                return;
            }

            string selectedPath = GetSelectedWikiTargetDirectory();
            string fullPath = Path.Combine(selectedPath, folderName);

            // Directory.CreateDirectory does nothing when the folder exists, so an existing name
            // gives no error.
            Directory.CreateDirectory(fullPath);

            PopulateNavTree(selectedPath, fullPath);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                exception.StackTrace,
                "Fehler",
                MessageBoxButton.Ok);

            Logger.Log("Error while adding wiki folder: " + exception.Message, Logger.LogType.Error);
        }
    }

    #endregion

    #region Treeview Edit

    /// <summary>
    /// Renames the selected address set through the naming dialog, then saves and redraws the set
    /// list of the selected customer.
    /// </summary>
    private async void MnIAdSetRename_OnClick(object? sender, RoutedEventArgs e)
    {
        int currentID = (LstCustomerAdressSets.SelectedItem as KasAddressList)?.ID ?? -1;
        int cus_id = (LstCustomers.SelectedItem as Customer)?.ID ?? -1;
        KasAddressList current_set = new KasAddressList("");
        // The set is found by ID in the stored list; when no ID matches, the empty placeholder set
        // is renamed and nothing stored changes.
        foreach (KasAddressList addressSet in Settings._instance.addressSets.addresses)
        {
            if (addressSet.ID == currentID)
            {
                current_set = addressSet;
            }
        }

        // The set and customer IDs above are -1 when nothing is selected, and this check then
        // skips the rename.
        if (LstCustomerAdressSets.SelectedItems.Count > 0)
        {
            try
            {
                
                string? result = await NamingWindow.Show(this, current_set.Name, "Bitte geben Sie einen Namen ein:");
               
                // Any non-null result is applied, including an empty string; the name is not
                // trimmed.
                if (result is not null)
                {

                    current_set.Name = result;
                    Settings.Save();
                    RefreshAddressSetListItems(cus_id);

                }
           
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    ex.StackTrace,
                    "Fehler",
                    MessageBoxButton.Ok);

                Logger.Log("Error while renaming address set: " + ex.Message, Logger.LogType.Error);
            }
        }
    }

    #endregion

    #region Customer/Contact data

    /// <summary>
    /// Removes the selected customer from the stored list and redraws the customer list.
    /// </summary>
    private void BtnDeleteCustomer_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LstSettingsCustomers.SelectedIndex == -1) return;

        try
        {
            Settings._instance.customers.customers.Remove(LstSettingsCustomers.SelectedItem as Customer);   
        }

        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Unknown Error: " + ex.Message,
                "Error",
                MessageBoxButton.Ok);
            Logger.Log("Error while deleting customer: " + ex.Message, Logger.LogType.Error);
        }

        RefreshCustomerItems(0);
    }

    #endregion

    #region Shortener / Calcman

    /// <summary>
    /// Shows the calculation panel, then starts the shortener for the selected address set; without
    /// a selection the panel still appears and a notice is shown.
    /// </summary>
    private void BtnShorten_OnClick(object? sender, RoutedEventArgs e)
    {
        MakeCalcManVisible();

        if (LstCustomerAdressSets.SelectedIndex == -1)
        {
            MessageBox.Show(null,
                "Bitte zunächst ein Adress-Set auswählen",
                "Kein Adress-Set ausgewählt",
                MessageBoxButton.Ok);

            return;
        }

        StartAddressShortener(LstCustomerAdressSets.SelectedItem as KasAddressList);
    }

    #endregion

    #region Settings UI

    /// <summary>
    /// Sets the CSV separator from the clicked button's caption. "TAB" and "SPACE" map to the tab
    /// and space characters; any other caption, e.g. ";", is used as it is.
    /// </summary>
    private void ChangeCSVDivider(object? sender, RoutedEventArgs e)
    {
        try
        {
            string? divider = (sender as Button).Content as string;
            if (divider == "TAB") divider = "\t";
            if (divider == "SPACE") divider = " ";
            TbSettingsCustomerCsvSeparator.Text = divider;
            Settings.Save();
        }
        catch (Exception ex)
        {
            Logger.Log("Error while changing CSV divider: " + ex.Message, Logger.LogType.Error);
        }
    }

    /// <summary>
    /// Asks for confirmation and deletes the selected address set, then saves and redraws the list
    /// of the selected customer.
    /// </summary>
    private async void MnIAdSetDelete_OnClick(object? sender, RoutedEventArgs e)
    {
        var result = await MessageBox.Show(
            this,
            "Wirklich löschen?",
            "",
            MessageBoxButton.YesNo);

        if (result == MessageBoxResult.Yes)
        {
            // -1 when nothing is selected, so no set matches below.
            int cur_cus_id = (LstCustomers.SelectedItem as Customer)?.ID ?? -1;
            int currentID = (LstCustomerAdressSets.SelectedItem as KasAddressList)?.ID ?? -1;
            try
            {
                foreach (KasAddressList addressSet in Settings._instance.addressSets.addresses)
                {
                    if (addressSet.ID == currentID)
                    {
                        // The break right after the removal ends the loop, so enumeration does not
                        // continue over the changed list.
                        Settings._instance.addressSets.addresses.Remove(addressSet);
                        Settings.Save();
                        RefreshAddressSetListItems(cur_cus_id);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    ex.StackTrace,
                    "Fehler",
                    MessageBoxButton.Ok);

                Logger.Log("Error while deleting address set: " + ex.Message,
                    Logger.LogType.Error);
            }
        }
    }


    /// <summary>
    /// Saves the global data on every text change, i.e. on each keystroke in the boxes that use
    /// this handler.
    /// </summary>
    private void Tb_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        Global.Save();

    }

    #endregion

    #region UI Events (Otherstuff)

    /// <summary>
    /// Rebuilds the wiki navigation tree with both arguments null.
    /// </summary>
    private void BtnReloadWiki_OnClick(object? sender, RoutedEventArgs e)
    {
        PopulateNavTree(null, null);
    }

    /// <summary>
    /// Same flow as the shortener button, but starts the address repairer.
    /// </summary>
    private void BtnRepair_OnClick(object? sender, RoutedEventArgs e)
    {
        MakeCalcManVisible();
        if (LstCustomerAdressSets.SelectedIndex == -1)
        {
            MessageBox.Show(null,
                "Bitte zunächst ein Adress-Set auswählen",
                "Kein Adress-Set ausgewählt",
                MessageBoxButton.Ok);

            return;
        }

        StartAddressRepairer(LstCustomerAdressSets.SelectedItem as KasAddressList);
    }

    #endregion

    #region Combinations

    /// <summary>
    /// Moves the selected set one place up by removing it and inserting it one index earlier, e.g.
    /// from index 3 to 2, and keeps it selected. At index 0 the selection handler has already
    /// disabled this button.
    /// </summary>
    private void BtnCombineAddressSetSortUp_OnClick(object? sender, RoutedEventArgs e)
    {
        KasAddressList? movedItem = LstCombineAddressSetSort.SelectedItem as KasAddressList;
        int preIndex = LstCombineAddressSetSort.SelectedIndex;

        if (LstCombineAddressSetSort.SelectedIndex == -1) return;

        try
        {
            LstCombineAddressSetSort.Items.RemoveAt(preIndex);
            LstCombineAddressSetSort.Items.Insert(preIndex - 1, movedItem);
            LstCombineAddressSetSort.SelectedIndex = preIndex - 1;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mirror of moving up: the set is reinserted one index later and stays selected.
    /// </summary>
    private void BtnCombineAddressSetSortDown_OnClick(object? sender, RoutedEventArgs e)
    {
        KasAddressList? movedItem = LstCombineAddressSetSort.SelectedItem as KasAddressList;
        int preIndex = LstCombineAddressSetSort.SelectedIndex;

        if (LstCombineAddressSetSort.SelectedIndex == -1) return;

        try
        {
            LstCombineAddressSetSort.Items.RemoveAt(preIndex);
            LstCombineAddressSetSort.Items.Insert(preIndex + 1, movedItem);
            LstCombineAddressSetSort.SelectedIndex = preIndex + 1;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Enables the move buttons by position: a single item disables both, the first disables up,
    /// the last disables down, any other index enables both.
    /// </summary>
    private void LstCombineAddressSetSort_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LstCombineAddressSetSort.SelectedIndex == LstCombineAddressSetSort.Items.Count - 1 &&
            LstCombineAddressSetSort.SelectedIndex == 0)
        {
            BtnCombineAddressSetSortUp.IsEnabled = false;
            BtnCombineAddressSetSortDown.IsEnabled = false;
        }
        else if (LstCombineAddressSetSort.SelectedIndex == 0)
        {
            BtnCombineAddressSetSortDown.IsEnabled = true;
            BtnCombineAddressSetSortUp.IsEnabled = false;
        }
        else if (LstCombineAddressSetSort.SelectedIndex == LstCombineAddressSetSort.Items.Count - 1)
        {
            BtnCombineAddressSetSortUp.IsEnabled = true;
            BtnCombineAddressSetSortDown.IsEnabled = false;
        }
        else
        {
            BtnCombineAddressSetSortDown.IsEnabled = true;
            BtnCombineAddressSetSortUp.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens a preview window, not modal, with the persons of the first selected address set.
    /// </summary>
    private void MnIAdSetView_OnClick(object? sender, RoutedEventArgs e)
    {
        if (LstCustomerAdressSets.SelectedItems.Count > 0)
        {
            PreviewWindow previewWindow = new PreviewWindow((LstCustomerAdressSets.SelectedItems[0] as KasAddressList).KasPersons);
            previewWindow.Show();
        }
    }

    /// <summary>
    /// Switches the main tab control to index 1 only while the address management view is visible.
    /// </summary>
    private void BtnAdmgmt_OnClick(object? sender, RoutedEventArgs e)
    {
        if (Addressmanagement.IsVisible) TcMain.SelectedIndex = 1;
    }
    
    #endregion
}
