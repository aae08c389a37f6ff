/*
 * One group of duplicate fragments, enumerated in PsiFragmentComparer order. Its cost is the
 * highest fragment cost, so an empty input makes Max throw InvalidOperationException.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public class DuplicateInfo : IEnumerable<Fragment>
    {
        private readonly List<Fragment> myFragments;
        private readonly int myCost;

        public DuplicateInfo(IEnumerable<Fragment> fragments)
        {
            myFragments = fragments.AsList();
            myFragments.Sort(PsiFragmentComparer.Instance);
            myCost = myFragments.Max(fragment => fragment.Cost);
        }

        public int Cost => myCost;

        public int Count => myFragments.Count;

        public IEnumerator<Fragment> GetEnumerator() { return myFragments.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return myFragments.GetEnumerator(); }
    }
}
