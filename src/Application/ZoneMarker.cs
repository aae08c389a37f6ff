/*
 * Marks the application namespace's components as requiring the duplicates-finder zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.DupFinder.Environment;

namespace JetBrains.CommandLine.DupFinder.Application {
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDuplicatesFinderZone> { }
}
