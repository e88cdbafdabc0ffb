/*
 * Supplies the headless Avalonia application and the shared base class for the PriviLin tests,
 * then checks start-up, customers, countries, paths and the menu. Each test object gets its own
 * temporary folder, points XDG_CONFIG_HOME into it and replaces the Global and Settings
 * singletons, so no state carries over between tests. Parallel runs are turned off because those
 * singletons and the environment variable are shared by the whole process. The helpers raise click
 * events directly and then drain the UI dispatcher, record every window that opens, and import CSV
 * rows the way the import button does.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfSharp.Pdf.IO;
using PriviLin;
using PriviLin.Wiki;
using spplus;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PriviLin.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviLin.Tests;

/// <summary>
/// The assembly attribute names this class, and the headless xUnit runner builds the app through
/// BuildAvaloniaApp.
/// </summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Each test gets its own application-data folder, not made yet as on a first start, so Global and Settings start empty.
/// </summary>
public abstract class PriviLinTestBase
{
    /// <summary>
    /// Column names of the import format. Row fills the same 24 columns by position, so both must
    /// keep the same order and count.
    /// </summary>
    protected const string Header = "refsid,anrede,titel,vorname,adel,name,namezus,anredzus,strasse,strasse2,plz,ort,land,pplz,postfach,name1,name2,name3,name4,name5,funktion,funktion2,abteilung,funktionad";
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh temporary folder.
    /// </summary>
    protected readonly string Home = Directory.CreateTempSubdirectory("privilin-test").FullName;
    protected readonly List<Window> Opened = new();
    private readonly IDisposable _hook;

    protected PriviLinTestBase()
    {
        // Config lookups then resolve under Home/.config, which the start-up test expects as
        // Home/.config/privilin.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Global._instance = new Global();
        // Fresh singletons, so every test starts as a first start with nothing loaded.
        Settings._instance = new Settings();
        // The class handler fires for every window of any type opened in the process, which lets
        // Last find dialogs without holding references to them.
        _hook = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
    }

    /// <summary>Stores the given modules as enabled, then starts the main window as the program does.</summary>
    protected static MainWindow Start(params LCModule[] modules)
    {
        // Called without modules, Start leaves the stored settings untouched, which is how tests
        // simulate a restart.
        if (modules.Length > 0)
        {
            // Loaded first so the added modules join whatever is already stored, and the save does
            // not drop it.
            Settings.Load();
            foreach (var module in modules) Settings._instance.moduleConfig.EnabledModules.Add((module, false));
            Settings.Save();
        }
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// FindControl returns null for an unknown name, and the null-forgiving operator defers that
    /// failure to the first use.
    /// </summary>
    protected static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    protected static void Click(Control control)
    {
        // MenuItem has its own click event, so a Button click event would not reach its handler.
        // Raising the event directly skips pointer input.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        // Handlers may post work to the dispatcher, and running the queued jobs lets it finish
        // before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    protected static void Type(TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The most recently opened window of type T; this throws if none of that type has opened.
    /// </summary>
    protected T Last<T>() where T : Window => Opened.OfType<T>().Last();

    /// <summary>
    /// Fills name, street, postcode, place, country, PO-box postcode and PO box by position and
    /// leaves the rest empty. Anrede is always "Herr".
    /// </summary>
    protected static string Row(int refsid, string vorname, string name, string strasse, string plz, string ort, string land = "", string pplz = "", string postfach = "") =>
        $"{refsid},Herr,,{vorname},,{name},,,{strasse},,{plz},{ort},{land},{pplz},{postfach},,,,,,,,,";

    protected string WriteFile(string name, params string[] lines)
    {
        var path = Path.Combine(Home, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>Imports rows as a set of the customer and shows it, as BtnCustomerAddressSetImport does after its file picker.</summary>
    protected KasAddressList ImportSet(MainWindow window, Customer customer, string name, params string[] rows)
    {
        var path = WriteFile(name + ".csv", new[] { Header }.Concat(rows).ToArray());
        // Blocks on the asynchronous import with .Result and passes the customer's patch and
        // separator, as the real import does.
        var (ok, set) = DataImport.ImportKasAddressList(new Uri(path), customer.patch, customer.separator).Result;
        Assert.True(ok);
        // Owner, stored list, save and list refresh follow in that order, so the set is both
        // persisted and shown for the customer.
        set!.SetOwner(customer.ID);
        Settings._instance.addressSets.addresses.Add(set);
        Settings.Save();
        window.RefreshAddressSetListItems(customer.ID);
        return set;
    }

    protected static Customer AddCustomer(MainWindow window, string name)
    {
        Click(Get<Button>(window, "BtnSettingsAddCustomer"));
        Type(Get<TextBox>(window, "TbSettingsCustomerName"), name);
        Click(Get<Button>(window, "BtnSettingsSaveCustomerData"));
        // The newest customer in the stored list is taken as the one just saved.
        var customer = Settings._instance.customers.customers.Last();
        // Selecting the customer in LstCustomers makes its address sets the ones the window shows.
        Get<ListBox>(window, "LstCustomers").SelectedItem = customer;
        return customer;
    }

    protected static void SelectSets(MainWindow window, params KasAddressList[] sets)
    {
        var list = Get<ListBox>(window, "LstCustomerAdressSets");
        list.SelectedItems!.Clear();
        // Matches by ID against the list's own items, so the selection holds the objects the list
        // shows.
        foreach (var set in sets) list.SelectedItems.Add(list.Items.Cast<KasAddressList>().Single(s => s.ID == set.ID));
        Dispatcher.UIThread.RunJobs();
    }
}

public class StartAndSettingsTests : PriviLinTestBase
{
    [AvaloniaFact]
    public void Start_ShowsTabsOfEnabledModules_AndModuleTicksSaveAtOnce()
    {
        var window = Start(LCModule.Addressmanagement, LCModule.Wiki);

        // The config folder comes from XDG_CONFIG_HOME, set in the base constructor.
        var folder = Path.Combine(Home, ".config", "privilin");
        Assert.Equal(folder, Get<TextBox>(window, "TbConfigPath").Text);
        Assert.True(File.Exists(Path.Combine(folder, "settings.json")));
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Assert.True(Get<TabItem>(window, "Addressmanagement").IsVisible && Get<TabItem>(window, "Wiki").IsVisible);
        Assert.False(Get<TabItem>(window, "Pricemanagement").IsVisible);
        // Each module row is a StackPanel whose first child is its checkbox, and the rows follow
        // the LCModule order, so an enum value indexes its box.
        var boxes = Get<StackPanel>(window, "StpSettingsModules").Children.Cast<StackPanel>().Select(p => (CheckBox)p.Children[0]).ToList();
        Assert.Equal(6, boxes.Count);
        Assert.True(boxes[(int)LCModule.Wiki].IsChecked);

        // Setting IsChecked alone does not raise a click, so the click is raised afterwards to run
        // the handler that stores the change.
        boxes[(int)LCModule.Wiki].IsChecked = false;
        Click(boxes[(int)LCModule.Wiki]);
        boxes[(int)LCModule.Pricemanagement].IsChecked = true;
        Click(boxes[(int)LCModule.Pricemanagement]);
        window.Close();

        // A second Start without modules reads back what the ticks stored.
        window = Start();
        Assert.False(Get<TabItem>(window, "Wiki").IsVisible);
        Assert.True(Get<TabItem>(window, "Pricemanagement").IsVisible && Get<TabItem>(window, "Addressmanagement").IsVisible);
        Click(Get<Button>(window, "BtnAdmgmt"));
        // BtnAdmgmt is expected to switch the main tab control to index 1.
        Assert.Equal(1, Get<TabControl>(window, "TcMain").SelectedIndex);
    }

    [AvaloniaFact]
    public void Customers_EditSeparatorPatchSaveAndRestart()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde A");
        var settingsList = Get<ListBox>(window, "LstSettingsCustomers");
        settingsList.SelectedItem = customer;
        Type(Get<TextBox>(window, "TbSettingsCustomerDescription"), "Beschreibung");
        Type(Get<TextBox>(window, "TbSettingsCustomerSenderAddress"), "Absender GmbH\nWeg 1");

        var separators = Get<Grid>(window, "GrdCSVDividerButtonsAndTb").Children.OfType<Button>().ToList();
        // The separator buttons are found by their captions.
        Click(separators.Single(b => (string)b.Content! == ";"));
        Assert.Equal(';', customer.separator);
        // A two-character separator is refused: the stored separator stays ";", and a message box
        // opens, which is closed next.
        Type(Get<TextBox>(window, "TbSettingsCustomerCsvSeparator"), ";;");
        Assert.Equal(';', customer.separator);
        Assert.Single(window.OwnedWindows.OfType<MessageBox>()).Close();
        Click(separators.Single(b => (string)b.Content! == "TAB"));
        Assert.Equal('\t', customer.separator);

        // The patch maps the program's plz column to a column named "Postleitzahl".
        var patchFile = WriteFile("kunde.adpac", "{ \"has_plz\": true, \"plz_is\": \"Postleitzahl\" }");
        customer.patch = AddressPatch.Import(new Uri(patchFile));
        Click(Get<Button>(window, "BtnSettingsSaveCustomerData"));
        // The patch summary shows each mapping as "target ← source".
        Assert.Equal("plz ← Postleitzahl", Get<TextBox>(window, "TbSettingsCustomerPatchInfo").Text);
        window.Close();

        window = Start();
        var stored = Assert.Single(Get<ListBox>(window, "LstCustomers").Items.Cast<Customer>());
        // After the restart, both customer lists show the same object.
        Assert.Same(stored, Get<ListBox>(window, "LstSettingsCustomers").Items[0]);
        Assert.Equal(("Kunde A", "Beschreibung", "Absender GmbH\nWeg 1", '\t', "Postleitzahl"),
            (stored.name, stored.description, stored.sender_address, stored.separator, stored.patch!.plz_is));

        Get<ListBox>(window, "LstSettingsCustomers").SelectedIndex = 0;
        Click(Get<Button>(window, "BtnDeleteCustomer"));
        // Deleting removes the customer from the stored settings and from the address-management
        // list.
        Assert.Empty(Settings._instance.customers.customers);
        Assert.Empty(Get<ListBox>(window, "LstCustomers").Items);
    }

    [AvaloniaFact]
    public void Countries_AddRenameTranslateAlternatives_AndLabelUsesTranslation()
    {
        var window = Start(LCModule.Addressmanagement);
        // An alternative and a translation are entered before any country exists, and the country
        // is created afterwards.
        Type(Get<TextBox>(window, "TbSettingsNewCountryAlternative"), "AT");
        Click(Get<Button>(window, "BtnSettingsNewCountryAlternative"));
        Type(Get<TextBox>(window, "TbSettingsCountryTranslation"), "AUSTRIA");
        Type(Get<TextBox>(window, "TbSettingsNewCountry"), "Österreich");
        Click(Get<Button>(window, "BtnSettingsNewCountry"));
        var list = Get<ListBox>(window, "CountryList");
        list.SelectedIndex = 0;
        Type(Get<TextBox>(window, "TbSettingsCountryName"), "Oesterreich");
        Type(Get<TextBox>(window, "TbSettingsCountryTranslation"), "AUSTRIA");
        // AT is added again here, yet the check below expects it only once; "A" is added so that
        // it can be removed again.
        foreach (var alternative in new[] { "AT", "Österreich", "A" })
        {
            Type(Get<TextBox>(window, "TbSettingsNewCountryAlternative"), alternative);
            Click(Get<Button>(window, "BtnSettingsNewCountryAlternative"));
        }
        Get<ListBox>(window, "LbSettingsAlternatives").SelectedItems!.Add("A");
        Click(Get<Button>(window, "BtnSettingsRemoveSelectedAlternatives"));

        var country = Assert.Single(Global._instance.countries);
        // One country remains, renamed, with the translation and the alternatives AT and
        // Österreich in that order.
        Assert.Equal(("Oesterreich", "AUSTRIA", "AT,Österreich"), (country.name, country.translation, string.Join(",", country.alternatives)));

        var customer = AddCustomer(window, "Kunde");
        // The lower-case "österreich" in the country column is expected to match the alternative
        // "Österreich".
        var set = ImportSet(window, customer, "ausland", Row(1, "Anna", "Alpen", "Ring 1", "1010", "Wien", "österreich"));
        var address = AddressCreator.CreateFinalMarkdownString(set.KasPersons[0].id)!;
        // The translated country name ends the address, in bold.
        Assert.EndsWith("1010 Wien\n**AUSTRIA**", address);

        Click(Get<Button>(window, "BtnSettingsInsertDefaultCountries"));
        // The default countries include Germany with the alternatives DEU and DE.
        Assert.Contains(Global._instance.countries, c => c.name == "Germany" && c.alternatives.SequenceEqual(new[] { "DEU", "DE" }));
        list.SelectedIndex = 0;
        Click(Get<Button>(window, "BtnSettingsRemoveCountry"));
        Assert.DoesNotContain(Global._instance.countries, c => c.name == "Oesterreich");
    }

    [AvaloniaFact]
    public void Paths_ConfigFolderIsUsedAfterRestart_AndWikiFolderRebuildsTree()
    {
        var window = Start();
        var configFolder = Directory.CreateDirectory(Path.Combine(Home, "konfig")).FullName;
        // SetConfigPath takes a URI string, and Global.Save stores it so that the next start uses
        // the new folder.
        Global._instance.SetConfigPath(new Uri(configFolder).ToString());
        Global.Save();
        window.Close();

        window = Start(LCModule.Wiki);
        Assert.Equal(configFolder, Get<TextBox>(window, "TbConfigPath").Text);
        // After the restart, settings.json is written in the new config folder.
        Assert.True(File.Exists(Path.Combine(configFolder, "settings.json")));

        var wikiFolder = Directory.CreateDirectory(Path.Combine(Home, "anderes-wiki")).FullName;
        File.WriteAllText(Path.Combine(wikiFolder, "seite.md"), "# Seite");
        Global._instance.wiki_storage_path = wikiFolder;
        // The private wiki service is replaced through reflection so that a service made after the
        // path change is used, and then the tree is rebuilt.
        typeof(MainWindow).GetField("_wikiService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, new WikiService());
        window.PopulateNavTree();
        Assert.Equal("seite.md", Assert.Single(Get<TreeView>(window, "NavTree").Items.Cast<TreeViewItem>()).Header);
    }

    [AvaloniaFact]
    public void Menu_LinksOnlyLogWithoutBrowser()
    {
        var window = Start();

        Click(Get<MenuItem>(window, "MnuHelp"));
        Click(Get<MenuItem>(window, "MnuGit"));
        Click(Get<MenuItem>(window, "MnuAbout"));

        // In the headless session no browser opens, so the only expectation is that the window
        // stays open.
        Assert.True(window.IsVisible);
    }
}
