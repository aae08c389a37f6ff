/*
 * Gives every node in a PSI file a TreeNodeId made of start offset, end offset and a post-order
 * number, derived from the text lengths of leaf nodes. The whole file is walked on first request,
 * and the map is cached in the file's user data for later lookups.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  /// <summary>
  /// Calculates tree node ranges based on serialized node size.
  /// This ranges are uniquely identify node in PSI file.
  /// </summary>
  public static class PsiRangeCalculator
  {
    private class RangesTag
    {
      public static readonly Key<RangesTag> Key = new Key<RangesTag>("RANGES_TAG");
      public readonly Dictionary<ITreeNode, TreeNodeId> Ids;

      public RangesTag(Dictionary<ITreeNode, TreeNodeId> ids)
      {
        Ids = ids;
      }
    }

    [NotNull]
    private static Dictionary<ITreeNode, TreeNodeId> GetMapping([NotNull] IFile file)
    {
      if (file == null)
        throw new ArgumentNullException("file");

      RangesTag tag = file.UserData.GetData(RangesTag.Key);
      if (tag == null)
      {
        ProcessFile(file);
        tag = file.UserData.GetData(RangesTag.Key);
      }
      return tag.Ids;
    }

    public static TreeNodeId GetIdByNode(ITreeNode node)
    {
      var file = node.GetContainingFile();
      
      var mapping = GetMapping(file);
      // The dictionary indexer throws for a node the walk did not reach.
      return mapping[node];
    }

    private static void ProcessFile(IFile file)
    {
      var ranges = new Dictionary<ITreeNode, TreeNodeId>();
      int num = 0;
      ProcessNode(0, file, ranges, () => num++);

      file.UserData.PutData(RangesTag.Key, new RangesTag(ranges));
    }

    private static int ProcessNode(int start, ITreeNode node, Dictionary<ITreeNode, TreeNodeId> ranges, Func<int> nextNum)
    {
      var end = start;

      var cur = node.FirstChild;
      // Only leaves add text length; an inner node spans exactly its children.
      if (cur == null)
        end += node.GetTextLength();
      
      while (cur != null)
      {
        end = ProcessNode(end, cur, ranges, nextNum);
        cur = cur.NextSibling;
      }
      
      // Numbers are taken after the children, so children are numbered before their parent. For
      // example, a file with a single leaf of length 4 gives the leaf (0,4,0) and the file
      // (0,4,1).
      ranges[node] = new TreeNodeId(start, end, nextNum());
      return end;
    }
  }
}
