/*
 * Runs the duplicate search for a set of files. It builds a DupHasher from two hash functions that
 * differ only in their child multiplier, and passes it with the files to a FileCollectionHasher.
 * It then processes the fragments grouped by the first hash, using a comparer over the stored
 * second hashes. Fragment costs come from StructuralCostFunction, and the settings supply the
 * discard threshold and the skip substrings. Hashing must finish first, because the sorting step
 * reads both the duplicates and the second-hash storage that hashing fills.
 */
using System.Collections.Generic;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.DupFinder.Library.Cost;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    [SolutionComponent]
    public class DupFinder
    {
        private readonly FileParser myFileParser;
        private readonly LanguageManager myLanguageManager;
        private readonly IShellLocks myShellLocks;
        private readonly ILogger myLogger;
        private readonly ProductConfigurations myConfigs;
        private readonly ProjectFileExtensions myProjectFileExtensions;

        public DupFinder(FileParser fileParser,
                         LanguageManager languageManager,
                         IShellLocks shellLocks,
                         ILogger logger,
                         ProductConfigurations configs,
                         ProjectFileExtensions projectFileExtensions)
        {
            myFileParser = fileParser;
            myLanguageManager = languageManager;
            myShellLocks = shellLocks;
            myLogger = logger;
            myConfigs = configs;
            myProjectFileExtensions = projectFileExtensions;
        }


        public DupFinderResult FindDuplicates(DupFinderSettings finderSettings, IEnumerable<FileSystemPath> files)
        {
            myLogger.Verbose("Searching for duplicates");
            var hashingSettings = finderSettings.Hashing.Clone();
            // Only the clone gets the other multiplier. The first function is built from
            // finderSettings.Hashing unchanged, so each fragment gets two independently computed
            // hashes.
            hashingSettings.ChildHashMultiplier = StdHashSettings.ANOTHER_HASH_MULTIPLIER;
            var hashFunction2 = new StdHashFunction(hashingSettings);
            var dupHasher = new DupHasher(
                new StdHashFunction(finderSettings.Hashing), hashFunction2,
                StructuralCostFunction.Instance, 
                finderSettings.DiscardCost,
                finderSettings.SkipRegionMessageSubstring,
                myLogger);
            myLogger.Verbose("Collecting fragments");
            var fileHasherRunner = new FileCollectionHasher(finderSettings.SkipByBeginningCommentSubstring,
                myLanguageManager, myFileParser, myShellLocks, myLogger, myConfigs, myProjectFileExtensions);

            var fileCollectionHasherResult = fileHasherRunner.RunHashing(files, dupHasher);
            // Two collections around the finalizer wait make the logged figure reflect memory
            // still live after hashing. This costs time, so it runs only at verbose level.
            if (myLogger.IsVerboseEnabled())
            {
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                myLogger.Verbose("GC.GetTotalMemory() after hashing stage = {0:#.#} Mb", System.GC.GetTotalMemory(false) / (1024.0 * 1024.0));
            }

            myLogger.Verbose("Sorting duplicates");
            // The comparer is given the second-hash storage filled during hashing, so each
            // fragment's second hash is available while the groups keyed by the first hash are
            // processed.
            var variants = fileCollectionHasherResult.Duplicates.ApplyPredicate(
                new HashFragmentComparer(fileCollectionHasherResult.SecondHashStorage));

            return new DupFinderResult(variants, fileCollectionHasherResult.TotalCost);
        }
    }
}
