/*
 * Acts as a value identity for a tree node. Two ids are equal only when the start offset, end
 * offset and number all match, and the hash code mixes the same three fields.
 */
using System;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  /// <summary>
  /// Unique identifier of tree node based on node serialized size.
  /// Reproducible only within single PSI tree.
  /// </summary>
  /// <seealso cref="PsiRangeCalculator"/>
  public class TreeNodeId : IEquatable<TreeNodeId>
  {
    private readonly int myEndOffset;
    private readonly int myNumber;
    private readonly int myStartOffset;

    public TreeNodeId(int startOffset, int endOffset, int number)
    {
      myStartOffset = startOffset;
      myEndOffset = endOffset;
      myNumber = number;
    }

    public int StartOffset
    {
      get { return myStartOffset; }
    }

    public int EndOffset
    {
      get { return myEndOffset; }
    }

    public bool Equals(TreeNodeId other)
    {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      return other.myStartOffset == myStartOffset
             && other.myEndOffset == myEndOffset
             && other.myNumber == myNumber;
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      // Requiring the exact type rules out subclasses, which keeps equality symmetric.
      if (obj.GetType() != typeof (TreeNodeId))
        return false;

      return Equals((TreeNodeId) obj);
    }

    public override int GetHashCode()
    {
      // Multiplying by 397 before each XOR makes field order matter. For example, (1,2,0) gives
      // (397 XOR 2) * 397 = 399 * 397 = 158403.
      int result = myStartOffset;
      result = (result*397) ^ myEndOffset;
      result = (result*397) ^ myNumber;
      return result;
    }
  }
}
