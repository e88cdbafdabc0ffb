using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// A country as labels print it: a person whose land matches one of the alternatives gets the
    /// translation (or, if blank, the name) as the last address line.
    /// </summary>
    public class Country
    {
        public string name;
        public string translation;
        public List<string> alternatives;

        public Country(string name) : this(name, "", new List<string>())
        {
        }

        [JsonConstructor]
        public Country(string name, string translation, List<string> alternatives)
        {
            this.name = name;
            this.translation = translation;
            this.alternatives = alternatives;
        }

        public static Country? GetByName(string name)
        {
            return Global._instance.countries.FirstOrDefault(c => c.name == name);
        }
    }
}
