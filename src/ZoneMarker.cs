/*
 * Declares that this code requires the duplicates-finder zone. It also adds a build step that
 * returns a PackageZoningInvalid result for the package of the executing assembly.
 */
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Build;

namespace JetBrains.CommandLine.DupFinder
{
  [ZoneMarker]
  [UsedImplicitly]
  public class ZoneMarker : IRequire<IDuplicatesFinderZone> { }

  public class ExemptFromZoningValidation
  {
    [BuildStep]
    public static ZonesValidationResult.PackageZoningInvalid MyZoningIsInvalid(AllAssembliesOnEverything allAssemblies)
    {
      return ZonesValidationResult.PackageZoningInvalid.CreateForPackageOfAssembly(Assembly.GetExecutingAssembly(), allAssemblies);
    }
  }
}
