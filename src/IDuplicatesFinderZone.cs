using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.DupFinder
{
  /// <summary>
  /// The zone of the duplicates finder's own components.
  /// </summary>
  public interface IDuplicatesFinderZone : IZone
  {
  }
}
