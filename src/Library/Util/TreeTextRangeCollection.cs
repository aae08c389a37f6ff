/*
 * Records text ranges per source file. It answers whether a range overlaps or touches any recorded
 * range in the same file by scanning that file's list linearly.
 */
using System.Collections.Generic;
using System.Linq;

using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  /// <summary>
  /// Synchronization should be used.
  /// </summary>
  public class TreeTextRangeCollection
  {
    private readonly Dictionary<SourceFile, List<TreeTextRange>> myRanges = new Dictionary<SourceFile, List<TreeTextRange>>();

    public void AddRange(SourceFile source, TreeTextRange range)
    {
      List<TreeTextRange> list;
      if (!myRanges.TryGetValue(source, out list))
      {
        list = new List<TreeTextRange>();
        myRanges[source] = list;
      }

      list.Add(range);
    }

    public bool Intersects(SourceFile source, TreeTextRange range)
    {
      List<TreeTextRange> list;
      // A file with no recorded ranges never intersects.
      if (!myRanges.TryGetValue(source, out list))
        return false;

      // Ranges that merely touch at an endpoint also count as intersecting.
      return list.Any(textRange => textRange.IntersectsOrContacts(ref range));
    }
  }
}
