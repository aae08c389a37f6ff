/*
 * Walks a parsed tree recursively and records each node whose cost exceeds the discard threshold
 * as a fragment. Each fragment is filed under its first hash, and its second hash is stored
 * separately. Inside code blocks it also records runs of consecutive children as extra fragments,
 * so repeated statement sequences are found even when their parents differ. Children are gathered
 * without the enclosing braces and without nodes inside regions whose message matches a skip
 * substring. GetFileHash is the entry point.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.CommandLine.DupFinder.Library.Cost;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    /// <summary>
    /// Compute the hash & cost values for each node in the hierarchy. These data can later be used to identify interesting fragments.
    /// </summary>
    public class DupHasher
    {
        /// <summary>
        /// Caps the longest run length tried in a code block. The run search sums children for
        /// every length and start, so its work grows roughly with the cube of the child count.
        /// </summary>
        private const int MAX_FRAGMENT_CONSECUTIVE_NODES = 512;

        private readonly ICostFunction myCostFunction;
        private readonly int myDiscardCost;
        private readonly IHashFunction myHashFunction1;
        private readonly IHashFunction myHashFunction2;
        private readonly List<string> mySkipRegionMessageSubstring;
        private readonly ILogger myLogger;

        public DupHasher(IHashFunction hashFunction1, IHashFunction hashFunction2, ICostFunction costFunction, int discardCost,
                         List<string> skipRegionMessageSubstring, ILogger logger)
        {
            myCostFunction = costFunction;
            mySkipRegionMessageSubstring = skipRegionMessageSubstring;
            myLogger = logger;
            // fragments with cost <= discardCost will be ignored
            myDiscardCost = discardCost;
            myHashFunction1 = hashFunction1;
            myHashFunction2 = hashFunction2;
        }

        /// <summary>
        /// The whole-file cost is computed separately from the recursive walk, so it is returned
        /// even when the root itself falls at or below the discard threshold.
        /// </summary>
        public FileHashingResult GetFileHash(SourceFile source, IFile node)
        {
            var service = LanguageManager.Instance.TryGetService<IDupLanguageService>(node.Language);

            var hashesCollection = new HashesCollection();
            var secondHashStorage = new HashStorage();

            ParseNode(hashesCollection, secondHashStorage, source, service, node);
            var totalFileCost = myCostFunction.GetCost(service, node);
            return new FileHashingResult(source, hashesCollection, secondHashStorage, totalFileCost);
        }

        private void ParseNode(HashesCollection hashesCollection, HashStorage secondHashStorage, SourceFile source, IDupLanguageService service, ITreeNode node)
        {
            var cost = myCostFunction.GetCost(service, node);

            // Returning here also skips all descendants, so the children of a cheap node are never
            // examined.
            if (cost <= myDiscardCost)
                return;

            var hash = myHashFunction1.GetHash(service, node);
            var hash2 = myHashFunction2.GetHash(service, node);

            // A zero from either hash function counts as no hash, and it likewise stops the
            // descent into this node's children.
            if (hash == 0 || hash2 == 0)
                return;

            var psiRange = PsiRangeCalculator.GetIdByNode(node);
            var fileTextRange = new TreeTextRange(new TreeOffset(psiRange.StartOffset), new TreeOffset(psiRange.EndOffset));
            var fragment = new Fragment(source, fileTextRange, cost);

            secondHashStorage.SaveHash(fragment, hash2);
            hashesCollection.AddFragment(hash, fragment);

            var children = GetMeaningfulNodeChildren(service, node);
            if (service.IsCodeBlock(node))
            {
                // general idea is that there could be fragments that can
                // span multiple statements, but at the same time should still contain statements
                // same as parameters list or/and members list inside type declaration

                var nodesHashes = new int[children.Length];
                // Each child's hashes, cost and range are computed once here, so the run loops
                // below only add up array entries.
                var nodesHashes2 = new int[children.Length];
                var nodesSourceFileRanges = new TreeNodeId[children.Length];
                var nodesCosts = new int[children.Length];

                for (int i = 0; i < children.Length; i++)
                {
                    nodesHashes[i] = myHashFunction1.GetHash(service, children[i]);
                    nodesHashes2[i] = myHashFunction2.GetHash(service, children[i]);
                    nodesCosts[i] = myCostFunction.GetCost(service, children[i]);
                    nodesSourceFileRanges[i] = PsiRangeCalculator.GetIdByNode(children[i]);
                }

                // Run lengths go from 2 up to fragmentNodeCount - 1. With 6 children, lengths 2 to
                // 5 are tried, so a run covering all children is not recorded here.
                var fragmentNodeCount = children.Length;

                // ReSharper will take too long to analyse code with huge number of nested expression statements so lets just give up after some number of nodes
                if (children.Length > MAX_FRAGMENT_CONSECUTIVE_NODES)
                {
                    fragmentNodeCount = MAX_FRAGMENT_CONSECUTIVE_NODES;

                    myLogger.ErrorOuterWorld("Too many consecutive statements were found in {0}. Consider excluding this file from analysis scope to avoid " +
                                             "performance issues.", source.Location);
                }

                // we start pseudo-fragments from two nodes, one node
                // will result in duplicated (or close to it) pseudo-fragment for each node.

                for (int length = 2; length < fragmentNodeCount; length++)
                {
                    // E.g. 5 children and length 3 give starts 0, 1, 2.
                    for (var start = 0; start + length <= children.Length; start++)
                    {
                        int fragmentHash = 0;
                        int fragmentHash2 = 0;
                        int fragmentCost = 0;

                        // Only the run's first and last children must carry non-zero hashes.
                        // Zero-hash children in between still add their cost and add nothing to
                        // the hash sums.
                        if (nodesHashes[start] == 0 || nodesHashes[start + length - 1] == 0 || nodesHashes2[start] == 0 || nodesHashes2[start + length - 1] == 0)
                            continue;

                        // Run hashes are plain int sums that wrap on overflow in the default
                        // unchecked context, so the same children in a different order give the
                        // same sums.
                        for (int k = start; k < start + length; k++)
                        {
                            fragmentHash += nodesHashes[k];
                            fragmentHash2 += nodesHashes2[k];
                            fragmentCost += nodesCosts[k];
                        }

                        // Example with a discard cost of 50 and child costs 20, 25, 10, 30: every
                        // pair (45, 35, 40) is dropped, while both triples (55, 65) are kept.
                        if (fragmentCost <= myDiscardCost)
                            continue;
                        if (fragmentHash == 0 || fragmentHash2 == 0)
                            continue;

                        // The range runs from the start of the first child to the end of the last,
                        // so any text between the children is included.
                        var fileRange = new TreeTextRange(new TreeOffset(nodesSourceFileRanges[start].StartOffset), new TreeOffset(nodesSourceFileRanges[start + length - 1].EndOffset));
                        var f = new Fragment(source, fileRange, fragmentCost);

                        secondHashStorage.SaveHash(f, fragmentHash2);
                        hashesCollection.AddFragment(fragmentHash, f);
                    }
                }
            }

            foreach (var child in children)
            {
                ParseNode(hashesCollection, secondHashStorage, source, service, child);
            }
        }

        /// <summary>
        /// Returns the children to analyse. Leading braces are skipped, the loop stops at a last
        /// sibling that is a brace, and region nesting is tracked on a stack holding the ignore
        /// state outside each open region.
        /// </summary>
        private ITreeNode[] GetMeaningfulNodeChildren(IDupLanguageService service, ITreeNode node)
        {
            List<ITreeNode> childList = new List<ITreeNode>();
            ITreeNode child = node.FirstChild;
            var ignoredRegion = new Stack<bool>();
            var ignore = false;

            while (child != null && service.IsBrace(child))
                child = child.NextSibling;

            while (child != null && !(child.NextSibling == null && service.IsBrace(child)))
            {
                // skipping first and last brakes 

                if (service.IsStartRegion(child))
                {
                    // The outer state is pushed before ignore may be set. As a result, a region
                    // nested in an ignored one stays ignored even if its own message doesn't
                    // match, and the matching end marker restores the outer state.
                    ignoredRegion.Push(ignore);
                    string message = service.GetStartRegionMessage(child);
                    if (IsIgnoredMessage(message))
                        ignore = true;
                }

                //work out if this is the end of a #region and set ignore accordingly
                if (service.IsEndRegion(child))
                {
                    // An end marker with no open region turns ignoring off instead of failing.
                    // Because ignore is restored before the add check, an end marker is kept at an
                    // unignored level, while the start marker of an ignored region is not.
                    ignore = ignoredRegion.Count > 0 && ignoredRegion.Pop();
                }

                // if not in an ignore section then add the statement
                if ((!ignore) && (!service.SkipNode(child)))
                {
                    childList.Add(child);
                }

                child = child.NextSibling;
            }
            return childList.ToArray();
        }

        private bool IsIgnoredMessage(string message)
        {
            // Matching is case-insensitive because both sides are lowered. An empty list matches
            // nothing, and an empty substring matches every message.
            var normalizedMessage = message.ToLower();
            return mySkipRegionMessageSubstring.Any(s => normalizedMessage.Contains(s.ToLower()));
        }
    }
}
