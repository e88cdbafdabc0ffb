using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace PriviLin;

public class DataImport
{
    /// <summary>
    ///     Import kas address list from csv file
    /// </summary>
    /// <param name="pathToCsv">Path to csv file</param>
    /// <param name="patch">
    ///     Patch for csv file - If null, the file is expected to have the same structure as the original
    ///     SQlite Database.
    /// </param>
    /// <param name="separator">
    ///     The separator in the csv file, defaults to ','
    /// </param>
    /// <returns> The state, and the kr</returns>
    public static async Task<(bool, KasAddressList?)> ImportKasAddressList(Uri pathToCsv,
        AddressPatch? patch = null, char separator = ',')
    {
        // Without a patch, columns are taken by fixed position. With one, they are matched by
        // header name.
        if (patch == null)
            return await ImportKasAddressListWithoutPatch(pathToCsv, separator);
        return await ImportKasAddressListWithPatch(pathToCsv, patch, separator);
    }


    /// <summary>
    ///     Import kas addresslist from csv file, without a patch
    /// </summary>
    /// <returns>(success, ListObject)</returns>
    private static async Task<(bool, KasAddressList?)> ImportKasAddressListWithoutPatch(Uri pathToCsv,
        char separator)
    {
        try
        {
            if (!File.Exists(pathToCsv.LocalPath))
            {
                Console.WriteLine($"File not found: {pathToCsv}");
                return (false, null);
            }

            using var reader = new StreamReader(pathToCsv.LocalPath);
            //Skip header
            if (reader.ReadLine() == null)
            {
                Console.WriteLine("File is empty.");
                return (false, null);
            }

            var kasList = new KasAddressList(
                await KasAddressList.GenerateName(Path.GetFileNameWithoutExtension(pathToCsv.LocalPath), false));

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var values = ParseCsvLine(line, separator);
                // Columns 0 to 23 map by position and any extra columns are ignored. A non-numeric
                // column 0 becomes 0 through ParseInt.
                if (values.Length < 24)
                {
                    Console.WriteLine("Not enough columns in line: " + line);
                    continue;
                }

                try
                {
                    // The ID derives from the number of persons already added. Skipped rows do not
                    // advance it, so IDs stay consecutive over imported rows.
                    var person = new KasPerson(KasPerson.GenerateNewID(kasList.KasPersons.Count),
                        ParseInt(values[0]),
                        values[1], values[2], values[3], values[4],
                        values[5], values[6], values[7], values[8],
                        values[9], values[10], values[11], values[12],
                        values[13], values[14], values[15], values[16],
                        values[17], values[18], values[19], values[20],
                        values[21], values[22], values[23]
                    );
                    kasList.KasPersons.Add(person);
                }
                catch (Exception e)
                {
                    Logger.Log("Error while creating new kas person (import): " + e.Message,
                        Logger.LogType.Error);
                    Console.WriteLine(e.StackTrace);
                    // A constructor failure aborts the whole import and discards the list. A short
                    // row only skips that row.
                    return (false, null);
                }
            }

            return (true, kasList);
        }
        catch (Exception e)
        {
            // Any I/O or naming failure is logged and falls through to the failed result below.
            Logger.Log("Error while importing kas address list without patch: " + e.Message,
                Logger.LogType.Error);
        }

