/*
 * Read-only holder for what FindDuplicates returns: the duplicate collection left after the
 * second-hash step, and the total cost reported by the hashing stage.
 */
namespace JetBrains.CommandLine.DupFinder.Library
{
    public class DupFinderResult
    {
        private readonly DuplicatesCollection myDuplicates;
        private readonly int myTotalCost;

        public DupFinderResult(DuplicatesCollection duplicates, int totalCost)
        {
            myDuplicates = duplicates;
            myTotalCost = totalCost;
        }

        public DuplicatesCollection Duplicates
        {
            get { return myDuplicates; }
        }

        public int TotalCost
        {
            get { return myTotalCost; }
        }
    }
}
