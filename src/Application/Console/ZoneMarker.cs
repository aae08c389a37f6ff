/*
 * Marks the console namespace's components as requiring the duplicates-finder console environment
 * zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.DupFinder.Environment;

namespace JetBrains.CommandLine.DupFinder.Application.Console {
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDuplicatesFinderConsoleEnvironmentZone> { }
}
