/*
 * Makes this namespace's components, including the VB language service, require both the
 * duplicates-finder zone and the VB language zone.
 */
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.ReSharper.Psi.VB;
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.DupFinder.Library.VB
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDuplicatesFinderZone>, IRequire<ILanguageVBZone>
  {
    public ZoneMarker()
    {
    }
  }
}
