/*
 * Handles the main window's customer, address-set, combine and wiki actions. Customer and
 * address-set edits write straight into the shared Settings._instance collections and reach disk
 * only through Settings.Save(). The customer lists, the address-set list and the combine order
 * list are rebuilt from those collections after changes. The wiki side rebuilds a TreeViewItem
 * tree from _wikiService on every refresh, so expansion and selection are restored by searching
 * for a path. The selected node drives both the Markdown view and the edit button through
 * _selectedWikiFilePath, and the path pickers store into Global._instance and save at once.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia;
using Newtonsoft.Json;
using PriviLin.Wiki;

namespace PriviLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the project page through the shell, so the OS default handler is used; a failure
        /// to launch is only logged.
        /// </summary>
        private void MnuGit_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://git.example/owner/project",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Log("Error while starting process: " + ex.Message, Logger.LogType.Error);
            }
        }

        private void BtnCheck_OnClick(object sender, RoutedEventArgs e)
        {
            // Switches back to the calculation panel before validating, so the panel changes even
            // when no set is selected.
            MakeCalcManVisible();
            if (LstCustomerAdressSets.SelectedIndex == -1)
            {
                MessageBox.Show(null, "Bitte zunächst ein Adress-Set auswählen", "Kein Adress-Set ausgewählt",
                    MessageBoxButton.Ok);
                return;
            }

            // SelectedItem is cast directly, because RefreshAddressSetListItems fills this list
            // only with KasAddressList items; only the set's ID is passed on.
            StartAddressCheck(((KasAddressList)LstCustomerAdressSets.SelectedItem).ID);
        }

        /// <summary>
        /// Shows the combine panel and hides the other two; the three grids are kept mutually
        /// exclusive here and in MakeCalcManVisible.
        /// </summary>
        private void BtnCombine_OnClick(object sender, RoutedEventArgs e)
        {
            GrdCalcMan.IsVisible = false;
            GrdCombineTypes.IsVisible = true;
            GrdExportMarginOptions.IsVisible = false;
        }

        private void MakeCalcManVisible()
        {
            GrdCalcMan.IsVisible = true;
            GrdCombineTypes.IsVisible = false;
            GrdExportMarginOptions.IsVisible = false;
        }

        // ===== WIKI ===== 

        private async void NavTree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change only triggers a reload; ReloadWikiItem reads the current NavTree
            // selection itself rather than the event arguments.
            ReloadWikiItem();
        }

        /// <summary>
        /// Loads the selected file's Markdown when a non-folder node is selected, and records its
        /// path for EditButton_Click. For a folder or no selection, the path is cleared and editing
        /// is disabled, but the Markdown view keeps the last loaded content. Being async void, it
        /// returns to its caller at the first await, so callers cannot wait for the load to finish.
        /// </summary>
        private async void ReloadWikiItem()
        {
            if (NavTree.SelectedItem is TreeViewItem node && node.Tag is WikiItem item && !item.IsFolder)
            {
                // The path is stored before the await, so it matches the node that was selected
                // when the load began.
                _selectedWikiFilePath = item.Path;
                string content = await _wikiService.LoadFileContentAsync(item.Path);
                MsvWikiView.Markdown = content;
                EditButton.IsEnabled = true;
            }
            else
            {
                _selectedWikiFilePath = null;
                EditButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Replaces the whole tree on each call, so any expansion made by the user is lost;
        /// expandToPath and selectPath restore what should be visible. If the service or node
        /// building throws before ItemsSource is assigned, the error is logged and the previous
        /// tree stays in place.
        /// </summary>
        public void PopulateNavTree(string? expandToPath = null, string? selectPath = null)
        {
            try
            {
                var rootItems = _wikiService.GetRootItems();
                var nodes = new List<TreeViewItem>();

                foreach (var item in rootItems)
                {
                    nodes.Add(BuildNode(item));
                }

                NavTree.ItemsSource = nodes;

                if (!string.IsNullOrWhiteSpace(expandToPath))
                {
                    // Only the ancestors of the matching node are expanded; the discarded out
                    // value means the match is not selected.
                    ExpandAndFindNode(nodes, expandToPath, out _);
                }

                if (!string.IsNullOrWhiteSpace(selectPath))
                {
                    // Searched separately from expandToPath, so selecting a file also expands
                    // every folder above it; EditButton_Click passes the same path for both.
                    if (ExpandAndFindNode(nodes, selectPath, out TreeViewItem? selectedNode) && selectedNode != null)
                    {
                        NavTree.SelectedItem = selectedNode;
                    }
                }
                
                // Called explicitly so the view and edit button are updated even when no selection
                // change fires, for example when selectPath is empty or not found.
                ReloadWikiItem();
            }
            catch (Exception e)
            {
                Logger.Log("Error while populating nav tree: " + e.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Recursively mirrors a WikiItem into a TreeViewItem and keeps the WikiItem in Tag; other
        /// handlers read Tag to get the path and folder flag back. Children are walked only for
        /// folders, so a file's Children are ignored.
        /// </summary>
        private TreeViewItem BuildNode(WikiItem item)
        {
            var node = new TreeViewItem
            {
                Header = item.Name,
                Tag = item
            };

            if (item.IsFolder)
            {
                foreach (var child in item.Children)
                {
                    node.Items.Add(BuildNode(child));
                }
            }

            return node;
        }

        /// <summary>
        /// Resolves where new wiki content would go. A selected folder yields its own path, a
        /// selected file yields its containing directory, and no selection (or a file path with no
        /// directory part) falls back to the configured storage root. For example, a selected file
        /// at root/Guides/a.md gives root/Guides. If anything throws, the error is logged and null
        /// is returned.
        /// </summary>
        private string GetSelectedWikiTargetDirectory()
        {
            try
            {
                var root = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);
                if (NavTree.SelectedItem is TreeViewItem node && node.Tag is WikiItem item)
                {
                    if (item.IsFolder)
                    {
                        return item.Path;
                    }

                    var directory = System.IO.Path.GetDirectoryName(item.Path);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        return directory;
                    }
                }

                return root;
            }
            catch (Exception e)
            {
                Logger.Log("Error while getting selected wiki target directory: " + e.Message, Logger.LogType.Error);
            }

            return null;
        }

        /// <summary>
        /// Compares two paths after normalizing them, expanding them to full paths and trimming
        /// trailing separators, ignoring case only on Windows. For example, C:\Wiki\ and c:\wiki
        /// are equal on Windows, while /wiki/ and /Wiki differ on other systems.
        /// </summary>
        private static bool PathsEqual(string? left, string? right)
        {
            left = PathUtilities.NormalizeFileSystemPath(left);
            right = PathUtilities.NormalizeFileSystemPath(right);

            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // GetFullPath resolves relative segments such as .. against the current directory, so
            // two spellings of one location compare equal.
            var normalizedLeft = System.IO.Path.GetFullPath(left).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            var normalizedRight = System.IO.Path.GetFullPath(right).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            return string.Equals(normalizedLeft, normalizedRight, comparison);
        }

        /// <summary>
        /// Tries each root in order and stops at the first subtree that contains the target, so the
        /// service's root order decides which match wins.
        /// </summary>
        private bool ExpandAndFindNode(IEnumerable<TreeViewItem> nodes, string? targetPath, out TreeViewItem? foundNode)
        {
            foreach (var node in nodes)
            {
                if (TryExpandToPath(node, targetPath, out foundNode))
                {
                    return true;
                }
            }

            foundNode = null;
            return false;
        }
        
        /// <summary>
        /// Depth-first, pre-order search: a node whose WikiItem path matches is returned before its
        /// children are examined. Each ancestor sets IsExpanded on the way back from a match, which
        /// makes the match visible; the matched node itself is not expanded. Example: the target
        /// root/A/B/x.md expands A and B and returns the x.md node.
        /// </summary>
        private bool TryExpandToPath(TreeViewItem node, string? targetPath, out TreeViewItem? foundNode)
        {
            if (node.Tag is WikiItem wikiItem && PathsEqual(wikiItem.Path, targetPath))
            {
                foundNode = node;
                return true;
            }

            foreach (var childObj in node.Items)
            {
                // Only TreeViewItem children are searched; any other object in Items is passed
                // over.
                if (childObj is TreeViewItem childNode && TryExpandToPath(childNode, targetPath, out foundNode))
                {
                    node.IsExpanded = true;
                    return true;
                }
            }

            foundNode = null;
            return false;
        }

        /// <summary>
        /// Opens the wiki root in the OS file handler through shell execution; a missing directory
        /// returns silently, and a launch failure is logged.
        /// </summary>
        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var root = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);
            if (!Directory.Exists(root))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = root,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Log("Error while starting process: " + ex.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a new wiki root, shows it, stores it in Global and saves at once.
        /// Cancelling the picker leaves everything unchanged.
        /// </summary>
        private async void BtnWikiPath_Click(object sender, RoutedEventArgs e)
        {
            var files = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Wiki Pfad wählen",
                AllowMultiple = false
            });
            if (files == null || files.Count == 0)
            {
                return;
            }

            var selectedPath = PathUtilities.NormalizeFileSystemPath(files[0].Path);
            TbWikiPath.Text = selectedPath;
            Global._instance.wiki_storage_path = selectedPath;
            Global.Save();
            
            // The service is replaced only after the new path has been stored and saved, and the
            // tree is then rebuilt from it without restoring any selection.
            _wikiService = new WikiService();
            PopulateNavTree();
        }

        /// <summary>
        /// Stores the chosen font folder in Global and saves; no text box is updated here.
        /// </summary>
        private async void BtnFontPath_Click(object sender, RoutedEventArgs e)
        {
            var files = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Font Pfad wählen",
                AllowMultiple = false
            });
            if (files == null || files.Count == 0)
            {
                return;
            }

            var selectedPath = PathUtilities.NormalizeFileSystemPath(files[0].Path);
            Global._instance.font_path = selectedPath;
            Global.Save();
        }
        
        private async void BtnConfigPath_Click(object sender, RoutedEventArgs e)
        {
            var files = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Config Pfad wählen",
                AllowMultiple = false
            });
            if (files == null || files.Count == 0)
            {
                return;
            }
            var selectedPath = PathUtilities.NormalizeFileSystemPath(files[0].Path);
            // SetConfigPath may adjust the value, so the text box shows config_path as stored
            // rather than the raw picked path.
            Global._instance.SetConfigPath(selectedPath);
            TbConfigPath.Text = Global._instance.config_path;
            Global.Save();
            // The restart notice is not awaited, so the handler finishes while the dialog is still
            // open.
            _ = MessageBox.Show(this,
                "Bitte starten Sie das Programm neu, um die Änderungen wirksam zu machen.",
                "Achtung", MessageBoxButton.Ok);
        }
        

        /// <summary>
        /// Runs a combine operation with a progress window owned by _instance. Perform returns two
        /// optional address lists; each non-null one is given owner_id and appended to the shared
        /// address sets, then settings are saved and the progress window is closed. Because this is
        /// async void, an exception thrown after the first await does not reach a caller's
        /// try/catch.
        /// </summary>
        private async void StartCombine(List<KasAddressList> address_lists, int owner_id, string type,
            CombineAddresses.CombineType comb_type)
        {
            ProgressWindow pw = new ProgressWindow();
            pw.Show(_instance);
            var combine = new CombineAddresses(pw);
            // The two check box values are passed as their nullable IsChecked values; Perform
            // decides how null is treated.
            var results = await combine.Perform(address_lists, type, comb_type,
                CbMergeExportUnmerged.IsChecked,
                CbMergeDeleteOld.IsChecked);
            // Owners are set before either list is added, so no list is stored without its
            // owner_id.
            if (results.Item1 != null)
            {
                results.Item1.owner_id = owner_id;
            }

            if (results.Item2 != null)
            {
                results.Item2.owner_id = owner_id;
            }

            if (results.Item1 != null)
            {
                Settings._instance.addressSets.addresses.Add(results.Item1);
            }

            if (results.Item2 != null)
            {
                Settings._instance.addressSets.addresses.Add(results.Item2);
            }

            // Saved once, after both additions.
            Settings.Save();
            pw.Close();
        }

        /// <summary>
        /// Appends a blank Customer, saves, rebuilds both customer lists and then selects the last
        /// entry. That entry is the new customer, because RefreshCustomerItems adds customers in
        /// collection order. Selecting it fills the detail fields through
        /// LstSettingsCustomers_OnSelectionChanged.
        /// </summary>
        private void BtnSettingsAddCustomer_OnClick(object sender, RoutedEventArgs e)
        {
            Settings._instance.customers.customers.Add(new Customer());
            TbSettingsCustomerDescription.Text = "";
            TbSettingsCustomerName.Text = "";
            TbSettingsCustomerPatchInfo.Text = "";
            TbSettingsCustomerName.Focus();
            Settings.Save();
            RefreshCustomerItems(0);
            try
            {
                // With the list just rebuilt from the collection, Count - 1 is the new customer's
                // index; a failure to set it is logged.
                LstSettingsCustomers.SelectedIndex = LstSettingsCustomers.Items.Count - 1;
            }
            catch (Exception exception)
            {
                Logger.Log("Error while setting selected item: " + exception.Message, Logger.LogType.Error);
            }
        }


        /// <summary>
        /// Copies the name into every customer whose ID equals the current customer's ID. The
        /// change stays in memory until Settings.Save() runs, for example from the save button.
        /// </summary>
        private void TbSettingsCustomerName_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (LstSettingsCustomers.SelectedIndex == -1)
            {
                return;
            }

            foreach (Customer customer in Settings._instance.customers.customers)
            {
                if (customer.ID == Settings._instance.customers.current.ID)
                {
                    customer.name = TbSettingsCustomerName.Text;
                }
            }
        }

        /// <summary>
        /// Loads the selected customer into the detail fields. Controls are disabled first and
        /// re-enabled only after loading, so a cleared selection leaves them disabled.
        /// </summary>
        private void LstSettingsCustomers_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetSettingsCustomerEnabledState(false);
            if (LstSettingsCustomers.SelectedIndex < 0)
            {
                return;
            }

            // current is set before the text boxes are filled, because each assignment below fires
            // that box's TextChanged handler, which writes the value back into the customer
            // matching current.ID. In this order, the customer receives its own values.
            Settings._instance.customers.current = (Customer)LstSettingsCustomers.SelectedItems[0];
            TbSettingsCustomerDescription.Text = Settings._instance.customers.current.description;
            TbSettingsCustomerName.Text = Settings._instance.customers.current.name;
            TbSettingsCustomerSenderAddress.Text = Settings._instance.customers.current.sender_address;
            // The char separator is shown as a one-character string;
            // TbSettingsCustomerCsvSeparator_OnTextChanged converts it back.
            TbSettingsCustomerCsvSeparator.Text = Settings._instance.customers.current.separator.ToString();

            // A customer without a patch shows an empty patch info box.
            if (Settings._instance.customers.current.patch != null)
            {
                TbSettingsCustomerPatchInfo.Text = Settings._instance.customers.current.patch.ToString();
            }
            else
            {
                TbSettingsCustomerPatchInfo.Text = "";
            }

            SetSettingsCustomerEnabledState();
        }

        /// <summary>
        /// Switches the detail controls as one group: the default true enables them and false
        /// disables them.
        /// </summary>
        private void SetSettingsCustomerEnabledState(bool enable = true)
        {
            foreach (var control in new List<Control>()
                     {
                         BtnSettingsImportCustomerAddressPatch,
                         GrdCSVDividerButtonsAndTb,
                         TbSettingsCustomerDescription,
                         TbSettingsCustomerName,
                         BtnDeleteCustomer,
                         TbSettingsCustomerSenderAddress
                     })
            {
                control.IsEnabled = enable;
            }
        }


        /// <summary>
        /// Opens the editor for the selected wiki file as a non-modal window. The path is copied
        /// into a local, so the Closed handler refers to the edited file even if the tree selection
        /// changes in the meantime.
        /// </summary>
        private async void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectedWikiFilePath))
            {
                await MessageBox.Show(this, "Bitte wählen Sie zunächst eine Wiki-Datei aus.",
                    "Keine Datei ausgewählt", MessageBoxButton.Ok);
                return;
            }

            var editedWikiFilePath = _selectedWikiFilePath;
            var edit = new EditorWindow(_selectedWikiFilePath);
            edit.Closed += (_, _) =>
            {
                // After the editor closes, the tree is rebuilt with the edited file expanded to
                // and selected, so new content shows; if the file no longer exists, the tree is
                // left as it was.
                if (!string.IsNullOrWhiteSpace(editedWikiFilePath) && File.Exists(editedWikiFilePath))
                {
                    PopulateNavTree(editedWikiFilePath, editedWikiFilePath);
                }
            };
            edit.Show();
        }

        /// <summary>
        /// Rebuilds both customer lists from Settings in collection order and selects index in the
        /// settings list. Selection is cleared before Items.Clear(), so selection-change handlers
        /// see index -1 and return early instead of reading a removed item.
        /// </summary>
        public void RefreshCustomerItems(int index = 0)
        {
            if (LstCustomers.Items.Count > 0)
            {
                LstCustomers.SelectedIndex = -1;
            }
            else
            {
                LstCustomers.SelectedItem = null;
            }

            LstCustomers.Items.Clear();
            if (LstSettingsCustomers.Items.Count > 0)
            {
                LstSettingsCustomers.SelectedIndex = -1;
            }
            else
            {
                LstSettingsCustomers.SelectedItem = null;
            }

            LstSettingsCustomers.Items.Clear();

            foreach (Customer customer in Settings._instance.customers.customers)
            {
                LstCustomers.Items.Add(customer);
                LstSettingsCustomers.Items.Add(customer);
            }

            try
            {
                // Only the settings list gets the index, and LstCustomers is left without a
                // selection. An index outside the list may throw, and that is logged.
                LstSettingsCustomers.SelectedIndex = index;
            }
            catch (Exception exception)
            {
                Logger.Log("Error while setting selected index: " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Works like the name handler; any exception, such as a missing current customer, is
        /// logged instead of propagating.
        /// </summary>
        private void TbSettingsCustomerDescription_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (LstSettingsCustomers.SelectedIndex == -1)
                {
                    return;
                }

                foreach (Customer customer in Settings._instance.customers.customers)
                {
                    if (customer.ID == Settings._instance.customers.current.ID)
                    {
                        customer.description = TbSettingsCustomerDescription.Text;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("Error while changing customer description: " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Saves all in-memory customer edits, then rebuilds the lists so edited names show,
        /// keeping the same index selected.
        /// </summary>
        private void BtnSettingsSaveCustomerData_OnClick(object sender, RoutedEventArgs e)
        {
            Settings.Save();
            RefreshCustomerItems(LstSettingsCustomers.SelectedIndex);
        }

        /// <summary>
        /// Switches to the calculation panel and shows the address sets owned by the selected
        /// customer.
        /// </summary>
        private void LstCustomers_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MakeCalcManVisible();
            if (LstCustomers.SelectedItems == null || LstCustomers.SelectedIndex == -1)
            {
                return;
            }

            var customerId = ((Customer)LstCustomers.SelectedItem).ID;
            RefreshAddressSetListItems(customerId);
        }

        /// <summary>
        /// Imports a CSV file as a new address set for the customer selected in LstCustomers, using
        /// that customer's patch (if any) and CSV separator.
        /// </summary>
        private async void BtnCustomerAddressSetImport_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MakeCalcManVisible();
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Address-Set importieren...",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("CSV-Dateien (*.csv)")
                        {
                            Patterns = new[] { "*.csv" }
                        },
                    }
                });

                // An empty pick returns; so does having no customer selected, which is checked
                // only after the picker closes.
                if (files != null && files.Count <= 0)
                {
                    return;
                }

                if (LstCustomers.SelectedIndex < 0)
                {
                    return;
                }

                var selected_path = files[0].Path;
                foreach (Customer customer in Settings._instance.customers.customers)
                {
                    // The customer is matched by reference to the selected list item, which is the
                    // same object that RefreshCustomerItems added.
                    if (customer == (Customer)LstCustomers.SelectedItems[0])
                    {
                        if (customer.patch == null)
                        {
                            // ImportKasAddressList returns a success flag and the list; passing
                            // null means no patch is applied.
                            var address_list = await DataImport.ImportKasAddressList(selected_path, null,
                                customer.separator);
                            // Only a successful import is given the customer as owner and stored;
                            // a failure only writes to the console, and the list is refreshed
                            // either way.
                            if (address_list.Item1)
                            {
                                address_list.Item2.SetOwner(customer.ID);
                                Settings._instance.addressSets.addresses.Add(address_list.Item2);
                            }
                            else
                            {
                                Console.WriteLine("Error while importing. Please try another file.");
                            }

                            RefreshAddressSetListItems(customer.ID);
                        }
                        else
                        {
                            // Same as above, except that the customer's address patch is applied
                            // during import.
                            var address_list = await DataImport.ImportKasAddressList(selected_path, customer.patch,
                                customer.separator);
                            if (address_list.Item1)
                            {
                                address_list.Item2.SetOwner(customer.ID);
                                Settings._instance.addressSets.addresses.Add(address_list.Item2);
                            }
                            else
                            {
                                Console.WriteLine("Error while importing. Please try another file.");
                            }

                            RefreshAddressSetListItems(customer.ID);
                        }
                    }
                }

                // Saved once after the loop, whether or not the import succeeded.
                Settings.Save();
            }
            catch (Exception exception)
            {
                Logger.Log("Error while importing: " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Disables the set-dependent buttons first, because the set selection is about to be
        /// cleared; LstCustomerAdressSets_OnSelectionChanged re-enables them on a new selection.
        /// With no customer selected, the method returns and leaves the list as it was.
        /// </summary>
        public void RefreshAddressSetListItems(int customer_id)
        {
            BtnCheck.IsEnabled = false;
            BtnCombine.IsEnabled = false;
            BtnGenerateLabels.IsEnabled = false;
            BtnRepair.IsEnabled = false;
            BtnShorten.IsEnabled = false;
            if (LstCustomers.SelectedIndex < 0)
            {
                return;
            }

            LstCustomerAdressSets.SelectedItems = null;
            LstCustomerAdressSets.Items.Clear();
            // A set is listed when its owner_id equals customer_id and some customer in Settings
            // has that ID, so sets whose owner is not in the customer list never show. If two
            // customers shared that ID, the set would be added once for each.
            foreach (var addressList in Settings._instance.addressSets.addresses)
            {
                foreach (var customer in Settings._instance.customers.customers)
                {
                    if (customer.ID == addressList.owner_id && customer.ID == customer_id)
                    {
                        LstCustomerAdressSets.Items.Add(addressList);
                    }
                }
            }
        }

        /// <summary>
        /// Enables the actions for a selected set and rebuilds the combine order list from the
        /// current selection.
        /// </summary>
        private void LstCustomerAdressSets_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MakeCalcManVisible();
            if (LstCustomerAdressSets.SelectedItems == null || LstCustomerAdressSets.SelectedIndex == -1)
            {
                BtnCheck.IsEnabled = false;
                BtnCombine.IsEnabled = false;
                BtnGenerateLabels.IsEnabled = false;
                BtnRepair.IsEnabled = false;
                BtnShorten.IsEnabled = false;
            }
            else
            {
                BtnCheck.IsEnabled = true;
                BtnCombine.IsEnabled = true;
                BtnGenerateLabels.IsEnabled = true;
                // Shorten and Repair are enabled by the first person with a PersonError, which
                // also ends the scan; each error-free person before it sets them disabled.
                foreach (var person in ((LstCustomerAdressSets.SelectedItem as KasAddressList)!).KasPersons)
                {
                    if (person.PersonError != null)
                    {
                        BtnShorten.IsEnabled = true;
                        BtnRepair.IsEnabled = true;
                        break;
                    }
                    else
                    {
                        BtnShorten.IsEnabled = false;
                        BtnRepair.IsEnabled = false;
                    }
                }
            }

            // The combine list mirrors the selected sets in selection order, and the combine
            // buttons pass its items to StartCombine in this order. An item that cannot be added
            // is skipped.
            LstCombineAddressSetSort.Items.Clear();
            foreach (var selectedItem in LstCustomerAdressSets.SelectedItems)
            {
                try
                {
                    LstCombineAddressSetSort.Items.Add(selectedItem as KasAddressList);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Imports an .adpac file as the address patch of the customer selected in the settings
        /// list, matched by ID, and saves.
        /// </summary>
        private async void BtnSettingsImportCustomerAddressPatch_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LstSettingsCustomers.SelectedIndex == -1)
                {
                    return;
                }

                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Address-Patch für " + LstSettingsCustomers.SelectedItems[0] + " importieren...",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("ADPAC-Dateien (*.adpac)")
                        {
                            Patterns = new[] { "*.adpac" }
                        },
                    }
                });

                if (files != null && files.Count <= 0)
                {
                    return;
                }

                var selected_path = files[0].Path;
                foreach (Customer customer in Settings._instance.customers.customers)
                {
                    if (customer.ID == ((Customer)LstSettingsCustomers.SelectedItems[0]).ID)
                    {
                        // The patch replaces any earlier one; the patch info box shows it only
                        // after the next selection change.
                        customer.patch = AddressPatch.Import(selected_path);
                    }
                }

                Settings.Save();
            }
            catch (Exception exception)
            {
                Logger.Log("Error while importing customer address patch: " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Stores the separator for the current customer, and empty text falls back to a comma.
        /// Convert.ToChar on a string needs exactly one character, so ";" becomes ';', while ";;"
        /// raises a FormatException that is shown and logged and leaves the old separator.
        /// </summary>
        private void TbSettingsCustomerCsvSeparator_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (LstSettingsCustomers.SelectedIndex == -1)
            {
                return;
            }


            var text = !string.IsNullOrEmpty(TbSettingsCustomerCsvSeparator.Text)
                ? TbSettingsCustomerCsvSeparator.Text
                : ",";
            foreach (Customer customer in Settings._instance.customers.customers)
            {
                if (customer.ID == Settings._instance.customers.current.ID)
                {
                    try
                    {
                        customer.separator = Convert.ToChar(text);
                    }
                    catch (FormatException exception)
                    {
                        MessageBox.Show(this, "Error while converting: " + exception.Message, "Could not parse",
                            MessageBoxButton.Ok);
                        Logger.Log("Error while converting: " + exception.Message, Logger.LogType.Error);
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(this, "Unknown Error: " + exception.Message, "Error", MessageBoxButton.Ok);
                        Logger.Log("Error while converting: " + exception.Message, Logger.LogType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the sets in combine-list order and starts a difference combine for the selected
        /// customer.
        /// </summary>
        private void BtnCombineDifference_OnClick(object sender, RoutedEventArgs e)
        {
            var address_list = new List<KasAddressList>();
            foreach (var item in LstCombineAddressSetSort.Items)
            {
                address_list.Add((KasAddressList)item);
            }

            try
            {
                // The try catches errors raised before StartCombine's first await, such as having
                // no customer selected, where reading ID from the null cast result throws.
                StartCombine(address_list, (LstCustomers.SelectedItem as Customer).ID, "difference",
                    GetCombiningTyp());
            }
            catch (Exception exception)
            {
                Logger.Log("Error while combining (difference): " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Same as the difference handler, with the union operation.
        /// </summary>
        private void BtnCombineUnion_OnClick(object sender, RoutedEventArgs e)
        {
            var address_list = new List<KasAddressList>();
            foreach (var item in LstCombineAddressSetSort.Items)
            {
                address_list.Add((KasAddressList)item);
            }

            try
            {
                StartCombine(address_list, (LstCustomers.SelectedItem as Customer).ID, "union",
                    GetCombiningTyp());
            }
            catch (Exception exception)
            {
                Logger.Log("Error while combining (union): " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Same pattern, with the intersection operation.
        /// </summary>
        private void BtnCombineIntersection_OnClick(object sender, RoutedEventArgs e)
        {
            var address_list = new List<KasAddressList>();
            foreach (var item in LstCombineAddressSetSort.Items)
            {
                address_list.Add((KasAddressList)item);
            }

            try
            {
                StartCombine(address_list, (LstCustomers.SelectedItem as Customer).ID,
                    "intersection", GetCombiningTyp());
            }
            catch (Exception exception)
            {
                Logger.Log("Error while combining (intersection): " + exception.Message, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// The refsid button is checked first, so it wins if both buttons are checked. An unchecked
        /// or null state counts as false, and none is returned when neither is checked.
        /// </summary>
        public CombineAddresses.CombineType GetCombiningTyp()
        {
            return this.RbComprefsid.IsChecked.GetValueOrDefault()
                ? CombineAddresses.CombineType.refsid
                : this.RbCompfinAd.IsChecked.GetValueOrDefault()
                    ? CombineAddresses.CombineType.final_adress
                    : CombineAddresses.CombineType.none;
        }

        /// <summary>
        /// Same collection and call, with the symdiff operation.
        /// </summary>
        private void BtnCombineSymmetricDifference_OnClick(object sender, RoutedEventArgs e)
        {
            var address_list = new List<KasAddressList>();
            foreach (var item in LstCombineAddressSetSort.Items)
            {
                address_list.Add((KasAddressList)item);
            }

            StartCombine(address_list, (LstCustomers.SelectedItem as Customer).ID,
                "symdiff", GetCombiningTyp());
        }
    }
}
