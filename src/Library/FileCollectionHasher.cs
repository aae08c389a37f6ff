/*
 * Turns a set of file paths into duplicate groups, a second-hash storage and a total cost.
 * GetSourceFiles sorts the paths and drops missing files and files with no known or supported
 * language. RunHashingMulticore parses those files in parallel on a fiber pool, then checks and
 * hashes them one by one in the sorted order. RunHashing merges every file's fragment hashes and
 * second hashes and sums their costs. GetDuplicatesCollection then turns hash buckets with several
 * fragments into duplicate groups with overlapping fragments removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public class FileCollectionHasher
    {
        /// <summary>
        /// Orders (fragment count, file index) keys by count, then by index. The index is unique
        /// for each hashed file, so two files with equal counts never give the SortedList a
        /// duplicate key.
        /// </summary>
        private static readonly Comparer<Tuple<int, int>> ourTopHashingResultsComparer = Comparer<Tuple<int, int>>.Create(
            (x, y) =>
            {
                int cmp = Comparer<int>.Default.Compare(x.Item1, y.Item1);
                return (cmp != 0) ? cmp : Comparer<int>.Default.Compare(x.Item2, y.Item2);
            });

        /// <summary>
        /// A file is excluded when its beginning comment contains any of these substrings, ignoring
        /// case.
        /// </summary>
        private readonly List<string> mySkipByBeginningCommentSubstring;
        private readonly LanguageManager myLanguageManager;
        private readonly FileParser myFileParser;
        private readonly IShellLocks myShellLocks;
        private readonly ILogger myLogger;
        private readonly JetBrains.Application.Environment.RunsProducts.ProductConfigurations myConfigs;
        private readonly ProjectModel.ProjectFileExtensions myProjectFileExtensions;

        public FileCollectionHasher(List<string> skipByBeginningCommentSubstring, LanguageManager languageManager,
                                    FileParser fileParser, IShellLocks shellLocks, ILogger logger,
                                    JetBrains.Application.Environment.RunsProducts.ProductConfigurations configs,
                                    ProjectModel.ProjectFileExtensions projectFileExtensions)
        {
            mySkipByBeginningCommentSubstring = skipByBeginningCommentSubstring;
            myLanguageManager = languageManager;
            myFileParser = fileParser;
            myShellLocks = shellLocks;
            myLogger = logger;
            myConfigs = configs;
            myProjectFileExtensions = projectFileExtensions;
        }

        private bool CheckFile(SourceFile sourceFile, IFile parsedFile, int currentFileNum)
        {
            IDupLanguageService service = myLanguageManager.TryGetService<IDupLanguageService>(sourceFile.PsiLanguageType);
            if (service == null)
            {
                return false;
            }

            if (parsedFile == null)
            {
                myLogger.ErrorOuterWorld("{0}: can't parse, check syntax", sourceFile.Location);
                return false;
            }

            var comment = service.PeekBeginningComment(parsedFile);
            if (!StringUtil.IsEmpty(comment))
            {
                comment = comment.ToLowerInvariant();
                if (mySkipByBeginningCommentSubstring.Any(x => comment.Contains(x.ToLowerInvariant())))
                {
                    myLogger.Verbose("{0}: skipped by beginning comment \"{1}\"", sourceFile.Location, comment);
                    return false;
                }
            }

            // Logs progress with the managed heap size in whole megabytes, for example 52,428,800
            // bytes prints 50. Integer division drops any remainder.
            myLogger.Verbose("{0} {1} (ManagedMem {2}MB)", currentFileNum, sourceFile.Location, GC.GetTotalMemory(false) / (1024 * 1024));
            return true;
        }

        public FileCollectionHasherResult RunHashing(IEnumerable<FileSystemPath> files, DupHasher dupHasher)
        {
            var hashes = new HashesCollection();
            var secondHashStorage = new HashStorage();

            int totalCost = 0;
            int totalFiles = 0;

            // Read once, so the top-files list costs nothing when verbose logging is off.
            bool isVerbose = myLogger.IsVerboseEnabled();
            var topHashingResults = new SortedList<Tuple<int, int>, FileHashingResult>(ourTopHashingResultsComparer);

            foreach (var fileHashingResult in RunHashingMulticore(GetSourceFiles(files), dupHasher))
            {
                hashes.Merge(fileHashingResult.Fragments);
                secondHashStorage.Merge(fileHashingResult.SecondHashStorage);
                totalCost += fileHashingResult.TotalSourceFileCost;

                if (isVerbose)
                {
                    // totalFiles counts only hashed files, so at this point it is this file's
                    // index among them.
                    topHashingResults.Add(Tuple.Create(fileHashingResult.Fragments.ValuesCount, totalFiles),
                                          fileHashingResult);
                    // Dropping the smallest key after each add keeps the 15 files with the most
                    // fragments.
                    if (topHashingResults.Count > 15)
                        topHashingResults.RemoveAt(0);
                }

                totalFiles++;
            }

            // No file passed the checks, so an empty result with zero cost is returned instead of
            // building groups.
            if (totalFiles == 0)
            {
                return new FileCollectionHasherResult(new DuplicatesCollection(
                                                          EmptyArray<DuplicateInfo>.Instance), new HashStorage(), 0);
            }

            if (isVerbose)
            {
                myLogger.Verbose("Top files by collected fragments:");
                // Reverse prints the file with the largest fragment count first.
                foreach (var item in topHashingResults.Reverse())
                {
                    myLogger.Verbose("  {0} - {1} fragments", item.Value.SourceFile.Location, item.Value.Fragments.ValuesCount);
                }
            }

            return new FileCollectionHasherResult(GetDuplicatesCollection(hashes), secondHashStorage, totalCost);
        }

        /// <summary>
        /// Parsing runs in parallel, but hashing stays sequential and in input order. Jobs may
        /// finish in any order, so the sequence number stored with each parse result restores the
        /// order. The lock guards the shared list because jobs add to it concurrently. The list is
        /// read only after both using blocks are left, so every tree is parsed and held before the
        /// first file is hashed.
        /// </summary>
        private IEnumerable<FileHashingResult> RunHashingMulticore(IEnumerable<SourceFile> sourceFiles, DupHasher dupHasher)
        {
            var result = new List<Tuple<SourceFile, IFile, int>>();
            var curFile = 0;
            using (var fibersPool = new MultiCoreFibersPool("DupHasher", myShellLocks, myConfigs, true, true))
            {

                using (var fibers = fibersPool.Create())
                {
                    foreach (var sf in sourceFiles)
                    {
                        // Copies into per-iteration locals so each queued job captures its own
                        // file and number rather than the shared counter.
                        var curSourceFile = sf;
                        var curSourceFileNumber = curFile++;
                        fibers.EnqueueJob(() =>
                        {
                            using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
                            {
                                var parsedFile = myFileParser.GetParsedFile(curSourceFile);
                                lock (result)
                                {
                                    result.Add(Tuple.Create(curSourceFile, parsedFile, curSourceFileNumber));
                                }
                            }
                        });
                    }
                }

            }
            // Files that fail CheckFile are skipped but keep their number, so the logged numbers
            // can have gaps.
            foreach (var item in result.OrderBy(i => i.Item3))
            {
                var sourceFile = item.Item1;
                var parsedFile = item.Item2;
                curFile = item.Item3;
                if (CheckFile(sourceFile, parsedFile, curFile))
                    yield return dupHasher.GetFileHash(sourceFile, parsedFile);
            }
        }

        private IEnumerable<SourceFile> GetSourceFiles(IEnumerable<FileSystemPath> files)
        {
            // Sorting by full path, ignoring case, gives a fixed file numbering whatever the input
            // order.
            foreach (var sourcePath in files.OrderBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                if (!sourcePath.ExistsFile)
                {
                    myLogger.ErrorOuterWorld("{0}: file not found", sourcePath.FullPath);
                    continue;
                }

                var language = myProjectFileExtensions.GetPsiLanguageByFile(sourcePath);
                if (language == null)
                {
                    myLogger.ErrorOuterWorld("{0}: unknown language", sourcePath.FullPath);
                    continue;
                }

                var service = myLanguageManager.TryGetService<IDupLanguageService>(language);
                if (service == null)
                {
                    myLogger.ErrorOuterWorld("{0}: unsupported language {1}", sourcePath.FullPath, language.Name);
                    continue;
                }

                yield return new SourceFile(sourcePath, language);
            }
        }

        /// <summary>
        /// Each bucket with several fragments is thinned by RemoveIntersected, and groups left with
        /// one fragment are dropped.
        /// </summary>
        private static DuplicatesCollection GetDuplicatesCollection(HashesCollection hashes)
        {
            return new DuplicatesCollection(hashes.OnlyManyValues.Select(RemoveIntersected).Where(x => x.Count > 1));
        }

        /// <summary>
        /// Keeps fragments greedily in PsiFragmentComparer order, dropping any that intersect or
        /// touch an already kept fragment from the same source. Example: within one file, a kept
        /// range ending at offset 20 rejects a later range starting at 20. The same later range in
        /// another file is kept. Each item is checked against all kept items, so the cost grows
        /// with the square of the bucket size.
        /// </summary>
        private static DuplicateInfo RemoveIntersected(IEnumerable<Fragment> dup)
        {
            var list = new List<Fragment>(dup);
            var comparer = PsiFragmentComparer.Instance;
            list.StableSort((f1, f2) => comparer.Compare(f1, f2));
            var copy = new List<Fragment>();

            foreach (var item in list)
            {
                var collide = false;
                foreach (var other in copy)
                    if (other.Source == item.Source)
                    {
                        var otherRange = other.Range;
                        var itemRange = item.Range;
                        if (otherRange.IntersectsOrContacts(ref itemRange))
                        {
                            collide = true;
                            break;
                        }
                    }

                if (!collide)
                    copy.Add(item);
            }

            return new DuplicateInfo(copy);
        }
    }
}
