/*
 * Pairs a file-system location with the PSI language used to parse it; both are fixed at
 * construction.
 */
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  public class SourceFile
  {
    public SourceFile(FileSystemPath location, PsiLanguageType psiLanguageType)
    {
      Location = location;
      PsiLanguageType = psiLanguageType;
    }

    public PsiLanguageType PsiLanguageType { get; }
    public FileSystemPath Location { get; }
  }
}
