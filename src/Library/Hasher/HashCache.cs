/*
 * Memoizes an integer hash per syntax node by storing it in the node's user data under a key
 * unique to each cache instance, so separate hash functions never read each other's values. Each
 * entry records the containing file's modification counter when it was stored. A lookup counts as
 * a miss once that counter differs, so edits invalidate stale hashes without explicit clearing.
 */
using System;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public class HashCache
  {
    private readonly Key<HashTag> myTagKey;

    public HashCache()
    {
      myTagKey = new Key<HashTag>(Guid.NewGuid().ToString());
    }
    
    public bool TryGetHash(ITreeNode node, out int hash)
    {
      var tag = GetHashTag(node);
      if (tag != null)
      {
        hash = tag.Hash;
        return true;
      }
      
      hash = 0;
      return false;
    }

    public void PutHash(ITreeNode node, int hash)
    {
      var psiFile = node.GetContainingFile();
      PutHashTag(node, new HashTag(hash, psiFile.ModificationCounter));
    }

    private HashTag GetHashTag(ITreeNode node)
    {
      var psiFile = node.GetContainingFile();
      
      var tag = node.UserData.GetData(myTagKey);
      if (tag != null && tag.Stamp == psiFile.ModificationCounter)
        return tag;

      return null;
    }

    private void PutHashTag(ITreeNode node, HashTag tag)
    {
      node.UserData.PutData(myTagKey, tag);
    }

    private class HashTag
    {
      public readonly int Hash;
      public readonly int Stamp;
      
      public HashTag(int hash, int stamp)
      {
        Stamp = stamp;
        Hash = hash;
      }
    }
  }
}
