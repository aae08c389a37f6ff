/*
 * Marks this namespace's components as requiring IDuplicatesFinderZone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.DupFinder.Application;

namespace JetBrains.CommandLine.DupFinder.Library
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDuplicatesFinderZone>
    {
    }
}
