/*
 * Registers the dupfinder.sh script from the product home directory as a compiled file of the
 * duplicates-finder subplatform, so it is packaged alongside that subplatform's outputs.
 */
#region

using System;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Build;
using JetBrains.Util.Storage;

#endregion

namespace JetBrains.CommandLine.DupFinder.BuildScript
{
  public static class CopyShWrapper
  {
#pragma warning disable 612,618
    /// <summary>
    /// The build step receives the product home directory and returns the output array through its
    /// out parameter.
    /// </summary>
    [BuildStep]
    public static void Run([NotNull] ProductHomeDirArtifact homedir,
                           [NotNull] out CompiledSubplatformFile[] compileArtifacts)
    {
      // Checked first because homedir.ProductHomeDir is dereferenced below.
      if (homedir == null) throw new ArgumentNullException("homedir");

      // The path is the home directory, then the subplatform's relative path, then
      // "_Core/dupfinder.sh".
      compileArtifacts = new[]
                         {
                           new CompiledSubplatformFile(DuplicatesFinderSubplatformName.Name,
                                                       SimpleFileItem.CreateFromDisk(
                                                         homedir.ProductHomeDir /
                                                         DuplicatesFinderSubplatformName.Name.RelativePath /
                                                         "_Core/dupfinder.sh"),
                                                       PackageFileRole.DontCare)
                         };
    }
#pragma warning restore 612,618
  }
}
