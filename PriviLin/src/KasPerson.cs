/*
 * One imported address row: the import fields plus the program's own id, the postcode last used on
 * a label and the latest check findings. Because only fields are serialized, the findings in
 * PersonError and used_plz are stored with the person. The static helpers search every person of
 * every stored set in Settings. GenerateNewID picks fresh IDs, and SetUsedPLZ writes a postcode to
 * all persons sharing an id.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// One address of an address set, with the fields of the fixed import columns. The
    /// properties are the names the preview window binds; only the fields are stored.
    /// </summary>
    [JsonObject(MemberSerialization.Fields)]
    public class KasPerson
    {
        /// <summary>
        /// id is the program's own key, taken from GenerateNewID. refsid comes from the imported
        /// data and may repeat within a set.
        /// </summary>
        public int id;
        public int refsid;
        public string anrede, titel, vorname, adel, name, namezus, anredzus;
        public string strasse, strasse2, plz, ort, land, pplz, postfach;
        public string name1, name2, name3, name4, name5, funktion, funktion2, abteilung, funktionad;

        /// <summary>
        /// The postcode the last label used, set by AddressCreator.
        /// </summary>
        public string? used_plz;

        /// <summary>
        /// The findings of the last address check; null when it found none.
        /// </summary>
        public PersonError? PersonError;

        /// <summary>
        /// Json.NET builds a person through this constructor and then fills the fields, so a field
        /// missing from the JSON stays null or 0.
        /// </summary>
        [JsonConstructor]
        private KasPerson()
        {
        }

        /// <summary>
        /// Callers pass 25 positional values, 23 of them strings in the order of the field
        /// declarations. Swapping two strings is not caught by the compiler.
        /// </summary>
        public KasPerson(int id, int refsid, string anrede, string titel, string vorname, string adel, string name,
            string namezus, string anredzus, string strasse, string strasse2, string plz, string ort, string land,
            string pplz, string postfach, string name1, string name2, string name3, string name4, string name5,
            string funktion, string funktion2, string abteilung, string funktionad)
        {
            this.id = id;
            this.refsid = refsid;
            this.anrede = anrede;
            this.titel = titel;
            this.vorname = vorname;
            this.adel = adel;
            this.name = name;
            this.namezus = namezus;
            this.anredzus = anredzus;
            this.strasse = strasse;
            this.strasse2 = strasse2;
            this.plz = plz;
            this.ort = ort;
            this.land = land;
            this.pplz = pplz;
            this.postfach = postfach;
            this.name1 = name1;
            this.name2 = name2;
            this.name3 = name3;
            this.name4 = name4;
            this.name5 = name5;
            this.funktion = funktion;
            this.funktion2 = funktion2;
            this.abteilung = abteilung;
            this.funktionad = funktionad;
        }

        /// <summary>
        /// Id has no setter, so bindings cannot change the key.
        /// </summary>
        public int Id => id;
        public int RefSID { get => refsid; set => refsid = value; }
        public string Salutation { get => anrede; set => anrede = value; }
        public string Title { get => titel; set => titel = value; }
        public string Firstname { get => vorname; set => vorname = value; }
        public string Nobility { get => adel; set => adel = value; }
        public string Name { get => name; set => name = value; }
        public string NameAdditional { get => namezus; set => namezus = value; }
        public string SalutationAdditional { get => anredzus; set => anredzus = value; }
        public string Address { get => strasse; set => strasse = value; }
        public string Address2 { get => strasse2; set => strasse2 = value; }
        public string PostalCode { get => plz; set => plz = value; }
        public string City { get => ort; set => ort = value; }
        public string Country { get => land; set => land = value; }
        public string PostOfficeBoxZIP { get => pplz; set => pplz = value; }
        public string PostOfficeBox { get => postfach; set => postfach = value; }
        public string Name1 { get => name1; set => name1 = value; }
        public string Name2 { get => name2; set => name2 = value; }
        public string Name3 { get => name3; set => name3 = value; }
        public string Name4 { get => name4; set => name4 = value; }
        public string Name5 { get => name5; set => name5 = value; }
        public string Function { get => funktion; set => funktion = value; }
        public string Function2 { get => funktion2; set => funktion2 = value; }
        public string Division { get => abteilung; set => abteilung = value; }
        public string FunctionAD { get => funktionad; set => funktionad = value; }

        /// <summary>
        /// A blank land counts as Germany, as AddressCreator.CheckPLZ does.
        /// </summary>
        public bool IsGermany()
        {
            // For example, "  DE " becomes "de" and counts as Germany, null becomes "" and counts
            // too, and "Österreich" does not.
            var normalizedLand = (land ?? "").Trim().ToLower();
            return normalizedLand is "" or "germany" or "ger" or "de" or "deutschland";
        }

        /// <summary>
        /// An ID above every person of the stored sets; count is the number already in the new
        /// list, so consecutive calls while filling one list give consecutive IDs.
        /// </summary>
        public static int GenerateNewID(int count)
        {
            // For example, with stored persons up to id 40, count 0 gives 41 and count 2 gives 43;
            // with no stored persons it gives 1 + count. Persons of the list being filled are not
            // in the store yet, which is why count is added.
            return Settings._instance.addressSets.addresses.SelectMany(set => set.KasPersons)
                .Select(person => person.id).DefaultIfEmpty(0).Max() + 1 + count;
        }

        public static void SetUsedPLZ(int id, string plz)
        {
            // Every matching person in every set is updated, not only the first; an id with no
            // match changes nothing.
            foreach (var person in Settings._instance.addressSets.addresses.SelectMany(set => set.KasPersons).Where(person => person.id == id))
            {
                person.used_plz = plz;
            }
        }
    }

    /// <summary>
    /// AddressCheck stores an instance on a person only if at least one of the two lists has an
    /// entry.
    /// </summary>
    public class PersonError
    {
        public List<AddressCheck.ErrorTypes> errors = new List<AddressCheck.ErrorTypes>();
        public List<AddressCheck.WarningTypes> warnings = new List<AddressCheck.WarningTypes>();
    }
}
