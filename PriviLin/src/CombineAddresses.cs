/*
 * Combines several address lists with set operations (difference, union, intersection, symmetric
 * difference) and returns a combined list plus an optional list of the persons left out. Perform
 * is the entry point: it hands the operation name to Execute, which picks one of the four set
 * methods, and afterwards it can remove the source lists from the shared settings. Every set
 * method decides whether two persons match by calling CompareAddresses with the chosen
 * CombineType. Each method runs nested linear scans, so the work grows with the square of the
 * number of persons. Progress messages are passed to an optional Progress object on the Avalonia
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriviLin
{
    public class CombineAddresses
    {
        private readonly ProgressWindow _progress;
        public CombineAddresses(ProgressWindow progressWindow)
        {
            this._progress = progressWindow;
        }

        /// <summary>
        /// Any exception, whether from combining or from removing the lists, is logged and turned
        /// into (null, null), so callers must check for null rather than catch. exportUnused is
        /// passed on as the flag that asks for the rest list.
        /// </summary>
        public async Task<(KasAddressList combined, KasAddressList rest)> Perform(List<KasAddressList> address_lists, string type, CombineType comb_type, bool? exportUnused, bool? deleteOld)
        {
            try
            {
                var result = await Execute(address_lists, type, comb_type, exportUnused);

                // Execute returns (null, null) instead of throwing, so the old lists are removed
                // only when a combined list came back.
                if (deleteOld == true && result.combined != null)
                {
                    // Removal goes straight into the shared Settings singleton, so the source
                    // lists disappear for the whole application, not just for this operation.
                    foreach (var list in address_lists)
                    {
                        Settings._instance.addressSets.addresses.Remove(list);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while performing address combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }

        /// <summary>
        /// The operation name must exactly match one of the four strings, including case. Any other
        /// value skips every branch and yields (null, null), the same result as a failure. No
        /// Progress object is passed, so only Difference creates one internally and none of the
        /// methods reports through a LogAction here.
        /// </summary>
        async Task<(KasAddressList combined, KasAddressList rest)> Execute(List<KasAddressList> address_lists, string type, CombineType comb_type, bool? exportUnused)
        {
            try
            {
                if (type == "difference")
                {
                    return await Difference(address_lists, comb_type, exportUnused);
                }

                if (type == "union")
                {
                    return await Union(address_lists, comb_type, exportUnused);

                }
                if (type == "intersection")
                {
                    return await Intersection(address_lists, comb_type, exportUnused);
                }

                if (type == "symdiff")
                {
                    return await SymmetricDifference(address_lists, comb_type, exportUnused);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while executing address combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }
        /// <summary>
        /// Returns true only for a match under the selected mode. With refsid, two persons match
        /// when both ids are non-zero and equal. If either id is 0, the else-if branch is tested,
        /// but it requires final_adress, so the result is false. With final_adress, every listed
        /// name, title, street, postcode, place, function and department field must be equal under
        /// ==. With none, the result is always false, so no two persons ever match.
        /// </summary>
        public bool CompareAddresses(KasPerson first, KasPerson second, CombineType comb_type)
        {
            if (comb_type == CombineType.refsid && first.refsid != 0 && second.refsid != 0)
            {
                if (first.refsid == second.refsid)
                {
                    return true;
                }
            }
            else if (comb_type == CombineType.final_adress &&
            first.name == second.name &&
            first.anrede == second.anrede &&
            first.anredzus == second.anredzus &&
            first.namezus == second.namezus &&
            first.titel == second.titel &&
            first.adel == second.adel &&
            first.strasse == second.strasse &&
            first.strasse2 == second.strasse2 &&
            first.vorname == second.vorname &&
            first.ort == second.ort &&
            first.land == second.land &&
            first.plz == second.plz &&
            first.pplz == second.pplz &&
            first.funktion == second.funktion &&
            first.funktion2 == second.funktion2 &&
            first.funktionad == second.funktionad &&
            first.abteilung == second.abteilung &&
            first.postfach == second.postfach &&
            first.name1 == second.name1 &&
            first.name2 == second.name2 &&
            first.name3 == second.name3 &&
            first.name4 == second.name4 &&
            first.name5 == second.name5
            )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Keeps the persons of the first list that match nobody in any later list, and collects
        /// the ones that do match as the rest. For example, with lists [A, B] and [A', C], where A'
        /// matches A, the result is [B] and the rest is [A]. Persons that appear only in the later
        /// lists never appear in either output.
        /// </summary>
        public async Task<(KasAddressList combined, KasAddressList rest)> Difference(List<KasAddressList> address_lists, CombineType comb_type, bool? return_unused, Progress progress = null)
        {
            try
            {
                // With no input lists, the result is an empty named list and no rest is returned.
                if (address_lists == null || address_lists.Count == 0)
                    return new(new KasAddressList(await KasAddressList.GenerateName("difference", false)), null);

                if (progress == null)
                {
                    // A default Progress counts the persons of all lists as its total, although
                    // the loop below only goes through the first list.
                    progress = new()
                    {
                        TotalPersons = address_lists.Sum(l => l.KasPersons.Count),
                        ComparedPersons = 0
                    };
                }

                // All persons of the second and later lists are flattened into one pool, so each
                // person of the first list is checked against every person of the other lists in a
                // single Any call.
                var restUnion = new List<KasPerson>();
                for (int i = 1; i < address_lists.Count; i++)
                {
                    restUnion.AddRange(address_lists[i].KasPersons);
                }

                KasAddressList result = new(await KasAddressList.GenerateName("difference", false));
                // When no rest was asked for, matching persons are still added to this placeholder
                // list but it is never returned.
                KasAddressList second_result = new("none");
                if (return_unused == true)
                    second_result = new(await KasAddressList.GenerateName("difference_rest", false));

                foreach (var person in address_lists[0].KasPersons)
                {
                    bool existsInOthers = restUnion.Any(p => this.CompareAddresses(person, p, comb_type));

                    if (!existsInOthers)
                        result.KasPersons.Add(person);
                    else
                        second_result.KasPersons.Add(person);

                    progress.Increment();
                    if (progress.LogAction != null)
                    {
                        var logMessage = $"Person mit id {person.id} verglichen mit {restUnion.Count} Personen des Restes.";
                        // The log callback is awaited on the UI thread once for every person, so
                        // each comparison waits for the UI to run the message.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            progress.LogAction?.Invoke(logMessage);
                        }
                        );
                    }
                }
                if (return_unused == true)
                    return new(result, second_result);
                return new(result, null);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while performing difference-combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }
        /// <summary>
        /// Goes through the lists in order and keeps the first person of each group of matching
        /// persons. Later matches, even ones within the same list, go to the rest. With [A, B] and
        /// [A', C], where A' matches A, the result is [A, B, C] and the rest is [A'].
        /// </summary>
        public async Task<(KasAddressList combined, KasAddressList rest)> Union(List<KasAddressList> address_lists, CombineType comb_type, bool? return_unused, Progress progress = null)
        {
            try
            {
                var result = new KasAddressList(await KasAddressList.GenerateName("union", false));
                var second_Result = new KasAddressList("none");
                if (return_unused == true)
                    second_Result = new KasAddressList(await KasAddressList.GenerateName("union_rest", false));

                // The result name is generated before this check, so empty input still returns an
                // empty named list and no rest.
                if (address_lists == null || address_lists.Count == 0)
                    return (result, null);

                int total = address_lists.Sum(l => l.KasPersons.Count);
                int processed = 0;


                foreach (var list in address_lists)
                {
                    foreach (var person in list.KasPersons)
                    {
                        // The check runs against the result built so far, so the order of the
                        // lists decides which copy of a match is kept.
                        bool exists = result.KasPersons.Any(existing => this.CompareAddresses(existing, person, comb_type));
                        if (!exists)
                            result.KasPersons.Add(person);
                        else
                            second_Result.KasPersons.Add(person);

                        processed++;
                        // total is at least 1 whenever this line runs, because the loops only run
                        // when a person exists, so the division never divides by zero.
                        double percent = (double)processed / total * 100.0;

                        string logMessage = $"{percent:F1}%: Person mit {person.id} hinzugefügt (aktuell {result.KasPersons.Count} Einträge)";

                        // This method only logs and never calls progress.Increment, so
                        // ComparedPersons and Percentage stay unchanged.
                        if (progress != null)
                        {
                            // Code already on the UI thread calls the callback directly. Other
                            // threads use Post, which does not wait, so messages can still arrive
                            // after the method has returned.
                            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                            {
                                progress.LogAction?.Invoke(logMessage);
                            }
                            else
                            {
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    progress.LogAction?.Invoke(logMessage);
                                });
                            }
                        }
                    }
                }
                if (return_unused == true)
                    return (result, second_Result);
                return (result, null);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while performing union-combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }
        public async Task<KasAddressList> MoveDuplicatesToNew()
        {
            return null;
        }

        /// <summary>
        /// Keeps only the persons of the first list that have a match in every other list; the rest
        /// holds the persons of the first list that lack a match somewhere. With only one list,
        /// others is empty and All returns true, so every person lands in the result. Persons found
        /// only in the later lists never show up in either output.
        /// </summary>
        public async Task<(KasAddressList combined, KasAddressList rest)> Intersection(List<KasAddressList> address_lists, CombineType comb_type, bool? return_unused, Progress progress = null)
        {
            try
            {
                var result = new KasAddressList(await KasAddressList.GenerateName("intersection", false));
                var second_Result = new KasAddressList("none");
                if (return_unused == true)
                    second_Result = new KasAddressList(await KasAddressList.GenerateName("intersection_rest", false));

                if (address_lists == null || address_lists.Count == 0)
                    return (result, null);

                var baseList = address_lists[0];
                var others = address_lists.Skip(1).ToList();

                // Only the persons of the first list are visited, so percent is measured against
                // that count alone.
                int total = baseList.KasPersons.Count;
                int processed = 0;

                foreach (var person in baseList.KasPersons)
                {
                    bool existsInAll = others.All(
                        list => list.KasPersons.Any(existing => this.CompareAddresses(existing, person, comb_type))
                    );

                    if (existsInAll)
                        result.KasPersons.Add(person);
                    else
                        second_Result.KasPersons.Add(person);

                    processed++;
                    double percent = (double)processed / total * 100.0;

                    string logMessage = $"{percent:F1}%: Person mit {person.id} geprüft – " +
                                        $"{(existsInAll ? "in allen enthalten" : "nicht überall vorhanden")}";

                    if (progress != null)
                    {
                        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                        {
                            progress.LogAction?.Invoke(logMessage);
                        }
                        else
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                progress.LogAction?.Invoke(logMessage);
                            });
                        }
                    }
                }
                if (return_unused == true)
                    return (result, second_Result);
                return (result, null);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while performing intersection-combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }

        /// <summary>
        /// Counts how often each matching group occurs across all lists, with repeats inside one
        /// list counted too. Groups seen exactly once go to the result, and one copy of each
        /// repeated group goes to the rest. With [A, B] and [A', C], where A' matches A, the result
        /// is [B, C] and the rest is [A].
        /// </summary>
        public async Task<(KasAddressList combined, KasAddressList rest)> SymmetricDifference(List<KasAddressList> address_lists, CombineType comb_type, bool? return_unused, Progress progress = null)
        {
            try
            {
                var result = new KasAddressList(await KasAddressList.GenerateName("symmetric_difference", false));
                var second_Result = new KasAddressList("none");
                if (return_unused == true)
                    second_Result = new KasAddressList(await KasAddressList.GenerateName("symmetric_rest", false));

                if (address_lists == null || address_lists.Count == 0)
                    return (result, null);

                int total = address_lists.Sum(l => l.KasPersons.Count);
                int processed = 0;

                // Each entry holds the first person of a group and the number of persons that
                // matched it.
                var combined = new List<(KasPerson person, int count)>();

                foreach (var list in address_lists)
                {
                    foreach (var person in list.KasPersons)
                    {
                        // FirstOrDefault returns a default tuple with a null person when nothing
                        // matches, which is why the check below tests person for null.
                        var existing = combined.FirstOrDefault(p => this.CompareAddresses(p.person, person, comb_type));
                        if (existing.person != null)
                        {
                            // Value tuples are copied on read, so the count cannot be raised in
                            // place. Instead the entry is found again by value equality and
                            // replaced with a new tuple.
                            int index = combined.IndexOf(existing);
                            combined[index] = (existing.person, existing.count + 1);
                        }
                        else
                        {
                            combined.Add((person, 1));
                        }

                        processed++;
                        double percent = (double)processed / total * 100.0;

                        string logMessage = $"{percent:F1}%: Person mit {person.id} verarbeitet (Zwischengröße {combined.Count})";

                        if (progress != null)
                        {
                            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                            {
                                progress.LogAction?.Invoke(logMessage);
                            }
                            else
                            {
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    progress.LogAction?.Invoke(logMessage);
                                });
                            }
                        }
                    }
                }

                // List order is kept, so results follow the order in which each group was first
                // seen.
                foreach (var entry in combined)
                {
                    var person = entry.person;
                    if (entry.count == 1)
                        result.KasPersons.Add(person);
                    else
                        second_Result.KasPersons.Add(person);
                }
                if (return_unused == true)
                    return (result, second_Result);
                return (result, null);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error while performing symdiff-combining: {ex.Message}", Logger.LogType.Error);
            }
            return (null, null);
        }
        /// <summary>
        /// Selects the matching rule used by CompareAddresses. refsid matches on a non-zero id,
        /// final_adress matches on the full set of address fields, and none never matches.
        /// </summary>
        public enum CombineType
        {
            refsid,
            final_adress,
            none
        }
    }
    /// <summary>
    /// Holds the progress counters for one run and the callback that receives log messages.
    /// </summary>
    public class Progress
    {
        private int _comparedPersons;

        public int TotalPersons { get; set; }
        public int ComparedPersons { get => _comparedPersons; set => _comparedPersons = value; }

        /// <summary>
        /// Gives 0 instead of dividing when no total was set.
        /// </summary>
        public double Percentage =>
            TotalPersons == 0 ? 0 : (double)ComparedPersons / TotalPersons * 100.0;

        /// <summary>
        /// Optional. When it is null, the set methods still build their messages but do not deliver
        /// them.
        /// </summary>
        public Action<string> LogAction { get; set; }

        /// <summary>
        /// Interlocked makes concurrent increments atomic. A plain write through the
        /// ComparedPersons setter is not combined with these increments.
        /// </summary>
        public void Increment() => Interlocked.Increment(ref _comparedPersons);

    }
}
