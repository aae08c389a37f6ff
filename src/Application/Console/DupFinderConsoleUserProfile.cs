/*
 * Supplies the console zone's user profile component in the projects host by handing
 * DupFinderSettings to DupFinderUserProfile, and declares through IHideImplementation that it
 * stands in for CommandLineToolUserProfile.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.MsBuild;
using JetBrains.CommandLine.DupFinder.Library;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [ProjectsHostComponent]
  [ZoneMarker(typeof(IHostSolutionZone))]
  public class DupFinderConsoleUserProfile : DupFinderUserProfile, IHideImplementation<CommandLineToolUserProfile>
  {
    public DupFinderConsoleUserProfile(DupFinderSettings settings)
      : base(settings)
    {
    }
  }
}
