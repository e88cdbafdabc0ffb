using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PriviLin
{
    /// <summary>
    /// An address set of one customer (owner_id).
    /// </summary>
    public class KasAddressList
    {
        private static int _lastID;

        public int ID;
        public string Name = "";
        public int owner_id;
        public List<KasPerson> KasPersons = new List<KasPerson>();

        [JsonConstructor]
        private KasAddressList()
        {
        }

        /// <summary>
        /// Takes an ID above every stored set and every set made before in this run, so sets made
        /// together before they are stored still differ.
        /// </summary>
        public KasAddressList(string name)
        {
            Name = name;
            ID = _lastID = System.Math.Max(_lastID, Settings._instance.addressSets.addresses.Select(set => set.ID).DefaultIfEmpty(0).Max()) + 1;
        }

        public void SetOwner(int id)
        {
            owner_id = id;
        }

        /// <summary>
        /// Gives baseName if no stored set has that name, else the first free "baseName (2)",
        /// "baseName (3)" and so on. With alwaysNumbered the plain name is skipped.
        /// </summary>
        public static Task<string> GenerateName(string baseName, bool alwaysNumbered)
        {
            var taken = Settings._instance.addressSets.addresses.Select(set => set.Name).ToHashSet();
            if (!alwaysNumbered && !taken.Contains(baseName))
                return Task.FromResult(baseName);
            int number = 2;
            while (taken.Contains($"{baseName} ({number})"))
                number++;
            return Task.FromResult($"{baseName} ({number})");
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
