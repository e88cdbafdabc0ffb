using System;
using System.Threading.Tasks;

namespace PriviLin
{
    public class AddressRepair
    {
        private readonly ProgressWindow _progress;

        public AddressRepair(ProgressWindow progressWindow)
        {
            _progress = progressWindow;
        }

        /// <summary>
        /// Pads German postcodes with leading zeros to 5 characters, so "123" becomes "00123".
        /// Longer postcodes are left as they are, and a person without plz is skipped.
        /// </summary>
        public async Task Perform(KasAddressList list)
        {
            try
            {
                foreach (KasPerson p in list.KasPersons)
                {
                    if (p.IsGermany() && p.plz != null)
                    {
                        if(p.plz.Length <= 4)
                        {
                            while(p.plz.Length <= 4)
                            {
                                p.plz = "0" + p.plz;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log("Error while performing address shortener: " + e.Message, Logger.LogType.Error);
            }
        }
    }
}
