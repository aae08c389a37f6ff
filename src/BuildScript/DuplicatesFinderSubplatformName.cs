/*
 * Holds the single subplatform name for the duplicates finder, whose relative path build steps use
 * to locate its files.
 */
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.BuildScript
{
  public static class DuplicatesFinderSubplatformName
  {
    public static readonly SubplatformName Name =
      new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools\src\DuplicatesFinder"));
  }
}
