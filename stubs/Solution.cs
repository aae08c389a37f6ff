// Stand-in for the outside platform: the solution, its component attributes and the solution
// manager that makes a solution container under the shell.
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SolutionComponentAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class)]
  public class SolutionInstanceComponentAttribute : Attribute { }

  public interface ISolution : IComponentContainer
  {
    FileSystemPath SolutionFilePath { get; }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ProjectsHostComponentAttribute : Attribute { }
}

namespace JetBrains.ReSharper.Psi
{
  [AttributeUsage(AttributeTargets.Class)]
  public class PsiComponentAttribute : Attribute { }
}

namespace JetBrains.ProjectModel.Impl
{
  /// <summary>
  /// A solution whose container holds the solution-level components, under the shell container.
  /// </summary>
  public class Solution : ISolution
  {
    internal Solution(FileSystemPath solutionFilePath, ComponentContainer shell, ComponentCatalogue catalogue)
    {
      SolutionFilePath = solutionFilePath;
      Lifetime = new Lifetime();
      var types = catalogue.LoadedTypes.Where(t =>
        t.GetCustomAttribute<SolutionComponentAttribute>() != null ||
        t.GetCustomAttribute<SolutionInstanceComponentAttribute>() != null ||
        t.GetCustomAttribute<PsiComponentAttribute>() != null ||
        t.GetCustomAttribute<ProjectsHostComponentAttribute>() != null);
      Container = new ComponentContainer(shell, Lifetime, types, this);
    }

    public FileSystemPath SolutionFilePath { get; }

    internal Lifetime Lifetime { get; }

    internal ComponentContainer Container { get; }

    public T GetComponent<T>()
    {
      return Container.GetComponent<T>();
    }
  }

  [ShellComponent]
  public class SolutionManagerImpl
  {
    private readonly ComponentContainer myShell;
    private readonly ComponentCatalogue myCatalogue;

    public SolutionManagerImpl(ComponentContainer shell, ComponentCatalogue catalogue)
    {
      myShell = shell;
      myCatalogue = catalogue;
    }

    /// <summary>
    /// Creates the solution and all of its components.
    /// </summary>
    public ISolution CreateSolution(FileSystemPath solutionFilePath)
    {
      var solution = new Solution(solutionFilePath, myShell, myCatalogue);
      try
      {
        solution.Container.Compose();
      }
      catch
      {
        solution.Lifetime.Terminate();
        throw;
      }
      return solution;
    }

    /// <summary>
    /// Ends the solution's lifetime, and with it its components.
    /// </summary>
    public void CloseSolution(ISolution solution)
    {
      ((Solution) solution).Lifetime.Terminate();
    }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.SolutionHost
{
  /// <summary>
  /// The stand-in's own solution-host zone, active from the start.
  /// </summary>
  public interface IHostSolutionZone : JetBrains.Application.BuildScript.Application.Zones.IZone { }
}
