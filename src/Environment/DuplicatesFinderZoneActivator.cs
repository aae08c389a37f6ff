/*
 * Zone activator that turns on both the duplicates-finder zone and the CLR language zone, because
 * ActivatorEnabled returns true unconditionally.
 */
using JetBrains.Application.Environment;
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  [ZoneActivator]
  public class DuplicatesFinderZoneActivator : 
    IActivate<IDuplicatesFinderZone>, IActivate<IClrPsiLanguageZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }
  }
}
