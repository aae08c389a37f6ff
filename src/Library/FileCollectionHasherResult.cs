/*
 * Immutable holder for the output of RunHashing: the duplicate groups, the merged second-hash
 * storage and the summed cost of all hashed files.
 */
using JetBrains.CommandLine.DupFinder.Library.Hasher;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public class FileCollectionHasherResult
    {
        private readonly DuplicatesCollection myDuplicates;
        private readonly HashStorage mySecondHashStorage;
        /// <summary>
        /// Sum of every hashed file's TotalSourceFileCost, or 0 when no file was hashed.
        /// </summary>
        private readonly int myTotalCost;

        public FileCollectionHasherResult(DuplicatesCollection duplicates, HashStorage secondHashStorage, int totalCost)
        {
            myDuplicates = duplicates;
            mySecondHashStorage = secondHashStorage;
            myTotalCost = totalCost;
        }

        public DuplicatesCollection Duplicates
        {
            get { return myDuplicates; }
        }

        public HashStorage SecondHashStorage
        {
            get { return mySecondHashStorage; }
        }

        public int TotalCost
        {
            get { return myTotalCost; }
        }
    }
}
