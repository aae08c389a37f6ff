using System;
using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;
using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public class HashesCollection
  {
    private readonly Dictionary<int, List<Fragment>> myManyValuesMap = new Dictionary<int, List<Fragment>>();
    private readonly Dictionary<int, Fragment> myOneValueMap = new Dictionary<int, Fragment>();

    /// <summary>
    /// Often collection contains only unique values. If too many hash values are added we can
    /// change internal data structure (HashTable to HashCode->List), so we need know to add
    /// only unique values and aggregate duplicates.
    /// </summary>
    public IEnumerable<List<Fragment>> OnlyManyValues
    {
      get { return myManyValuesMap.Values; }
    }

    /// <summary>
    /// Each hash in the many-values map also has a null placeholder in the one-value map, so one is
    /// subtracted per such hash; for one hash with 3 fragments, 1 + 3 - 1 = 3.
    /// </summary>
    public int ValuesCount
    {
      get
      {
        // We can't return value from myOneValueMap.Count, because they might contains null values.
        return myOneValueMap.Count + myManyValuesMap.Values.Sum(x => x.Count) - myManyValuesMap.Count; 
      }
    }

    /// <summary>
    /// A null value in the one-value map means the hash has two or more fragments and its list is
    /// in the many-values map.
    /// </summary>
    public void AddFragment(int hash, [NotNull] Fragment fragment)
    {
      if (fragment == null)
        throw new ArgumentNullException("fragment");
      
      Fragment existingFragment;
      if (myOneValueMap.TryGetValue(hash, out existingFragment))
      {
        if (existingFragment == null)
        {
          // We already know that item already have more than 1 fragment, so we can simply add to this list.
          myManyValuesMap[hash].Add(fragment);
        }
        else
        {
          // We find duplicate hash, so we need create more complex data structure.
          myOneValueMap[hash] = null;
          // The first fragment moves into the list so that no fragment is lost when the map
          // switches structure.
          myManyValuesMap.Add(hash, new List<Fragment>() {existingFragment, fragment});         
        }
      }
      else
      {
        myOneValueMap[hash] = fragment;
      }
    }
      
    /// <summary>
    /// Null placeholders are skipped because their fragments are added from the many-values map
    /// below.
    /// </summary>
    public void Merge(HashesCollection hashes)
    {
      foreach (var kvp in hashes.myOneValueMap)
      {
        if (kvp.Value != null)
          AddFragment(kvp.Key, kvp.Value);
      }

      foreach (var kvp in hashes.myManyValuesMap)
      {
        foreach (var value in kvp.Value)
          AddFragment(kvp.Key, value);
      }
    }
  }
}
