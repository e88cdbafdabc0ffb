/*
 * A customer record kept in Settings. It holds the name, description, sender address, the CSV
 * separator used on import and an optional column mapping, and it can be looked up by ID.
 */
using System.Linq;

namespace PriviLin
{
    public class Customer
    {
        public int ID;
        public string name = "";
        public string description = "";
        public string sender_address = "";
        public char separator = ',';
        public AddressPatch? patch;

        /// <summary>
        /// Takes the next ID after the highest stored one.
        /// </summary>
        public Customer()
        {
            // The ID is one above the highest stored customer ID, so the first customer gets 1,
            // and a null Settings instance also gives 1. Only stored customers count.
            ID = (Settings._instance?.customers.customers.Select(c => c.ID).DefaultIfEmpty(0).Max() ?? 0) + 1;
        }

        public static Customer? GetCustomerByID(int id)
        {
            return Settings._instance.customers.customers.FirstOrDefault(c => c.ID == id);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
