/*
 * Maps fragments to integer hashes. Saving again overwrites the old value, GetHash throws for a
 * fragment never saved, and Merge copies entries in, with the other storage's values winning.
 */
using System.Collections.Generic;

using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public class HashStorage
  {
    private readonly Dictionary<Fragment, int> myStorage = new Dictionary<Fragment, int>();

    public void SaveHash(Fragment fragment, int hash)
    {
      myStorage[fragment] = hash;
    }

    public int GetHash(Fragment fragment)
    {
      return myStorage[fragment];
    }

    public void Merge(HashStorage otherStorage)
    {
      foreach (var kvp in otherStorage.myStorage)
        myStorage[kvp.Key] = kvp.Value;
    }
  }
}
