/*
 * Loads global and user settings, fills the customer, country and PDF-export views, builds the
 * wiki navigation and wires its buttons, then adds a checkbox for every module and shows the panel
 * of every module in the enabled list. The module checkboxes write back through
 * RenewModuleSettings, which edits that list and saves settings on every toggle. Three async
 * helpers run address checking, shortening and repair behind a progress window, then save settings
 * and refresh the address-set list for whichever customer is selected at that moment. Menu
 * handlers either save settings and global state before ending the process, or open web pages in
 * the default browser.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using PriviLin.Wiki;
using System.Diagnostics;
using System.Text.Json;

namespace PriviLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handle to the window, assigned in the constructor; the address helpers use it as
        /// the owner of their progress windows.
        /// </summary>
        public static MainWindow _instance;

        private Country _selectedCountry;

        private string _selectedWikiFilePath;

        private bool _suppressCountryRefresh;

        private WikiService _wikiService;

        public Uri filePath;
        
        public MainWindow()
        {
            Logger.Log("Welcome to privilin", Logger.LogType.Info);
            Logger.Log($"Session on {DateTime.Now:G}", Logger.LogType.Info);
            Logger.Log("Initializing...", Logger.LogType.Info);
            InitializeComponent();
            SetSettingsCustomerEnabledState(false);

            // Assigned before any settings are loaded or views refreshed, so the calls that follow
            // can already read it.
            _instance = this;

            //Build Window
            WindowState = WindowState.Maximized;

            //Load all settings
            Logger.Log("Loading settings...", Logger.LogType.Info);

            // Global must load first: its config_path is read a few lines below, and
            // Settings._instance.moduleConfig is read later in the constructor.
            Global.Load();
            Settings.Load();
            RefreshCustomerItems();
            if (!string.IsNullOrWhiteSpace(Global._instance.config_path))
                TbConfigPath.Text = PathUtilities.NormalizeFileSystemPath(Global._instance.config_path);
            // The options are loaded before their change events are hooked, so setting them here
            // cannot reach the handlers attached on the next line.
            LoadPdfExportOptions();
            HookPdfExportOptionEvents();
            RefreshCountryView();

            //Initializing wiki
            Logger.Log("Building wiki...", Logger.LogType.Info);
            _wikiService = new WikiService(null);

            // An exception inside this outer block skips every later line in it; for example, if
            // PopulateNavTree throws, none of the wiki button handlers are attached. The inner
            // blocks only log, so a failure there does not stop the lines after them.
            try
            {
                PopulateNavTree(null, null);
                NavTree.SelectionChanged += NavTree_SelectionChanged;
                OpenFolderButton.Click += OpenFolderButton_Click;
                EditButton.Click += EditButton_Click;
                try
                {
                    if (!string.IsNullOrWhiteSpace(Global._instance.wiki_storage_path))
                        TbWikiPath.Text = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);
                }
                catch (Exception e)
                {
                    Logger.Log("Error while setting paths: " + e.Message, Logger.LogType.Error);
                }

                try
                {
                    BtnWikiPath.Click += BtnWikiPath_Click;
                    BtnConfigPath.Click += BtnConfigPath_Click;
                }
                catch (Exception e)
                {
                    Logger.Log("Error while adding click functions?: " + e.Message, Logger.LogType.Error);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error while doing wiki stuff: " + e.Message, Logger.LogType.Error);
            }
            
            //Module settings and switches
            try
            {
                // The loop covers every LCModule value. Each checkbox starts unchecked and is
                // ticked if any entry in the enabled list names that module, so duplicate entries
                // give the same result.
                foreach (LCModule module in Enum.GetValues<LCModule>())
                {
                    var isChecked = new CheckBox() { IsChecked = false };
                    // The handler captures this iteration's module and checkbox and passes on the
                    // checkbox's new state: true adds the module to the list, false removes it.
                    isChecked.Click += (sender, e) => RenewModuleSettings(module, isChecked.IsChecked);
                    foreach (var tuple in Settings._instance.moduleConfig.EnabledModules)
                    {
                        if (tuple.Item1 == module) isChecked.IsChecked = true;
                    }
                    var label = new Label() { Content = module.ToString() };
                    StpSettingsModules.Children.Add(new StackPanel(){Orientation = Avalonia.Layout.Orientation.Horizontal, Children = {isChecked,label}});
                }
                // This step only makes panels visible. Modules missing from the list keep whatever
                // visibility the layout gives them, and enum values with no case here are logged
                // but change nothing.
                foreach (var tuple in Settings._instance.moduleConfig.EnabledModules)
                {
                    Logger.Log($"Enabling module: {tuple.Item1}",Logger.LogType.Info);
                    switch (tuple.Item1)
                    {
                        case LCModule.Addressmanagement:
                            Addressmanagement.IsVisible = true;
                            break;
                        case LCModule.Pricemanagement:
                            Pricemanagement.IsVisible = true;
                            break;
                        case LCModule.Staffmanagement:
                            Staffmanagement.IsVisible = true;
                            break;
                        case LCModule.Financemanagement:
                            Financemanagement.IsVisible = true;
                            break;
                        case LCModule.Wiki:
                            Wiki.IsVisible = true;
                            break;
                        case LCModule.UnifiedEndpointManagement:
                            UnifiedEndpointManagement.IsVisible = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error while applying module configuration: " + e.Message, Logger.LogType.Info);
            }
        }
        /// <summary>
        /// A value of true appends (value, false) without first checking for an existing entry.
        /// False or null removes a single entry. The panels' visibility is not changed here; only
        /// the constructor sets it.
        /// </summary>
        private void RenewModuleSettings(LCModule value, bool? enabled = true)
        {
            if (enabled == true)
            {
                Settings._instance.moduleConfig.EnabledModules.Add((value, false));
            }
            else
            {
                int index = -1;
                foreach (var tuple in Settings._instance.moduleConfig.EnabledModules)
                {
                    if (tuple.Item1 == value)
                    {
                        // Value tuples compare by value, so IndexOf returns the first equal entry.
                        // If the list holds two equal entries for the module, only one of them is
                        // removed and the module stays in the list.
                        index = Settings._instance.moduleConfig.EnabledModules.IndexOf(tuple);
                    }
                }
                if(index != -1)Settings._instance.moduleConfig.EnabledModules.RemoveAt(index);
            }
            // Saved on every toggle, so the change is on disk before the next start reads it.
            Settings.Save();
        }
        
        //Address evaluation Window Generation
        private async void StartAddressCheck(int addresSetID)
        {
            // The progress window is owned by the main window and handed to AddressCheck so the
            // check can report into it. It is closed only after Perform has returned its list of
            // people.
            ProgressWindow progressWindow = new ProgressWindow();
            progressWindow.Show(_instance);
            
            AddressCheck addressCheck = new AddressCheck(progressWindow);
            List<KasPerson> people = await addressCheck.Perform(addresSetID);
            
            progressWindow.Close();
            // The result window gets the people and the set ID, and it is shown without an owner.
            new ResultWindow(people, addresSetID).Show();
            
            Settings.Save();
            // The customer may have been deselected while the work ran; then nothing is refreshed.
            if (LstCustomers.SelectedItem is Customer customer)
                RefreshAddressSetListItems(customer.ID); 
        }
        
        //Address Shortener
        private async void StartAddressShortener(KasAddressList set)
        {
            // Same flow as the address check, but it opens no result window.
            ProgressWindow progressWindow = new ProgressWindow();
            progressWindow.Show(_instance);
            
            AddressShortener checker = new AddressShortener(progressWindow);
            await checker.Perform(set);
            
            progressWindow.Close();
            
            Settings.Save();
            if (LstCustomers.SelectedItem is Customer customer)
                RefreshAddressSetListItems(customer.ID);
        }

        private async void StartAddressRepairer(KasAddressList set)
        {
            // Same flow as the shortener, using AddressRepair on the given set.
            var progressWindow = new ProgressWindow();
            progressWindow.Show(_instance);
            
            var checker = new AddressRepair(progressWindow);
            await checker.Perform(set);
            
            progressWindow.Close();
            
            Settings.Save();
            if (LstCustomers.SelectedItem is Customer customer)
                RefreshAddressSetListItems(customer.ID);
        }
        
        //on exit
        private void MnuExit_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Settings.Save();
            Global.Save();
            // Exit ends the process at once, so both saves must finish before it is called.
            Environment.Exit(0);
        }      
        //link to website
        private void MnuAbout_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the address in the default
                // browser. A failure is only logged.
                Process.Start( new ProcessStartInfo
                               {
                                   FileName = "https://vendor.example/ralbedex/",
                                   UseShellExecute = true
                               });
            }
            catch (Exception err)
            {
                Logger.Log("Error while starting process: " + err.Message, Logger.LogType.Error);
            }
        }
        
        //link to help
        private void MnuHelp_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // Same launch as the About item, pointing at the help page.
                Process.Start( new ProcessStartInfo()
                               {
                                   FileName = "https://vendor.example/ralbedex/wiki/",
                                   UseShellExecute = true
                               });
            }
            catch (Exception err)
            {
                Logger.Log("Error while starting process: " + err.Message, Logger.LogType.Error);
            }
        }
    }
}
