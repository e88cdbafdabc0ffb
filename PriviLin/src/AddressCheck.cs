/*
 * Checks the postcodes of every person in one address set and records the findings on each
 * KasPerson. It returns the persons that have findings. The set is looked up by ID in Settings,
 * and each postcode is judged by AddressCreator.CheckPLZ together with the person's land. After
 * each person, the ProgressWindow's bar is set to the share done. All work runs synchronously, so
 * the returned Task has already completed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriviLin
{
    public class AddressCheck
    {
        private readonly ProgressWindow _progress;

        public AddressCheck(ProgressWindow progressWindow)
        {
            _progress = progressWindow;
        }

        public enum ErrorTypes
        {
            NoPLZorPPLZ,
            PlzNotUsable,
            PPlzNotUsable
        }

        public enum WarningTypes
        {
            NoPLZ,
            NoPPLZ
        }

        /// <summary>
        /// Sets each person's PersonError from plz and pplz: both missing is an error, a missing one
        /// a warning, one that AddressCreator.CheckPLZ refuses an error. Persons without findings
        /// get null. Returns the persons with findings.
        /// </summary>
        public Task<List<KasPerson>> Perform(int setId)
        {
            var found = new List<KasPerson>();
            var list = Settings._instance.addressSets.GetAddressSetByID(setId);
            // An unknown set ID gives an empty list and leaves the progress bar untouched.
            if (list == null)
                return Task.FromResult(found);

            for (int i = 0; i < list.KasPersons.Count; i++)
            {
                var person = list.KasPersons[i];
                var error = new PersonError();
                bool noPlz = string.IsNullOrWhiteSpace(person.plz);
                bool noPplz = string.IsNullOrWhiteSpace(person.pplz);
                if (noPlz && noPplz)
                {
                    error.errors.Add(ErrorTypes.NoPLZorPPLZ);
                }
                else
                {
                    // plz and pplz are judged independently, so one person can get a warning for
                    // one code and an error for the other.
                    if (noPlz) error.warnings.Add(WarningTypes.NoPLZ);
                    else if (!AddressCreator.CheckPLZ(person.plz, person.land)) error.errors.Add(ErrorTypes.PlzNotUsable);
                    if (noPplz) error.warnings.Add(WarningTypes.NoPPLZ);
                    else if (!AddressCreator.CheckPLZ(person.pplz, person.land)) error.errors.Add(ErrorTypes.PPlzNotUsable);
                }

                // Assigning null for a person without findings clears the findings of an earlier
                // check on the same person.
                person.PersonError = error.errors.Count + error.warnings.Count > 0 ? error : null;
                if (person.PersonError != null)
                    found.Add(person);
                // The bar runs from 0 to 100; for example, the 3rd of 4 persons sets it to 75. The
                // loop body only runs when Count is above 0, so the division is never by zero.
                _progress.PbLoading.Value = 100.0 * (i + 1) / list.KasPersons.Count;
            }

            return Task.FromResult(found);
        }
    }
}
