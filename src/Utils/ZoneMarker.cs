/*
 * Declares that components in this namespace require IDuplicatesFinderZone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.DupFinder.Application;

namespace JetBrains.CommandLine.DupFinder.Utils
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDuplicatesFinderZone>
    {
    }
}
