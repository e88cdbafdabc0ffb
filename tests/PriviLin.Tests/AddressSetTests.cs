/*
 * Headless UI tests of address management. Each test starts the main window through
 * PriviLinTestBase, adds customers and imports CSV rows through helpers. It then drives buttons,
 * menus and dialogs, and checks both the visible lists and Settings._instance. The tests cover
 * import by fixed columns and by header mapping, rename and delete, persistence across a restart,
 * the address check, repair and shorten, combining sets and address comparison.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using spplus;
using Xunit;

namespace PriviLin.Tests;

public class AddressSetTests : PriviLinTestBase
{
    [AvaloniaFact]
    public void Import_ByFixedColumns_UsesSeparatorKeepsQuotedFields_AndListsUnderItsCustomerOnly()
    {
        var window = Start(LCModule.Addressmanagement);
        var other = AddCustomer(window, "Andere");
        var customer = AddCustomer(window, "Kunde");
        customer.separator = ';';
        // Every comma of the row becomes the customer's separator. The quoted street keeps its
        // inner semicolon, so it must stay a single field.
        var row = Row(7, "Max", "Muster", "\"Weg 1; Hinterhaus\"", "12345", "Berlin").Replace(',', ';');

        // The second line "1;zu;kurz" has too few columns; Assert.Single below expects the import
        // to skip it.
        var set = ImportSet(window, customer, "adressen", row, "1;zu;kurz");

        var person = Assert.Single(set.KasPersons);
        Assert.Equal((7, "Max", "Muster", "Weg 1; Hinterhaus", "12345", "Berlin"), (person.refsid, person.vorname, person.name, person.strasse, person.plz, person.ort));
        // The set list shows only the sets of the selected customer, so selecting the other
        // customer must empty it.
        Assert.Equal("adressen", Assert.Single(Get<ListBox>(window, "LstCustomerAdressSets").Items.Cast<KasAddressList>()).Name);
        Get<ListBox>(window, "LstCustomers").SelectedItem = other;
        Assert.Empty(Get<ListBox>(window, "LstCustomerAdressSets").Items);

        // Importing again under the same name is expected to yield "adressen (2)", with a new set
        // ID and new person IDs.
        var second = ImportSet(window, customer, "adressen", row);
        Assert.Equal("adressen (2)", second.Name);
        Assert.NotEqual(set.ID, second.ID);
        Assert.NotEqual(person.id, second.KasPersons[0].id);
    }

    [AvaloniaFact]
    public void Import_WithPatch_ReadsColumnsByHeaderName()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        // vorname is not mapped, yet the test expects it to be read from the column headed
        // "vorname", its own field name.
        customer.patch = new AddressPatch { has_refsid = true, refsid_is = "Nummer", has_name = true, name_is = "Nachname", has_plz = true, plz_is = "PLZ", has_ort = true, ort_is = "Stadt" };
        // The columns appear in an order different from the mapping, so the values can only match
        // if they are found by header.
        var path = WriteFile("patch.csv", "Stadt,Nachname,PLZ,Nummer,vorname", "Köln,Muster,50667,42,Eva");

        var (ok, set) = DataImport.ImportKasAddressList(new Uri(path), customer.patch, customer.separator).Result;

        Assert.True(ok);
        var person = Assert.Single(set!.KasPersons);
        Assert.Equal((42, "Muster", "50667", "Köln", "Eva"), (person.refsid, person.name, person.plz, person.ort, person.vorname));
    }

    [AvaloniaFact]
    public void RenameDeleteAndPreviewEdit_AreSavedAndSurviveRestart()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        var set = ImportSet(window, customer, "alt", Row(1, "Max", "Muster", "Weg 1", "12345", "Berlin"));
        var doomed = ImportSet(window, customer, "weg", Row(2, "Eva", "Beispiel", "Weg 2", "12345", "Berlin"));

        // With no set selected, rename opens no dialog, and delete removes nothing even after it
        // is confirmed, so both sets remain.
        Click(Get<MenuItem>(window, "MnIAdSetRename"));
        Assert.Empty(Opened.OfType<NamingWindow>());
        Click(Get<MenuItem>(window, "MnIAdSetDelete"));
        Click(Assert.Single(window.OwnedWindows.OfType<MessageBox>()).FindControl<Button>("BtnYes")!);
        Assert.Equal(2, Settings._instance.addressSets.addresses.Count);
        SelectSets(window, set);
        Click(Get<MenuItem>(window, "MnIAdSetRename"));
        // Cancel must keep "alt"; the second attempt with OK must apply "neu".
        var naming = Last<NamingWindow>();
        Assert.Equal("alt", naming.FindControl<TextBox>("TbName")!.Text);
        Click(naming.FindControl<Button>("BtnCancel")!);
        Assert.Equal("alt", set.Name);
        SelectSets(window, set);
        Click(Get<MenuItem>(window, "MnIAdSetRename"));
        naming = Last<NamingWindow>();
        naming.FindControl<TextBox>("TbName")!.Text = "neu";
        Click(naming.FindControl<Button>("BtnOk")!);
        Assert.Equal("neu", set.Name);

        SelectSets(window, doomed);
        Click(Get<MenuItem>(window, "MnIAdSetDelete"));
        Click(Assert.Single(window.OwnedWindows.OfType<MessageBox>()).FindControl<Button>("BtnYes")!);
        Assert.DoesNotContain(Settings._instance.addressSets.addresses, s => s.ID == doomed.ID);

        SelectSets(window, set);
        Click(Get<MenuItem>(window, "MnIAdSetView"));
        var preview = Last<PreviewWindow>();
        preview.SelectedAddress = preview.Addresses[0];
        // Running the pending dispatcher jobs lets the preview build the editors for the selected
        // address before the test looks for the one showing "Berlin".
        Dispatcher.UIThread.RunJobs();
        var city = preview.GetLogicalDescendants().OfType<TextBox>().Single(box => box.Text == "Berlin");
        city.Text = "Hamburg";
        preview.Close();
        window.Close();

        // The new start reads what was stored, so the rename, the delete and the preview edit must
        // all have been saved before this point.
        window = Start();
        Get<ListBox>(window, "LstCustomers").SelectedIndex = 0;
        var stored = Assert.Single(Get<ListBox>(window, "LstCustomerAdressSets").Items.Cast<KasAddressList>());
        Assert.Equal(("neu", "Hamburg"), (stored.Name, stored.KasPersons[0].ort));
    }

    [AvaloniaFact]
    public void Check_AsksForASet_ThenListsFindings_AndEnablesRepairAndShorten()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        var set = ImportSet(window, customer, "pruefen",
            Row(1, "Gut", "Person", "Weg 1", "12345", "Berlin", pplz: "12346", postfach: "1"),
            Row(2, "Ohne", "PLZ", "Weg 2", "", "Berlin"),
            Row(3, "Kurze", "PLZ", "Weg 3", "123", "Berlin"),
            Row(4, "Nur", "Strasse", "Weg 4", "12345", "Berlin"));

        // Check without a selected set must show a prompt instead of running.
        Click(Get<Button>(window, "BtnCheck"));
        Assert.Contains("Bitte zunächst ein Adress-Set auswählen", Last<MessageBox>().FindControl<TextBlock>("TbText")!.Text);

        SelectSets(window, set);
        Click(Get<Button>(window, "BtnCheck"));

        // After the check the progress window must be hidden.
        Assert.True(Opened.OfType<ProgressWindow>().Single().IsVisible == false);
        var rows = Last<ResultWindow>().FindControl<ListBox>("LstResults")!.Items.Cast<ResultItem>().ToList();
        // Person 1 has both codes and gets no findings. Person 2 has neither and gets the error
        // NoPLZorPPLZ. Person 3's "123" gets PlzNotUsable plus the warning NoPPLZ. Person 4 has a
        // plz but no pplz and gets only a warning.
        Assert.Equal(new[] { 2, 3, 4 }, rows.Select(r => r.Person.refsid));
        Assert.Equal(("NoPLZorPPLZ", "PlzNotUsable", "NoPPLZ"), (rows[0].Errors, rows[1].Errors, rows[1].Warnings));
        Assert.Null(set.KasPersons[0].PersonError);
        SelectSets(window, set);
        Assert.True(Get<Button>(window, "BtnRepair").IsEnabled && Get<Button>(window, "BtnShorten").IsEnabled);
    }

    [AvaloniaFact]
    public void RepairPadsGermanPostcodes_AndShortenDropsRepeatedRefsidsAndUnusablePostcodes()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        var set = ImportSet(window, customer, "reparieren",
            Row(1, "A", "Vier", "Weg", "1234", "Ort"),
            Row(2, "B", "Fremd", "Weg", "123", "Wien", "AT"),
            Row(3, "C", "Doppelt", "Weg", "12345", "Ort"),
            Row(3, "D", "Doppelt", "Weg", "12345", "Ort"),
            Row(4, "E", "Buchstaben", "Weg", "abc", "Ort"));
        // A person with a null plz is put first, to check that repair leaves a missing postcode
        // alone.
        set.KasPersons.Insert(0, new KasPerson(99, 5, "", "", "F", "", "Ohne", "", "", "Weg", "", null!, "Ort", "", "", "", "", "", "", "", "", "", "", "", ""));
        SelectSets(window, set);
        // The customer is deselected, as if while the work ran; here it ends at once.
        Get<ListBox>(window, "LstCustomers").SelectedIndex = -1;

        Click(Get<Button>(window, "BtnRepair"));
        // "1234" is padded to "01234". "123" stays as it is because its land is AT. "abc" is
        // padded to "00abc" even though it is not digits. The null plz stays null.
        Assert.Equal(new[] { null, "01234", "123", "12345", "12345", "00abc" }, set.KasPersons.Select(p => p.plz));

        SelectSets(window, set);
        Click(Get<Button>(window, "BtnCheck"));
        SelectSets(window, set);
        // Shorten must keep A, B and D. F (no postcode) and E ("00abc") are dropped, and of the
        // two persons with refsid 3, C is dropped while D stays.
        Click(Get<Button>(window, "BtnShorten"));

        Assert.Equal(new[] { "A", "B", "D" }, set.KasPersons.Select(p => p.vorname));
    }

    [AvaloniaFact]
    public void Combine_StoresEachOperationAsNewSetsOfTheCustomer()
    {
        var window = Start(LCModule.Addressmanagement);
        var customer = AddCustomer(window, "Kunde");
        var a = ImportSet(window, customer, "a", Row(1, "Eins", "A", "Weg", "11111", "Ort"), Row(2, "Zwei", "A", "Weg", "22222", "Ort"));
        var b = ImportSet(window, customer, "b", Row(2, "Zwei", "B", "Weg", "22222", "Ort"), Row(3, "Drei", "B", "Weg", "33333", "Ort"));
        // Result sets are looked up by their generated name and this customer's ID.
        List<KasPerson> Result(string name) => Settings._instance.addressSets.addresses.Single(s => s.Name == name && s.owner_id == customer.ID).KasPersons;

        SelectSets(window, b, a);
        Click(Get<Button>(window, "BtnCombine"));
        Assert.True(Get<Grid>(window, "GrdCombineTypes").IsVisible);
        var order = Get<ListBox>(window, "LstCombineAddressSetSort");
        order.SelectedIndex = 1;
        // The sets were selected as b then a; moving the second entry up puts a first, so each
        // operation below is read as a against b.
        Click(Get<Button>(window, "BtnCombineAddressSetSortUp"));
        Assert.Equal(new[] { "a", "b" }, order.Items.Cast<KasAddressList>().Select(s => s.Name));
        Get<CheckBox>(window, "CbMergeExportUnmerged").IsChecked = true;

        Click(Get<Button>(window, "BtnCombineDifference"));
        Click(Get<Button>(window, "BtnCombineUnion"));
        Click(Get<Button>(window, "BtnCombineIntersection"));
        Click(Get<Button>(window, "BtnCombineSymmetricDifference"));

        // Compared by refsid, a has 1 and 2 and b has 2 and 3. That gives a difference of 1, a
        // union of 1,2,3, an intersection of 2 and a symmetric difference of 1,3. With
        // CbMergeExportUnmerged checked, the removed 2 is also kept, as difference_rest.
        Assert.Equal(new[] { 1 }, Result("difference").Select(p => p.refsid));
        Assert.Equal(new[] { 2 }, Result("difference_rest").Select(p => p.refsid));
        Assert.Equal(new[] { 1, 2, 3 }, Result("union").Select(p => p.refsid));
        Assert.Equal(new[] { 2 }, Result("intersection").Select(p => p.refsid));
        Assert.Equal(new[] { 1, 3 }, Result("symmetric_difference").Select(p => p.refsid));

        // A call with an operation name that no button uses must give no set and must leave the
        // inputs stored.
        var (combined, _) = new CombineAddresses(new ProgressWindow()).Perform(new() { a, b }, "unbekannt", CombineAddresses.CombineType.refsid, false, true).Result;
        Assert.Null(combined);
        Assert.Contains(a, Settings._instance.addressSets.addresses);

        // Compared by final address, the two persons with refsid 2 differ in their name fields, so
        // the intersection is empty. The name "intersection" is already taken, so it becomes
        // "(2)", and delete-old removes a and b.
        Get<RadioButton>(window, "RbCompfinAd").IsChecked = true;
        Get<CheckBox>(window, "CbMergeDeleteOld").IsChecked = true;
        Click(Get<Button>(window, "BtnCombineIntersection"));
        Assert.Empty(Result("intersection (2)"));
        Assert.DoesNotContain(Settings._instance.addressSets.addresses, s => s.ID == a.ID || s.ID == b.ID);
    }

    [AvaloniaFact]
    public void CompareAddresses_MatchesRefsidOnlyWhenSet_AndFinalAddressOnEveryField()
    {
        // Only refsid and street vary, so each assertion isolates one field.
        KasPerson Person(int refsid, string street) => new(1, refsid, "Herr", "", "Max", "", "Muster", "", "", street, "", "12345", "Ort", "", "", "", "", "", "", "", "", "", "", "", "");
        var combine = new CombineAddresses(new ProgressWindow());

        // Matching by refsid ignores the street, and refsid 0 is expected never to match. Matching
        // by final address ignores refsid and is broken by the street. CombineType.none is
        // expected never to match.
        Assert.True(combine.CompareAddresses(Person(5, "Weg 1"), Person(5, "Weg 2"), CombineAddresses.CombineType.refsid));
        Assert.False(combine.CompareAddresses(Person(0, "Weg 1"), Person(0, "Weg 1"), CombineAddresses.CombineType.refsid));
        Assert.True(combine.CompareAddresses(Person(1, "Weg 1"), Person(2, "Weg 1"), CombineAddresses.CombineType.final_adress));
        Assert.False(combine.CompareAddresses(Person(1, "Weg 1"), Person(1, "Weg 2"), CombineAddresses.CombineType.final_adress));
        Assert.False(combine.CompareAddresses(Person(1, "Weg 1"), Person(1, "Weg 1"), CombineAddresses.CombineType.none));
    }
}
