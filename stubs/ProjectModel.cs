// Stand-in for the outside platform: the project model's small parts — project marks, project and
// file descriptors with their build actions, the solution toolset, the MSBuild user profiles and
// the scheduler that solution load tasks run through. The loading itself is in ProjectLoading.cs.
using System;
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// A project as the solution names it: a project file, or a solution folder.
  /// </summary>
  public sealed class ProjectMark
  {
    private readonly bool mySolutionFolder;

    public ProjectMark(string name, FileSystemPath location, bool solutionFolder)
    {
      Name = name;
      Location = location;
      mySolutionFolder = solutionFolder;
    }

    public string Name { get; }

    /// <summary>
    /// The project file's absolute path.
    /// </summary>
    public FileSystemPath Location { get; }

    public bool IsSolutionFolder()
    {
      return mySolutionFolder;
    }
  }

  /// <summary>
  /// What MSBuild does with a project item: its item type.
  /// </summary>
  public sealed class BuildAction
  {
    public BuildAction(string itemType)
    {
      ItemType = itemType;
    }

    public string ItemType { get; }

    public bool IsCompile()
    {
      return string.Equals(ItemType, "Compile", StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// A file item's properties: its build actions, each paired with the target framework of the
  /// evaluation that gave it ("" when the project names none).
  /// </summary>
  public sealed class ProjectFileProperties
  {
    private readonly List<Pair<string, BuildAction>> myBuildActions = new List<Pair<string, BuildAction>>();

    public void AddBuildAction(string targetFramework, BuildAction action)
    {
      myBuildActions.Add(new Pair<string, BuildAction>(targetFramework, action));
    }

    public IReadOnlyList<Pair<string, BuildAction>> GetBuildActions()
    {
      return myBuildActions;
    }
  }

  public interface IBuildTool
  {
    /// <summary>
    /// The folder that holds its MSBuild.
    /// </summary>
    FileSystemPath Directory { get; }
  }

  /// <summary>
  /// The build tool that a solution's projects are read with.
  /// </summary>
  public interface ISolutionToolset
  {
    IBuildTool CurrentBuildTool { get; }
  }

  /// <summary>
  /// The toolset of a solution whose host picks no build tool: it has none.
  /// </summary>
  [SolutionInstanceComponent]
  public class DefaultSolutionToolsetStub : ISolutionToolset
  {
    public IBuildTool CurrentBuildTool => null;
  }
}

namespace JetBrains.ProjectModel.Update
{
  public interface IProjectItemDescriptor
  {
    FileSystemPath Location { get; }
  }

  public interface IProjectFolderDescriptor : IProjectItemDescriptor
  {
    IReadOnlyList<IProjectItemDescriptor> Items { get; }
  }

  public interface IProjectDescriptor : IProjectFolderDescriptor
  {
  }

  public interface IProjectFileDescriptor : IProjectItemDescriptor
  {
    ProjectFileProperties Properties { get; }
  }

  public sealed class ProjectDescriptor : IProjectDescriptor
  {
    public ProjectDescriptor(FileSystemPath location, IReadOnlyList<IProjectItemDescriptor> items)
    {
      Location = location;
      Items = items;
    }

    public FileSystemPath Location { get; }
    public IReadOnlyList<IProjectItemDescriptor> Items { get; }
  }

  public sealed class ProjectFileDescriptor : IProjectFileDescriptor
  {
    public ProjectFileDescriptor(FileSystemPath location)
    {
      Location = location;
    }

    public FileSystemPath Location { get; }
    public ProjectFileProperties Properties { get; } = new ProjectFileProperties();
  }
}

namespace JetBrains.ProjectModel.ProjectsHost
{
  /// <summary>
  /// A project of the solution, with its descriptor when it was read (null otherwise).
  /// </summary>
  public sealed class ProjectHostChange
  {
    public ProjectHostChange(ProjectMark projectMark, Update.IProjectItemDescriptor projectDescriptor)
    {
      ProjectMark = projectMark;
      ProjectDescriptor = projectDescriptor;
    }

    public ProjectMark ProjectMark { get; }
    public Update.IProjectItemDescriptor ProjectDescriptor { get; }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.MsBuild
{
  /// <summary>
  /// A source of MSBuild global properties; projects are evaluated with those of every profile in
  /// the solution container, later profiles winning.
  /// </summary>
  public abstract class MsBuildUserProfileBase
  {
    public abstract IReadOnlyDictionary<string, string> GlobalProperties { get; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.MsBuild
{
  /// <summary>
  /// The generic command-line tool's profile: no global properties of its own.
  /// </summary>
  [ProjectsHostComponent]
  public class CommandLineToolUserProfile : MsBuildUserProfileBase
  {
    public override IReadOnlyDictionary<string, string> GlobalProperties => EmptyDictionary<string, string>.InstanceReadOnly;
  }
}

namespace JetBrains.ProjectModel.Tasks
{
  public interface ISolutionLoadTasksScheduler
  {
    /// <summary>
    /// Runs the task now or later; every enqueued task has run when WaitAll returns.
    /// </summary>
    void EnqueueTask(string name, Action task);

    void WaitAll();
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.LoadTasks
{
  /// <summary>
  /// Runs each task at once, on the caller's thread, under the shell's write lock.
  /// </summary>
  public class SolutionLoadTasksSchedulerSync : ISolutionLoadTasksScheduler
  {
    private readonly IShellLocks myLocks;

    public SolutionLoadTasksSchedulerSync(IShellLocks locks)
    {
      myLocks = locks;
    }

    public void EnqueueTask(string name, Action task)
    {
      using (myLocks.UsingWriteLock())
        task();
    }

    public void WaitAll()
    {
    }
  }
}

namespace JetBrains.ProjectModel.Impl
{
  /// <summary>
  /// Gives the scheduler that the project loader runs its loads through. Not a component itself: a
  /// host's shell component derives from it.
  /// </summary>
  public abstract class SolutionLoadTasksSchedulerProviderImpl
  {
    protected SolutionLoadTasksSchedulerProviderImpl(IShellLocks locks)
    {
    }

    public abstract ISolutionLoadTasksScheduler GetTasksScheduler();
  }
}