        return (false, null);
    }

    /// <summary>
    ///     Import kas addresslist from csv file, with a patch
    /// </summary>
    /// <param name="patch">The patch to apply to the csv file</param>
    /// <returns>(success, ListObject)</returns>
    private static async Task<(bool, KasAddressList?)> ImportKasAddressListWithPatch(Uri pathToCsv,
        AddressPatch patch, char separator)
    {
        try
        {
            if (!File.Exists(pathToCsv.LocalPath))
            {
                Console.WriteLine($"File not found: {pathToCsv}");
                return (false, null);
            }

            using var reader = new StreamReader(pathToCsv.LocalPath);

            //Read and parse the CSV file header
            var headerLine = reader.ReadLine();
            if (headerLine == null)
            {
                Console.WriteLine("File is empty.");
                return (false, null);
            }

            var headers = ParseCsvLine(headerLine, separator);

            //New KasAddressList
            var kasList = new KasAddressList(
                await KasAddressList.GenerateName(Path.GetFileNameWithoutExtension(pathToCsv.LocalPath), false));

            //  Mapping between KasPerson field name and AdressPatch boolean property
            // We'll iterate over AdressPatch properties using reflection.
            var patchType = typeof(AddressPatch);
            // IgnoreCase applies to both the has_ scan and the later GetProperty(fieldName +
            // "_is") lookup, so property casing does not matter.
            var bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

            // Get all properties that represent "has_" booleans
            var hasProperties = patchType.GetProperties(bindingFlags)
                .Where(p => p.PropertyType == typeof(bool) && p.Name.StartsWith("has_", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;
                
                var values = ParseCsvLine(line, separator);

                // Build a dictionary to hold values for each KasPerson field

                var fieldValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var hasProperty in hasProperties)
                {
                    //Derive the field name: e.g. "has_anrede" -> "anrede"
                    var fieldName = hasProperty.Name.Substring(4);

                    // Get the value of the has_X boolean
                    var flag = false;
                    if (hasProperty.GetValue(patch) is bool boolValue)
                        flag = boolValue;

                    // Get corresponding <field>_is string property (e.g. anrede_is)
                    var isProperty = patchType.GetProperty(fieldName + "_is", bindingFlags);

                    // Determine which header to use
                    string? desiredHeader = null;
                    // A set has_X flag whose X_is property is absent or null leaves desiredHeader
                    // empty. The field then stays "" and the fallback below is skipped. A cleared
                    // flag looks up the column by the field name itself.
                    if (flag && isProperty != null)
                        desiredHeader = isProperty.GetValue(patch)?.ToString();
                    else
                        // If flag is false, use the field name itself
                        desiredHeader = fieldName;


                    // Try to find the index of the desired header in the CSV.
                    // If not found, fallback to matching by field name.
                    var fieldValue = "";
                    if (!string.IsNullOrEmpty(desiredHeader))
                    {
                        var headerIndex = Array.FindIndex(headers,
                            h => string.Equals(h, desiredHeader, StringComparison.OrdinalIgnoreCase));
                        // Array.FindIndex returns the first match, so with duplicate headers the
                        // leftmost column wins. This path has no column-count check, so the bound
                        // check turns a row shorter than the header into empty fields instead of
                        // an exception.
                        if (headerIndex >= 0 && headerIndex < values.Length)
                            fieldValue = values[headerIndex];
                        else
                        {
                            // Fallback: maybe the file header uses the internal name.
                            var fallbackIndex = Array.FindIndex(headers,
                                h => string.Equals(h, fieldName, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(h, fieldName + "_is", StringComparison.OrdinalIgnoreCase));
                            if (fallbackIndex >= 0 && fallbackIndex < values.Length)
                                fieldValue = values[fallbackIndex];
                            else
                                fieldValue = ""; // or keep empty if not found
                        }
                    }

                    fieldValues[fieldName] = fieldValue ?? "";
                }

                // Now create the KasPerson using these mapped values.
                //The KasPerson constructor expects fields in a specific order:
                //(id, anrede, title, firstName, nobelTitle, lastName,
                // additionalInfo, additionalSalutation, street, streetSecLine,
                // plz, city, country, postPlz, poBox, name1, name2, name3, name4, name5,
                // functionHead, functionSecondary, division, functionAdressee)


                var patch_refsId = 0;
                // refsid is read only when has_refsid is true. Otherwise it is 0, even if the file
                // has a refsid column.
                if (patch.has_refsid)
                    patch_refsId = ParseInt(GetFieldValue("refsid", ref fieldValues));

                try
                {
                    // Argument order must match the KasPerson constructor. Any name with no has_
                    // property on AddressPatch was never put into fieldValues, so GetFieldValue
                    // yields "" for it.
                    var person = new KasPerson(
                        KasPerson.GenerateNewID(kasList.KasPersons.Count),
                        patch_refsId,
                        GetFieldValue("anrede", ref fieldValues),
                        GetFieldValue("titel", ref fieldValues),
                        GetFieldValue("vorname", ref fieldValues),
                        GetFieldValue("adel", ref fieldValues),
                        GetFieldValue("name", ref fieldValues),
                        GetFieldValue("namezus", ref fieldValues),
                        GetFieldValue("anredzus", ref fieldValues),
                        GetFieldValue("strasse", ref fieldValues),
                        GetFieldValue("strasse2", ref fieldValues),
                        GetFieldValue("plz", ref fieldValues),
                        GetFieldValue("ort", ref fieldValues),
                        GetFieldValue("land", ref fieldValues),
                        GetFieldValue("pplz", ref fieldValues),
                        GetFieldValue("postfach", ref fieldValues),
                        GetFieldValue("name1", ref fieldValues),
                        GetFieldValue("name2", ref fieldValues),
                        GetFieldValue("name3", ref fieldValues),
                        GetFieldValue("name4", ref fieldValues),
                        GetFieldValue("name5", ref fieldValues),
                        GetFieldValue("funktion", ref fieldValues),
                        GetFieldValue("funktion2", ref fieldValues),
                        GetFieldValue("abteilung", ref fieldValues),
                        GetFieldValue("funktionad", ref fieldValues)
                    );
                    kasList.KasPersons.Add(person);
                }
                catch (Exception e)
                {
                    Logger.Log("Error while creating kas person (import, patch): " + e.Message, Logger.LogType.Error);
                    Console.WriteLine(e.StackTrace);
                    return (false, null);
                }

                // The local function below is declared after this continue but is still in scope
                // for the whole loop body.
                continue;

                //Local function for getting the value of a field
                string GetFieldValue(string name, ref Dictionary<string, string> fieldValues)
                {
                    return fieldValues.TryGetValue(name, out var value) ? value : "";
                }
            }

            return (true, kasList);
        }
        catch (Exception e)
        {
            Logger.Log($"Error while importing kas address list with patch: {e.Message}", Logger.LogType.Error);
        }

        return (false, null);
    }

    /// <summary>
    ///     Parse an int from a string, return 0 if not possible
    /// </summary>
    /// <returns>the int, or 0</returns>
    private static int ParseInt(string input)
    {
        // Empty, non-numeric and out-of-range input all yield 0, so a bad number never fails a
        // row.
        return int.TryParse(input, out var output) ? output : 0;
    }

    /// <summary>
    ///     Parse a csv line into its parts
    /// </summary>
    private static string[] ParseCsvLine(string line, char separator)
    {
        // Quote characters are never copied into a field. A doubled quote inside a quoted section
        // becomes one literal quote. Example with ',': a,"b ""x""",c gives [a] [b "x"] [c].
        try
        {
            var result = new List<string>();
            var currentField = new StringBuilder();
            var inQuotes = false;

            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    // Handle escaped quotes if necessary
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        currentField.Append('"');
                        i++; // skip the next char
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == separator && !inQuotes)
                {
                    // Trimming happens after quotes are removed, so spaces inside quotes at a
                    // field's edge are dropped too.
                    result.Add(currentField.ToString().Trim());
                    currentField.Clear();
                }
                else
                {
                    currentField.Append(c);
                }
            }

            // Add the last field
            result.Add(currentField.ToString().Trim());

            return result.ToArray();
        }
        catch (Exception e)
        {
            Logger.Log("Error while persing csv line: " + e.Message, Logger.LogType.Error);
        }

        // Reached only after an exception. In the fixed-order import the empty result fails the
        // 24-column check and the row is skipped.
        return Array.Empty<string>();
    }
}
