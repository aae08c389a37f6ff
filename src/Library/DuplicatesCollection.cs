/*
 * Holds duplicate groups sorted most costly first and can regroup them with a finer equality
 * comparer. The constructor copies the input and sorts it with DuplicatesComparerByCachedCostRev,
 * so enumeration follows that order. ApplyPredicate walks the groups in that order and splits each
 * one by the comparer. Earlier, costlier groups claim text ranges that later groups can no longer
 * use.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public class DuplicatesCollection : IEnumerable<DuplicateInfo>
    {
        private readonly List<DuplicateInfo> myDuplicates = new List<DuplicateInfo>();

        public DuplicatesCollection(IEnumerable<DuplicateInfo> duplicates)
        {
            myDuplicates.AddRange(duplicates);
            // The sort is stable, so groups the comparer ranks equal keep their input order.
            myDuplicates.StableSort((d1, d2) => DuplicatesComparerByCachedCostRev.Instance.Compare(d1, d2));
        }

        /// <summary>
        /// Example: the comparer equates fragments A and B of a group {A, B, C} but not C. This
        /// yields one new group {A, B}, C is dropped, and C's range stays unclaimed for later
        /// groups.
        /// </summary>
        public DuplicatesCollection ApplyPredicate(IEqualityComparer<Fragment> comparer)
        {
            var recognizedDuplicates = new TreeTextRangeCollection();
            var rez = new List<DuplicateInfo>();
            foreach (var duplicate in this)
            {
                // A fresh dictionary is made for each group, so fragments are matched only within
                // one group.
                var comparerResults = new Dictionary<Fragment, List<Fragment>>(comparer);

                // Fragments that overlap a range claimed by an earlier group are skipped before
                // grouping.
                foreach (var fragment in
                         duplicate.Where(fragment => !recognizedDuplicates.Intersects(fragment.Source, fragment.Range)))
                {
                    comparerResults.GetOrCreateValue(fragment, key => new List<Fragment>()).Add(fragment);
                }

                foreach (var fragmentList in comparerResults.Values)
                {
                    // A bucket with a single fragment is not a duplicate and claims no range.
                    if (fragmentList.Count <= 1)
                        continue;

                    foreach (var fragment in fragmentList)
                        recognizedDuplicates.AddRange(fragment.Source, fragment.Range);

                    rez.Add(new DuplicateInfo(fragmentList));
                }
            }
            // Wrapping the result in a new collection sorts it again by cost.
            return new DuplicatesCollection(rez);
        }

        public void DebugDump(TextWriter writer)
        {
            foreach (var duplicate in this)
            {
                writer.WriteLine("****** Duplicate cost={0}", duplicate.Cost);
                foreach (var fragment in duplicate)
                {
                    writer.WriteLine("<<" + fragment.Text() + ">>");
                    writer.WriteLine("------");
                }
            }
        }

        public IEnumerator<DuplicateInfo> GetEnumerator()
        {
            return myDuplicates.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return myDuplicates.GetEnumerator();
        }
    }
}
