/*
 * Holds one source file's hashing output: its fragments grouped by hash, a second fragment-to-hash
 * store and the file's total cost, all set only in the constructor.
 */
using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public class FileHashingResult
  {
    public FileHashingResult(SourceFile sourceFile, HashesCollection fragments, HashStorage secondHashStorage, int totalSourceFileCost)
    {
      SourceFile = sourceFile;
      Fragments = fragments;
      SecondHashStorage = secondHashStorage;
      TotalSourceFileCost = totalSourceFileCost;
    }

    public SourceFile SourceFile { get; private set; }
    public HashesCollection Fragments { get; private set; }
    public HashStorage SecondHashStorage { get; private set; }
    public int TotalSourceFileCost { get; private set; }
  }
}
