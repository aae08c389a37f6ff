/*
 * Orders fragments by file path, then by cost from highest, then by start offset ascending, then
 * by length from longest. Within one file, costlier fragments come first, and among equals a
 * fragment precedes shorter ones starting at the same offset.
 */
using System.Collections.Generic;

using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  public class PsiFragmentComparer : IComparer<Fragment>
  {
    private static readonly PsiFragmentComparer ourInstance = new PsiFragmentComparer();

    private PsiFragmentComparer()
    {
    }

    public static PsiFragmentComparer Instance
    {
      get { return ourInstance; }
    }

    public int Compare(Fragment x, Fragment y)
    {
      var comp = x.Source.Location.FullPath.CompareTo(y.Source.Location.FullPath);
      if (comp != 0)
        return comp;

      comp = y.Cost.CompareTo(x.Cost);
      if (comp != 0)
        return comp;

      var range1 = x.Range;
      var range2 = y.Range;

      comp = range1.StartOffset.CompareTo(range2.StartOffset);
      if (comp != 0)
        return comp;

      return range2.Length.CompareTo(range1.Length);
    }
  }
}
