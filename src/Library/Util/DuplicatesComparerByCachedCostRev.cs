/*
 * Orders duplicate groups by cost descending, then by fewer fragments, then by the first differing
 * fragment pair under PsiFragmentComparer. It returns 0 when every pair ties.
 */
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    public class DuplicatesComparerByCachedCostRev : IComparer<DuplicateInfo>
    {
        public static readonly IComparer<DuplicateInfo> Instance = new DuplicatesComparerByCachedCostRev();

        private DuplicatesComparerByCachedCostRev()
        {
        }

        public int Compare(DuplicateInfo x, DuplicateInfo y)
        {
            // The arguments are swapped for descending order, so costs 50 and 30 put 50 first.
            int cmp = y.Cost.CompareTo(x.Cost);
            if (cmp != 0) return cmp;

            cmp = x.Count.CompareTo(y.Count);
            if (cmp != 0) return cmp;

            var comparer = PsiFragmentComparer.Instance;
            return x.JetZip(y, (a, b) => comparer.Compare(a, b)).FirstOrDefault(c => c != 0);
        }
    }
}
