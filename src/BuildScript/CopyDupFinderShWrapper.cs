/*
 * Build step that, when the duplicates-finder subplatform is among the source assemblies, requests
 * a copy of its _Core/dupfinder.sh script from under the product home directory into the output,
 * placed under that subplatform's home. When the subplatform is absent it requests nothing.
 */
using System;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util;
using JetBrains.Util.Storage;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.DupFinder.BuildScript
{
  public static class CopyDupFinderShWrapper
  {
    [BuildStep]
    public static void Run([NotNull] ProductHomeDirArtifact homedir, 
                           [NotNull] out CopyFileToOutputRequest[] copyFileToOutputRequests, 
                           AllAssembliesOnSources aas)
    {
      if (homedir == null) throw new ArgumentNullException(nameof(homedir));
      if (!aas.Has(DuplicatesFinderSubplatformName.Name))
      {
        // The out parameter must be assigned on every path, so the early exit hands back an empty
        // array rather than null.
        copyFileToOutputRequests = EmptyArray.GetInstance<CopyFileToOutputRequest>();
        return;
      }

      copyFileToOutputRequests = new[]
      {
        new CopyFileToOutputRequest(
          item: SimpleFileItem.CreateFromDisk(
            homedir.ProductHomeDir / DuplicatesFinderSubplatformName.Name.RelativePath / "_Core/dupfinder.sh"),
          homeDir: DuplicatesFinderSubplatformName.Name)
      };
    }
  }
}
