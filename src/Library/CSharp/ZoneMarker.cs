/*
 * Makes this namespace's components, including the C# language service, require both the
 * duplicates-finder zone and the C# language zone.
 */
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.DupFinder.Library.CSharp
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDuplicatesFinderZone>, IRequire<ILanguageCSharpZone>
  {
    public ZoneMarker()
    {
    }
  }
}
