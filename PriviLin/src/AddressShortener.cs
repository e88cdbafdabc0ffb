/*
 * Shrinks an address list in place in two passes. The first pass reduces entries that share a
 * non-zero refsid to one per refsid. The second removes every remaining entry whose PersonError
 * shows no usable postcode. An exception outside the per-person check is logged and ends the work,
 * which can leave the list partly shortened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static PriviLin.AddressCheck;

namespace PriviLin
{
    public class AddressShortener
    {
        public AddressShortener(ProgressWindow progressWindow)
        {
        }

        public async Task Perform(KasAddressList list)
        {
            try
            {
                // Collects, once each, every refsid found on at least two entries. refsid 0 is
                // never collected, so entries with 0 are never merged. Every pair is compared, so
                // the cost grows with the square of the list size.
                List<int> removedids = new List<int>();
                for (int i = 0; i < list.KasPersons.Count; i++)
                {
                    KasPerson p = list.KasPersons[i];
                    for (int j = 0; j < list.KasPersons.Count; j++)
                    {
                        if (i != j)
                        {
                            KasPerson q = list.KasPersons[j];
                            if (p.refsid == q.refsid)
                            {
                                if (!removedids.Contains(p.refsid))
                                {
                                    if (p.refsid != 0)
                                    {
                                        removedids.Add(p.refsid);
                                    }
                                }
                            }
                        }
                    }
                }
                // Each collected refsid removes the first entries with that refsid until one is
                // left. If three entries share one, the last remains.
                foreach (int id in removedids)
                {
                    while (list.KasPersons.Count(x => x.refsid == id) > 1)
                        list.KasPersons.Remove(list.KasPersons.FirstOrDefault(x => x.refsid == id));
                }

                // Four cases count as unusable: NoPLZorPPLZ, both postcodes unusable, plz unusable
                // with no pplz, and pplz unusable with no plz. An entry with one unusable postcode
                // and the other present is kept.
                List<int> deleteids = new List<int>();
                foreach (KasPerson p in list.KasPersons)
                {
                    // A failure to read PersonError writes the id to the console and skips only
                    // that entry.
                    try
                    {
                        if (p.PersonError.errors.Contains(AddressCheck.ErrorTypes.NoPLZorPPLZ))
                        {
                            deleteids.Add(p.id);
                        }
                        else if (p.PersonError.errors.Contains(AddressCheck.ErrorTypes.PlzNotUsable) && p.PersonError.errors.Contains(AddressCheck.ErrorTypes.PPlzNotUsable))
                        {
                            deleteids.Add(p.id);
                        }
                        else if (p.PersonError.errors.Contains(AddressCheck.ErrorTypes.PlzNotUsable) && p.PersonError.warnings.Contains(AddressCheck.WarningTypes.NoPPLZ))
                        {
                            deleteids.Add(p.id);
                        }
                        else if (p.PersonError.errors.Contains(AddressCheck.ErrorTypes.PPlzNotUsable) && p.PersonError.warnings.Contains(AddressCheck.WarningTypes.NoPLZ))
                        {
                            deleteids.Add(p.id);
                        }
                    }
                    catch
                    {
                        Console.WriteLine("PersonError not accessible: " + p.id.ToString());
                    }
                }
                // Removal happens after the foreach because changing the list during enumeration
                // would throw. Find takes the first entry with each id.
                foreach (int id in deleteids)
                {
                    list.KasPersons.Remove(list.KasPersons.Find(x => x.id == id));
                }
            }
            catch(Exception e)
            {
                Logger.Log("Error while performing address shortener: " + e.Message, Logger.LogType.Error);
            }
        }
    }
}
