/*
 * Builds a person's postal address as a multi-line string from the address lists in Settings,
 * showing a foreign country in Markdown bold. CreateFinalMarkdownString finds the person by id and
 * builds the address from the bottom up, prepending each line in turn: country, postcode and city,
 * street or postbox, the name line from CreateNameLine, and then organisation lines. CheckPLZ
 * decides whether the postbox postcode or the street postcode can be used. NormalizeGermanPLZ
 * formats a German postcode before it is written. The address is capped at seven lines, and one of
 * a single line or none gives null.
 */
using System;
using System.Linq;

namespace PriviLin
{
    public static class AddressCreator
    {
        /// <summary>
        /// Returns null when the id is in no list, or when only one line results. For example, a
        /// German person with plz and ort but no street, postbox, name or name1 to name5 gives one
        /// line and so null. A foreign person with the same data also gets a country line, so two
        /// lines are returned.
        /// </summary>
        public static string? CreateFinalMarkdownString(int id)
        {
            KasPerson? mainperson = null;
            string address = "";
            int rowCount = 0;
            // Lists are searched in order and the first match wins.
            foreach(KasAddressList list in Settings._instance.addressSets.addresses)
            {
                KasPerson? p = list.KasPersons.FirstOrDefault(obj => obj.id == id);
                if (p != null)
                {
                    mainperson = p;
                    break;
                }
            }
            if (mainperson == null)
            {
                return null;
            }
            // land may be null. The trimmed text is matched against the country alternatives and
            // is shown unchanged if none matches.
            string countryRaw = (mainperson.land ?? "").Trim();
            if (!mainperson.IsGermany())
            {
                string displayCountry = countryRaw;
                if (!string.IsNullOrEmpty(countryRaw))
                {
                    bool resolved = false;
                    // Matching is trimmed and case-insensitive. The translation is preferred, with
                    // name used when it is blank, and resolved stops the outer loop after the
                    // first matching country.
                    for (int i = 0; i < Global._instance.countries.Count && !resolved; i++)
                    {
                        var c = Global._instance.countries[i];
                        for (int j = 0; j < c.alternatives.Count; j++)
                        {
                            try
                            {
                                if (string.Equals((c.alternatives[j] ?? "").Trim(), countryRaw, StringComparison.OrdinalIgnoreCase))
                                {
                                    displayCountry = string.IsNullOrWhiteSpace(c.translation) ? c.name : c.translation;
                                    resolved = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                address = "**" + displayCountry + "**";
                rowCount += 1;
            }
            // The postbox postcode pplz is tried first. The street postcode plz is used in the
            // else-if branch only when pplz fails CheckPLZ or ort is empty.
            if (!string.IsNullOrEmpty(mainperson.ort) && CheckPLZ(mainperson.pplz, mainperson.land))
            {
                // When land is one of CheckPLZ's German names, the check has already required five
                // characters, so normalization here mostly trims.
                string normalizedPPLZ = mainperson.pplz;
                if (mainperson.IsGermany())
                {
                    normalizedPPLZ = NormalizeGermanPLZ(mainperson.pplz);
                }
                KasPerson.SetUsedPLZ(id, normalizedPPLZ);

                address = normalizedPPLZ + " " + mainperson.ort + "\n" + address;
                rowCount += 1;
                // With a postbox postcode, a Postfach line takes precedence over the street. The
                // plz branch below uses the opposite order.
                if (!string.IsNullOrWhiteSpace(mainperson.postfach))
                {
                    address = "Postfach " + mainperson.postfach.Trim() + "\n" + address;
                    rowCount += 1;
                }
                else if (!string.IsNullOrWhiteSpace(mainperson.strasse))
                {
                    address = mainperson.strasse.Trim() + "\n" + address;
                    rowCount++;
                }

                string namedata = CreateNameLine(mainperson.anredzus, mainperson.anrede, mainperson.titel, mainperson.vorname, mainperson.adel, mainperson.name, mainperson.namezus);
                if (!string.IsNullOrWhiteSpace(namedata))
                {
                    address = namedata + "\n" + address;
                    rowCount += 1;
                }

                // Organisation lines go above the name line in array order and stop once rowCount
                // reaches 7. For example, country, postcode, street and name give 4 rows, so at
                // most three of these six fields are added.
                string[] names = new string[] { mainperson.name1, mainperson.name2, mainperson.name3, mainperson.name4, mainperson.name5, mainperson.abteilung };
                string finalnames = "";
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        if (rowCount >= 7)
                        {
                            break;
                        }
                        if (!string.IsNullOrWhiteSpace(names[i]))
                        {
                            finalnames = finalnames + "\n" + names[i];
                            rowCount += 1;
                        }
                    }
                    catch
                    {
                        Console.WriteLine("ERROR 15821");
                    }
                }
                address = finalnames + "\n" + address;
            }
            else if (!string.IsNullOrEmpty(mainperson.ort) && CheckPLZ(mainperson.plz, mainperson.land))
            {
                string normalizedPLZ = mainperson.plz;
                if (mainperson.IsGermany())
                {
                    normalizedPLZ = NormalizeGermanPLZ(mainperson.plz);
                }
                KasPerson.SetUsedPLZ(id, normalizedPLZ);

                address = normalizedPLZ + " " + mainperson.ort + "\n" + address;
                rowCount += 1;
                if (!string.IsNullOrWhiteSpace(mainperson.strasse))
                {
                    address = mainperson.strasse.Trim() + "\n" + address;
                    rowCount += 1;
                }
                else if (!string.IsNullOrWhiteSpace(mainperson.postfach))
                {
                    address = "Postfach " + mainperson.postfach.Trim() + "\n" + address;
                    rowCount += 1;
                }

                string namedata = CreateNameLine(mainperson.anredzus, mainperson.anrede, mainperson.titel, mainperson.vorname, mainperson.adel, mainperson.name, mainperson.namezus);
                if (!string.IsNullOrWhiteSpace(namedata))
                {
                    address = namedata + "\n" + address;
                    rowCount += 1;
                }

                string[] names = new string[] { mainperson.name1, mainperson.name2, mainperson.name3, mainperson.name4, mainperson.name5, mainperson.abteilung };
                string finalnames = "";
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        if (rowCount >= 7)
                        {
                            break;
                        }
                        if (!string.IsNullOrWhiteSpace(names[i]))
                        {
                            finalnames = finalnames + "\n" + names[i];
                            rowCount += 1;
                        }
                    }
                    catch
                    {
                        Console.WriteLine("ERROR 15821");
                    }
                }
                address = finalnames + "\n" + address;
            }
            // rowCount counts the lines actually written, so a lone line such as just the postcode
            // and city is not returned.
            if(rowCount > 1)
            {
                return address;
            } 
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A non-blank anredezus replaces anrede. Blank parts are dropped and the rest are joined
        /// by single spaces, with namezus trimmed in parentheses at the end: anrede "Frau", titel
        /// "Dr.", vorname "Anna", name "Beispiel", namezus "jun." gives "Frau Dr. Anna Beispiel
        /// (jun.)". An exception is logged and gives null.
        /// </summary>
        public static string? CreateNameLine(string anredezus, string anrede, string titel, string vorname, string adel, string name, string namezus)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(anredezus))
                {
                    return string.Join(" ", new[] { anredezus, titel, vorname, adel, name }
                        .Where(s => !string.IsNullOrWhiteSpace(s))) + (string.IsNullOrWhiteSpace(namezus) ? "" : " (" + namezus.Trim() + ")");
                }
                else
                {
                    return string.Join(" ", new[] { anrede, titel, vorname, adel, name }
                        .Where(s => !string.IsNullOrWhiteSpace(s))) + (string.IsNullOrWhiteSpace(namezus) ? "" : " (" + namezus.Trim() + ")");
                }
            }
            catch(Exception e)
            {
                Logger.Log("Error while performing address name line creation: " + e.Message, Logger.LogType.Error);
            }
            return null;
        }
        /// <summary>
        /// A blank plz is always rejected. If land is empty or names Germany (germany, ger, de,
        /// deutschland, any case), the trimmed plz must parse as an Int32 and be exactly five
        /// characters: "01234" passes, while "1234" and "1234a" fail. Any other land accepts every
        /// non-blank plz. A null land throws in ToLower, and the outer catch logs that and returns
        /// false.
        /// </summary>
        public static bool CheckPLZ(string plz, string land)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(plz))
                {
                    return false;
                }
                var target = plz.Trim();
                var normalizedLand = land.ToLower().Trim();
                if(normalizedLand == "germany" || normalizedLand == "ger" || normalizedLand == "de" || normalizedLand == "deutschland" || normalizedLand == "")
                {
                    try
                    {
                        Convert.ToInt32(target);
                        if (target.Length == 5)
                        {
                            return true;
                        }
                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Log("Error while performing address plz check: " + ex.Message, Logger.LogType.Error);
            }
            return false;
        }
        /// <summary>
        /// Works on the trimmed value, as CheckPLZ does. Longer values are cut to 5 characters.
        /// Shorter values are padded with leading zeros, so "1234" becomes "01234".
        /// </summary>
        public static string NormalizeGermanPLZ(string plz)
        {
            // plz must not be null; CreateFinalMarkdownString calls this only after CheckPLZ has
            // accepted a non-blank value.
            plz = plz.Trim();
            if(plz.Length == 5)
            {
                return plz;
            }
            else if(plz.Length > 5)
            {
                return plz.Substring(0, 5);
            }
            else if(plz.Length < 5)
            {
                int missing = 5 - plz.Length;
                for (int i = 0; i < missing; i++)
                {
                    plz = "0" + plz;
                }
            }
            return plz;
        }
    }
}
