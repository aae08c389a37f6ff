/*
 * Shell component that overrides solution-load task scheduling, so that each call to
 * GetTasksScheduler returns a new SolutionLoadTasksSchedulerSync built on the shell locks.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.ProjectsHost.LoadTasks;
using JetBrains.ProjectModel.Tasks;

namespace JetBrains.CommandLine.DupFinder.Application
{
  [ShellComponent]
  class DupFinderSolutionLoadTasksSchedulerProvider : SolutionLoadTasksSchedulerProviderImpl
  {
    private readonly IShellLocks myLocks;

    public DupFinderSolutionLoadTasksSchedulerProvider([NotNull] IShellLocks locks)
      : base(locks)
    {
      // The locks are kept for every scheduler created later; null is rejected here with
      // ArgumentNullException.
      myLocks = locks ?? throw new System.ArgumentNullException(nameof(locks));
    }

    public override ISolutionLoadTasksScheduler GetTasksScheduler()
    {
      return new SolutionLoadTasksSchedulerSync(myLocks);
    }
  }
}
