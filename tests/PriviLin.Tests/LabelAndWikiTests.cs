/*
 * Exercises the label export and the wiki through a headless main window and checks what lands on
 * disk. Label tests build a customer and an imported address set with the base-class helpers. They
 * then click through the export options or call PdfBuilder directly, and count the pages of the
 * written PDFs with PdfSharp. Wiki tests drive the naming, editor and message-box windows, which
 * they find through the base class's record of opened windows. They pump the UI dispatcher so that
 * button handlers and asynchronous page loads finish before each assertion.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Markdown.Avalonia;
using PdfSharp.Pdf.IO;
using PriviLin.Wiki;
using spplus;
using Xunit;

namespace PriviLin.Tests;

/// <summary>
/// Covers the label export options, per-country PDF splitting with routing slips, font fallback,
/// postcode bundling and how the final address text is built.
/// </summary>
public class LabelTests : PriviLinTestBase
{
    [AvaloniaFact]
    public void Labels_OptionsAreFilledAndSaved_AndPdfsAreWrittenPerCountryWithRoutingSlips()
    {
        var window = Start(LCModule.Addressmanagement);
        // Labels take their fonts from this folder, so the run expects a system with the DejaVu
        // fonts in the usual Linux location.
        Global._instance.font_path = "/usr/share/fonts/truetype/dejavu";
        var customer = AddCustomer(window, "Kunde");
        // Set on the customer object directly, so it is in effect without saving the customer
        // form.
        customer.sender_address = "Absender GmbH\nWeg 1";
        // Three domestic rows and one with country FR, so the export has to produce both a
        // domestic and an international part.
        var set = ImportSet(window, customer, "etiketten",
            Row(1, "A", "Eins", "Weg 1", "20095", "Hamburg"),
            Row(2, "B", "Zwei", "Weg 2", "10115", "Berlin"),
            Row(3, "C", "Drei", "Weg 3", "10117", "Berlin"),
            Row(4, "D", "Vier", "Rue 4", "75001", "Paris", "FR"));
        SelectSets(window, set);

        Click(Get<Button>(window, "BtnGenerateLabels"));
        Assert.True(Get<Grid>(window, "GrdExportMarginOptions").IsVisible);
        // Seven rows per page is the value the options grid shows on freshly created settings.
        Assert.Equal(7, Get<NumericUpDown>(window, "TbExpMargRowsPerPage").Value);
        Get<NumericUpDown>(window, "NudExpMargColumnsPerPage").Value = 2;
        // The columns field is stored as soon as it changes, before the start button is pressed;
        // the check reads the raw JSON text of settings.json.
        Assert.Contains("\"columnsPerPage\": 2", File.ReadAllText(Path.Combine(Global._instance.config_path, "settings.json")));
        Get<CheckBox>(window, "CbExpRnsEnable").IsChecked = true;
        Get<CheckBox>(window, "CbExpRnsPvSt").IsChecked = true;
        Get<NumericUpDown>(window, "NudExpRnsPlzcount").Value = 1;
        Click(Get<Button>(window, "BtnStartGenerateLabels"));
        // Pressing start must have copied the routing-slip ticks into the stored PDF export
        // settings.
        Assert.True(Settings._instance.pdfExport.exportRunningSheets && Settings._instance.pdfExport.rsPvSt);

        // What BtnStartGenerateLabels does once its save dialog gives a path.
        var path = Path.Combine(Home, "etiketten.pdf");
        new PdfBuilder(Settings._instance.pdfExport).CreateAddressLabelPdfFromAddressSetWithPlaceholder(set.ID, "Company Logo/Info", true, path);

        // Every part gets the base file name plus a suffix, so "etiketten-international.pdf" holds
        // the Paris label and "etiketten-Leitzettel.pdf" the domestic routing slips.
        int Pages(string suffix) => PdfReader.Open(Path.Combine(Home, "etiketten" + suffix + ".pdf"), PdfDocumentOpenMode.Import).PageCount;
        Assert.Equal(1, Pages(""));
        Assert.Equal(1, Pages("-international"));
        // Routing-slip files exist only because routing slips were enabled above; the domestic
        // slips are expected to fill two pages.
        Assert.Equal(2, Pages("-Leitzettel"));
        Assert.Equal(1, Pages("-Leitzettel-International"));
        // Building the labels also records on each person the postcode it used, which the sorted
        // list checks for all four rows.
        Assert.Equal(new[] { "10115", "10117", "20095", "75001" }, set.KasPersons.Select(p => p.used_plz).Order());

        // Suffixes go in front of the extension as given, so the upper-case ".PDF" carries over to
        // "gross-international.PDF".
        new PdfBuilder(Settings._instance.pdfExport).CreateAddressLabelPdfFromAddressSetWithPlaceholder(set.ID, "", false, Path.Combine(Home, "gross.PDF"));
        Assert.Equal(1, PdfReader.Open(Path.Combine(Home, "gross-international.PDF"), PdfDocumentOpenMode.Import).PageCount);
        Assert.Equal(1, PdfReader.Open(Path.Combine(Home, "gross.PDF"), PdfDocumentOpenMode.Import).PageCount);

        // Paddings as wide as the cell leave no room for a single character.
        var narrow = new PdfExportSettings { cellPaddingLeftMm = 40, cellPaddingRightMm = 40 };
        // This overload takes a plain list of address strings rather than a set; it must still
        // finish and write the file even though no text fits in the cell.
        new PdfBuilder(narrow).CreateAddressLabelPdfWithPlaceholder(new() { "Max Muster" }, "", Path.Combine(Home, "schmal.pdf"), false);
        Assert.True(File.Exists(Path.Combine(Home, "schmal.pdf")));
    }

    [AvaloniaFact]
    public void FontResolver_WithoutFontFiles_SuppliesTheFaceItNames()
    {
        // The folder does not exist, so the resolver cannot find any font file there.
        var resolver = new StableFontResolver(Path.Combine(Home, "keine-schriften"));

        // Asks for Arial bold and not italic; the resolver must still return a face whose bytes
        // GetFont can supply.
        var face = resolver.ResolveTypeface("Arial", true, false);

        Assert.NotEmpty(resolver.GetFont(face.FaceName));
    }

    [AvaloniaFact]
    public void RoutingSlipBundles_GroupByPostcodePrefix_AndSplitAtTheBundleSize()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        // Four German rows and one Austrian row with the country code AT.
        var set = ImportSet(window, customer, "bunde",
            Row(1, "A", "A", "Weg", "10115", "Berlin"), Row(2, "B", "B", "Weg", "10117", "Berlin"),
            Row(3, "C", "C", "Weg", "10119", "Berlin"), Row(4, "D", "D", "Weg", "20095", "Hamburg"),
            Row(5, "E", "E", "Weg", "1010", "Wien", "AT"));
        // CreateFinalMarkdownString fills used_plz on each person, as the final-address test
        // shows, before any grouping runs.
        foreach (var person in set.KasPersons) AddressCreator.CreateFinalMarkdownString(person.id);
        // Limits each routing-slip bundle to two addresses.
        Settings._instance.pdfExport.rsNumGrouped = 2;

        var builder = new PdfBuilder(Settings._instance.pdfExport);

        // Each tuple reads as bundle number, postcode prefix, first and last postcode, and count.
        // Example: 10115, 10117 and 10119 share the prefix 10, so with a bundle size of 2 they
        // become bundle 1 (10115 to 10117, two addresses) and bundle 2 (10119 alone). 20095 starts
        // again at bundle 1 under the prefix 20.
        Assert.Equal(new[] { (1, "10", "10115", "10117", 2), (2, "10", "10119", "10119", 1), (1, "20", "20095", "20095", 1) }, builder.GroupAddresses(set.ID));
        // Foreign addresses are bundled under their country code instead of a postcode prefix, so
        // the Vienna row forms bundle AT.
        Assert.Equal(new[] { (1, "AT", "1010", "1010", 1) }, builder.GroupAddressesInternational(set.ID));
    }

    [AvaloniaFact]
    public void FinalAddress_PrefersPostOfficeBoxPostcode_AndRefusesUnusablePostcodes()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        // Row 1 has a PO box with its own postcode, row 2 has a letter in its postcode, and row 3
        // has no postcode.
        var set = ImportSet(window, customer, "adressen",
            Row(1, "Max", "Muster", "Weg 1", "12345", "Berlin", pplz: "12399", postfach: "77"),
            Row(2, "Eva", "Muster", "Weg 2", "1234x", "Berlin"),
            Row(3, "Leo", "Leer", "Weg 3", "", "Berlin"));
        // As typed in the preview, with a leading space.
        set.KasPersons[2].PostalCode = " 12345";

        // With a PO box, the address shows "Postfach 77" and the box postcode 12399 in place of
        // the street and 12345. The text starts and ends with a newline.
        Assert.Equal("\nHerr Max Muster\nPostfach 77\n12399 Berlin\n", AddressCreator.CreateFinalMarkdownString(set.KasPersons[0].id));
        Assert.Equal("12399", set.KasPersons[0].used_plz);
        // A postcode containing a letter makes the builder return null instead of an address.
        Assert.Null(AddressCreator.CreateFinalMarkdownString(set.KasPersons[1].id));
        // The leading space is trimmed before use, so the row that was imported without a postcode
        // now yields "12345 Berlin".
        Assert.EndsWith("\n12345 Berlin\n", AddressCreator.CreateFinalMarkdownString(set.KasPersons[2].id));
        Assert.Equal("12345", set.KasPersons[2].used_plz);
    }
}

/// <summary>
/// Walks the wiki from a first start without a stored wiki path through folder and page creation,
/// editing, reloading and deletion.
/// </summary>
public class WikiTests : PriviLinTestBase
{
    [AvaloniaFact]
    public void Wiki_AddFolderAndPage_EditSaveDelete_OnFirstStartWithoutPath()
    {
        var window = Start(LCModule.Wiki);
        var tree = Get<TreeView>(window, "NavTree");
        // With no wiki path stored yet, the tree still opens, and it is empty.
        Assert.Empty(tree.Items);

        Name(window, "BtnWikiAddFolder", "Handbuch");
        var folder = Assert.Single(tree.Items.Cast<TreeViewItem>());
        Assert.Equal("Handbuch", folder.Header);
        // With the folder selected, the next page is created inside it.
        tree.SelectedItem = folder;
        Name(window, "BtnWikiAddFile", "Seite");
        var page = Path.Combine(Global._instance.wiki_storage_path, "Handbuch", "Seite.md");
        Assert.True(File.Exists(page));

        // A slash in the name is refused with a message box owned by the main window.
        Name(window, "BtnWikiAddFile", "a/b");
        Assert.Contains("ungültige Zeichen", Assert.Single(window.OwnedWindows.OfType<MessageBox>()).FindControl<TextBlock>("TbText")!.Text);

        Click(Get<Button>(window, "EditButton"));
        // Last returns the most recently opened EditorWindow from the base class's window record.
        var editor = Last<EditorWindow>();
        editor.FindControl<TextBox>("TbContent")!.Text = "# Titel";
        Click(editor.FindControl<Button>("BtnSave")!);
        Assert.Equal("# Titel", File.ReadAllText(page));
        var view = Get<MarkdownScrollViewer>(window, "MsvWikiView");
        // The page is read asynchronously; its text reaches the view through the dispatcher.
        for (int i = 0; i < 200 && view.Markdown != "# Titel"; i++)
        {
            // Up to 200 rounds of 10 ms, about two seconds, before the assertion below fails.
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal("# Titel", view.Markdown);

        // A page written outside the program shows up only after a reload. The expected order
        // lists the folder before the page.
        File.WriteAllText(Path.Combine(Global._instance.wiki_storage_path, "neu.md"), "");
        Click(Get<Button>(window, "BtnReloadWiki"));
        Assert.Equal(new object[] { "Handbuch", "neu.md" }, tree.Items.Cast<TreeViewItem>().Select(i => i.Header));
        // The button is only clicked, and must run without throwing in the headless session.
        Click(Get<Button>(window, "OpenFolderButton"));

        Click(editor.FindControl<Button>("BtnDelete")!);
        // Closing the confirmation without answering counts as a refusal, so the page and the
        // editor stay.
        Last<MessageBox>().Close();
        Dispatcher.UIThread.RunJobs();
        Assert.True(File.Exists(page) && editor.IsVisible);
        Click(editor.FindControl<Button>("BtnDelete")!);
        // Only the yes button deletes the file and hides the editor.
        Click(Last<MessageBox>().FindControl<Button>("BtnYes")!);
        Assert.False(File.Exists(page));
        Assert.False(editor.IsVisible);

        // A page deleted outside the program while the tree still shows it.
        tree.SelectedItem = tree.Items.Cast<TreeViewItem>().Single(i => (string)i.Header! == "neu.md");
        File.Delete(Path.Combine(Global._instance.wiki_storage_path, "neu.md"));
        // Opening a page that has vanished shows a message instead of an editor, and the newest
        // editor stays hidden.
        Click(Get<Button>(window, "EditButton"));
        Assert.Equal("Die Datei existiert nicht", Last<MessageBox>().FindControl<TextBlock>("TbText")!.Text);
        Assert.False(Last<EditorWindow>().IsVisible);
    }

    /// <summary>
    /// Opens the naming dialog through the given button, types the name and confirms. Last finds
    /// the dialog because the base class records every window that opens.
    /// </summary>
    private void Name(MainWindow window, string button, string name)
    {
        Click(Get<Button>(window, button));
        var naming = Last<NamingWindow>();
        naming.FindControl<TextBox>("TbName")!.Text = name;
        Click(naming.FindControl<Button>("BtnOk")!);
    }
}
