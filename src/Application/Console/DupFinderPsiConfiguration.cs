/*
 * Per-solution code-model configuration that reuses the command-line base class unchanged, except
 * that it turns off cache persistence.
 */
using JetBrains.Application.PersistentMap;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ReSharper.Psi.EditorConfig;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Psi;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [SolutionInstanceComponent]
  public class DupFinderPsiConfiguration : CommandLinePsiConfiguration
  {
    public DupFinderPsiConfiguration(ISolution solution,
                                     ISolutionCaches solutionCaches,
                                     ShellCaches shellCaches,
                                     DocumentLineEndingsDetector documentLineEndingsDetector)
      : base(solution, solutionCaches, shellCaches, documentLineEndingsDetector) {}

    /// <summary>
    /// Returning false tells the base configuration not to persist caches for this tool.
    /// </summary>
    public override bool PersistCaches => false;
  }
}
