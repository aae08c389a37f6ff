/*
 * Exercises three build steps directly, using artifacts made by hand. Home builds a product folder
 * holding the launcher, which is read from the test's output directory, and Assemblies describes
 * which subplatforms a build contains. The two copy steps run against that folder. Their requests
 * or files are then checked against the launcher's text, decoded as UTF-8. The zoning step is
 * checked only for naming the program's own subplatform as its package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.CommandLine.DupFinder.BuildScript;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util;
using Xunit;

namespace JetBrains.CommandLine.DupFinder.Tests
{
  /// <summary>
  /// The build steps, called with the artifacts a build hands them.
  /// </summary>
  public class BuildStepsTests
  {
    /// <summary>
    /// A subplatform that is not the program's, so Assemblies(false) still yields a non-empty map.
    /// An empty result then comes from the program's subplatform being absent, not from an empty
    /// map.
    /// </summary>
    private static readonly SubplatformName ourOther = new SubplatformName(RelativePath.Parse("Platform/Core"));

    private static Dictionary<string, SubplatformName> Assemblies(bool withDupFinder)
    {
      var assemblies = new Dictionary<string, SubplatformName> { ["Platform"] = ourOther };
      // With the flag set, the program's subplatform sits under the key dupfinder beside the other
      // one. For example, Assemblies(true) has two entries and Assemblies(false) has one.
      if (withDupFinder) assemblies["dupfinder"] = DuplicatesFinderSubplatformName.Name;
      return assemblies;
    }

    /// <summary>
    /// A product home holding the program's launcher (the one its build puts next to the assembly)
    /// under the subplatform's folder.
    /// </summary>
    private static (ProductHomeDirArtifact, string) Home()
    {
      var launcher = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dupfinder.sh"));
      // The launcher goes under the subplatform's relative path plus _Core. The returned text is
      // what the tests compare each emitted file against, byte for byte after UTF-8 decoding.
      var folder = ProgramRun.MakeFolder(DuplicatesFinderSubplatformName.Name.RelativePath + "/_Core/dupfinder.sh", launcher);
      return (new ProductHomeDirArtifact(FileSystemPath.Parse(folder)), launcher);
    }

    [Fact]
    public void CopyDupFinderShWrapper_RequestsTheLauncherCopyOnlyWhenTheSubplatformIsBuilt()
    {
      var (home, launcher) = Home();

      // With the program's subplatform present, exactly one request must come back. It targets
      // that subplatform's home and carries the launcher under its own file name.
      CopyDupFinderShWrapper.Run(home, out var requests, new AllAssembliesOnSources(Assemblies(true)));
      var request = Assert.Single(requests);
      Assert.Equal(DuplicatesFinderSubplatformName.Name, request.HomeDir);
      Assert.Equal("dupfinder.sh", request.Item.Name);
      Assert.Equal(launcher, Encoding.UTF8.GetString(request.Item.Content));

      // Same home, but the map lacks the program's subplatform, so the step must emit no request
      // at all.
      CopyDupFinderShWrapper.Run(home, out requests, new AllAssembliesOnSources(Assemblies(false)));
      Assert.Empty(requests);
    }

    [Fact]
    public void CopyShWrapper_CompilesTheLauncherIntoTheSubplatform()
    {
      var (home, launcher) = Home();

      // Unlike the other step, this one takes no assembly map, so it always yields the single
      // launcher file.
      CopyShWrapper.Run(home, out var files);
      var file = Assert.Single(files);
      Assert.Equal(DuplicatesFinderSubplatformName.Name, file.Subplatform);
      Assert.Equal("dupfinder.sh", file.File.Name);
      Assert.Equal(launcher, Encoding.UTF8.GetString(file.File.Content));
    }

    [Fact]
    public void CopySteps_RefuseANullHome()
    {
      Assert.Throws<ArgumentNullException>(
        () => CopyDupFinderShWrapper.Run(null, out _, new AllAssembliesOnSources(Assemblies(true))));
      Assert.Throws<ArgumentNullException>(() => CopyShWrapper.Run(null, out _));
    }

    [Fact]
    public void ExemptFromZoningValidation_NamesTheProgramsOwnPackage()
    {
      // Only the package is asserted. Any other content of the result is left unchecked.
      ZonesValidationResult.PackageZoningInvalid result =
        ExemptFromZoningValidation.MyZoningIsInvalid(new AllAssembliesOnEverything(Assemblies(true)));

      Assert.Equal(DuplicatesFinderSubplatformName.Name, result.Package);
    }
  }
}
