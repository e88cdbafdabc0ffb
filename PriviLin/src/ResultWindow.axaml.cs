/*
 * Shows the result of an address check. Each person becomes a ResultItem holding the name line
 * built by AddressCreator, the comma-joined names of its errors and warnings, and its refsid. The
 * window title names the set and gives the number of persons.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace PriviLin;

public partial class ResultWindow : Window
{
    /// <summary>
    /// Lists one row per person with the findings of the address check of set setId.
    /// </summary>
    public ResultWindow(List<KasPerson> people, int setId)
    {
        InitializeComponent();
        // If no set has setId, the name in the title is left blank.
        Title = $"Prüfergebnis: {Settings._instance.addressSets.GetAddressSetByID(setId)?.Name} ({people.Count} Personen mit Befunden)";
        // Enum values print by name; for example, errors [PlzNotUsable] and warnings [NoPPLZ] give
        // "PlzNotUsable" and "NoPPLZ". A person whose PersonError is null gets empty Errors and
        // Warnings.
        LstResults.ItemsSource = people.Select(person => new ResultItem
        {
            PersonId = person.id,
            Person = person,
            Name = AddressCreator.CreateNameLine(person.anredzus, person.anrede, person.titel, person.vorname, person.adel, person.name, person.namezus) ?? "",
            Errors = string.Join(", ", person.PersonError?.errors ?? new List<AddressCheck.ErrorTypes>()),
            Warnings = string.Join(", ", person.PersonError?.warnings ?? new List<AddressCheck.WarningTypes>()),
            Refsid = person.refsid.ToString()
        }).ToList();
    }
}
