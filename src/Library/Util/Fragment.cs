/*
 * Immutable record of one candidate duplicate: the source file, the tree text range it covers in
 * that file, and its cost, all fixed at construction.
 */
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    public class Fragment
    {
        private readonly int myCost;
        private readonly TreeTextRange myFragmentRange;
        private readonly SourceFile mySourceFile;

        public Fragment(SourceFile source, TreeTextRange range, int cost)
        {
            mySourceFile = source;
            myCost = cost;
            myFragmentRange = range;
        }

        public int Cost
        {
            get { return myCost; }
        }

        public SourceFile Source
        {
            get { return mySourceFile; }
        }

        public TreeTextRange Range
        {
            get { return myFragmentRange; }
        }
    }
}
