/*
 * Treats two fragments as equal when their files share a PSI language and the given HashStorage
 * returns the same hash for both.
 */
using System.Collections.Generic;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    internal class HashFragmentComparer : IEqualityComparer<Fragment>
    {
        private readonly HashStorage myHashStorage;

        public HashFragmentComparer(HashStorage hashStorage)
        {
            myHashStorage = hashStorage;
        }

        public bool Equals(Fragment x, Fragment y)
        {
            if (x.Source.PsiLanguageType != y.Source.PsiLanguageType)
                return false;

            return (myHashStorage.GetHash(x) == myHashStorage.GetHash(y));
        }

        /// <summary>
        /// Uses the same hash as Equals, so equal fragments land in one bucket. Fragments of
        /// different languages with one hash collide but compare unequal.
        /// </summary>
        public int GetHashCode(Fragment obj)
        {
            return myHashStorage.GetHash(obj);
        }
    }
}
