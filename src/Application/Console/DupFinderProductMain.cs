/*
 * Entry point called by the component host after the arguments are parsed; it either turns the
 * parse result straight into an exit code or runs a search. A run creates a throwaway solution,
 * resolves DupFinderRunner from it and closes the solution afterwards, holding the shell write
 * lock while creating and while closing.
 */
using System;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  public class DupFinderProductMain
  {
    private readonly IShellLocks myShellLocks;
    private readonly IComponentContainer myContainer;

    public DupFinderProductMain(IShellLocks shellLocks, IComponentContainer container)
    {
      myShellLocks = shellLocks;
      myContainer = container;
    }

    /// <summary>
    /// Success exits with 0 and Error with 1, with no analysis in either case; any other result
    /// (Continue) starts a run.
    /// </summary>
    [PublicStaticIntMain]
    public static int Main(
      IShellLocks shellLocks,
      DupFinderCommandLineArguments arguments,
      IComponentContainer componentContainer)
    {
      switch (arguments.CommandLineResult)
      {
        case ParseCommandLineResult.Success: return 0;
        case ParseCommandLineResult.Error: return 1;
        default:
          return new DupFinderProductMain(shellLocks, componentContainer).Run();
      }
    }

    public int Run()
    {
      // Starts at 1, so a failure code is returned if the delegate never assigns it.
      int retcode = 1;
      ReentrancyGuard.Current.Execute("Run", () => { retcode = RunGuarded(); });
      return retcode;
    }

    private int RunGuarded()
    {
      ISolution solution = null;
      var solutionManager = myContainer.GetComponent<SolutionManagerImpl>();
      try
      {
        // The solution path is a random file name in the temp folder, which gives each run its own
        // solution; creation happens under the write lock.
        using(myShellLocks.UsingWriteLock())
          solution = solutionManager.CreateSolution(FileSystemPath.TryParse(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName() + ".sln")));

        // DupFinderRunner is a solution component, so it can only be resolved after the solution
        // exists.
        var finderComponent = solution.GetComponent<DupFinderRunner>();
        return finderComponent.Run();
      }
      finally
      {
        // The solution is null when CreateSolution threw, and then there is nothing to close.
        if (solution != null)
        {
          using (myShellLocks.UsingWriteLock())
          {
            try
            {
              solutionManager.CloseSolution(solution);
            }
            catch (Exception e)
            {
              // A failure while closing is only logged. It therefore neither replaces the runner's
              // return value nor hides an exception that is already propagating.
              Logger.LogException(e);
            }
          }
        }
      }
    }
  }
}
