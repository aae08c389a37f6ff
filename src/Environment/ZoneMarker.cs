/*
 * Makes this namespace's components require the duplicates-finder console environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDuplicatesFinderConsoleEnvironmentZone>
  {
  }
}
