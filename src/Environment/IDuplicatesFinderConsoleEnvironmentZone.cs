using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  /// <summary>
  /// The console host's zone; it brings the duplicates finder zone along.
  /// </summary>
  public interface IDuplicatesFinderConsoleEnvironmentZone : IZone, IRequire<IDuplicatesFinderZone>
  {
  }
}
