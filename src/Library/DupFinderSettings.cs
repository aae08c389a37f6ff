/*
 * Holds the settings read by DupFinder.FindDuplicates. The list fields are readonly references
 * filled in place, while solution files, exclude patterns and MSBuild properties start empty and
 * only subclasses can replace them.
 */
using System.Collections.Generic;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public class DupFinderSettings
    {
        /// <summary>
        /// DupHasher drops fragments whose cost is at or below DiscardCost, which is 50 unless
        /// changed.
        /// </summary>
        protected const int DEFAULT_DISCARD_COST = 50;

        public int DiscardCost = DEFAULT_DISCARD_COST;
        
        public StdHashSettings Hashing = new StdHashSettings();
        
        public string[] SolutionFiles { get; protected set; } = JetBrains.Util.EmptyArray.GetInstance<string>();
        
        public string[] ExcludePatterns { get; protected set; } = JetBrains.Util.EmptyArray.GetInstance<string>();
        
        public IReadOnlyDictionary<string, string> Properties { get; protected set; } = JetBrains.Util.EmptyDictionary<string, string>.InstanceReadOnly;

        public readonly List<string> SkipByBeginningCommentSubstring = new List<string>();
        
        public readonly List<string> SkipRegionMessageSubstring = new List<string>();
    }
}
