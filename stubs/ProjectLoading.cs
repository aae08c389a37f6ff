// Stand-in for the outside platform: reading solutions and projects. The .NET SDKs of the machine
// are found with MSBuildLocator; the chosen one's MSBuild parses .sln files and evaluates projects.
// No Microsoft.Build type may be touched before that MSBuild is registered, so every use of one is
// in MsBuildReader, whose methods are compiled only when first called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel.BuildTools;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using Microsoft.Build.Locator;

namespace JetBrains.ProjectModel.BuildTools
{
  /// <summary>
  /// The conditions a build tool is picked under; the stand-in knows only the empty one, under which
  /// every SDK of the machine may serve.
  /// </summary>
  public sealed class BuildToolEnvironment
  {
    public static readonly BuildToolEnvironment EmptyEnvironment = new BuildToolEnvironment();

    private BuildToolEnvironment()
    {
    }
  }

  /// <summary>
  /// A .NET SDK of the machine, as MSBuildLocator found it.
  /// </summary>
  public sealed class DotNetSdkBuildTool : IBuildTool
  {
    private static readonly object ourRegisterLock = new object();
    private readonly VisualStudioInstance myInstance;

    internal DotNetSdkBuildTool(VisualStudioInstance instance)
    {
      myInstance = instance;
    }

    public FileSystemPath Directory => FileSystemPath.Parse(myInstance.MSBuildPath);

    /// <summary>
    /// Makes this SDK's MSBuild the process's one, unless one is registered already: MSBuild can be
    /// registered only once in a process, so the first one stays.
    /// </summary>
    internal void Register()
    {
      lock (ourRegisterLock)
      {
        if (!MSBuildLocator.IsRegistered)
          MSBuildLocator.RegisterInstance(myInstance);
      }
    }
  }

  /// <summary>
  /// The build tools of the machine: its .NET SDKs.
  /// </summary>
  [ShellComponent]
  public class BuildToolContainer
  {
    public IBuildTool GetHighest(BuildToolEnvironment environment)
    {
      var options = new VisualStudioInstanceQueryOptions { DiscoveryTypes = DiscoveryType.DotNetSdk };
      var highest = MSBuildLocator.QueryVisualStudioInstances(options).OrderByDescending(i => i.Version).FirstOrDefault();
      return highest == null ? null : new DotNetSdkBuildTool(highest);
    }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.Impl
{
  /// <summary>
  /// Reads a solution, or a project file as a solution of one, into project marks and descriptors.
  /// </summary>
  [ShellComponent]
  public class SolutionLoader
  {
    private readonly SolutionLoadTasksSchedulerProviderImpl mySchedulerProvider;
    private readonly ILogger myLogger;

    public SolutionLoader(SolutionLoadTasksSchedulerProviderImpl schedulerProvider, ILogger logger)
    {
      mySchedulerProvider = schedulerProvider;
      myLogger = logger;
    }

    /// <summary>
    /// One change a project of the solution (solution folders included). An existing project file
    /// is evaluated with the global properties of the container's MSBuild user profiles, and those
    /// that MSBuild defines for the projects of a solution; one that can't be is logged and gets no
    /// descriptor, as does a solution folder or a missing file.
    /// </summary>
    public IList<ProjectHostChange> CreateProjectDescriptors(FileSystemPath path, IComponentContainer solutionContainer)
    {
      var buildTool = solutionContainer.GetComponent<ISolutionToolset>().CurrentBuildTool as DotNetSdkBuildTool
        ?? throw new InvalidOperationException("No .NET SDK was found to read " + path.QuoteIfNeeded() + " with");
      buildTool.Register();
      myLogger.Verbose("Reading {0} with the MSBuild of {1}", path.QuoteIfNeeded(), buildTool.Directory.QuoteIfNeeded());

      var globalProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var profile in solutionContainer.GetComponent<ComponentContainer>().GetComponents<MsBuildUserProfileBase>())
      foreach (var property in profile.GlobalProperties)
        globalProperties[property.Key] = property.Value;

      IReadOnlyList<ProjectMark> marks;
      var name = System.IO.Path.GetFileNameWithoutExtension(path.FullPath);
      if (string.Equals(path.ExtensionWithDot, ".sln", StringComparison.OrdinalIgnoreCase))
      {
        globalProperties.TryAdd("SolutionDir", path.Directory.FullPath + System.IO.Path.DirectorySeparatorChar);
        globalProperties.TryAdd("SolutionPath", path.FullPath);
        globalProperties.TryAdd("SolutionName", name);
        globalProperties.TryAdd("SolutionFileName", path.Name);
        globalProperties.TryAdd("SolutionExt", path.ExtensionWithDot);
        try
        {
          marks = MsBuildReader.ReadSolution(path);
        }
        catch (Exception e)
        {
          myLogger.ErrorOuterWorld("Solution {0} can't be read: {1}", path.QuoteIfNeeded(), e.Message);
          return EmptyList<ProjectHostChange>.Instance;
        }
      }
      else
        marks = new[] { new ProjectMark(name, path, false) };

      var changes = new List<ProjectHostChange>();
      var scheduler = mySchedulerProvider.GetTasksScheduler();
      foreach (var mark in marks)
      {
        scheduler.EnqueueTask("Load " + mark.Name, () =>
        {
          var descriptor = mark.IsSolutionFolder() || !mark.Location.ExistsFile ? null : Load(mark, globalProperties);
          lock (changes)
            changes.Add(new ProjectHostChange(mark, descriptor));
        });
      }
      scheduler.WaitAll();
      return changes;
    }

    private IProjectDescriptor Load(ProjectMark mark, IDictionary<string, string> globalProperties)
    {
      try
      {
        return MsBuildReader.ReadProject(mark.Location, globalProperties);
      }
      catch (Exception e)
      {
        myLogger.ErrorOuterWorld("Project '{0}' can't be loaded from {1}: {2}", mark.Name, mark.Location.QuoteIfNeeded(), e.Message);
        return null;
      }
    }
  }

  /// <summary>
  /// The uses of Microsoft.Build: not to be compiled before MSBuild is registered.
  /// </summary>
  internal static class MsBuildReader
  {
    /// <summary>
    /// The item types that name files whatever the project imports; a project may add more as
    /// AvailableItemName items.
    /// </summary>
    private static readonly string[] ourFileItemTypes = { "Compile", "None", "Content", "EmbeddedResource" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IReadOnlyList<ProjectMark> ReadSolution(FileSystemPath path)
    {
      return Microsoft.Build.Construction.SolutionFile.Parse(path.FullPath).ProjectsInOrder
        .Select(p => new ProjectMark(p.ProjectName, FileSystemPath.Parse(p.AbsolutePath),
          p.ProjectType == Microsoft.Build.Construction.SolutionProjectType.SolutionFolder))
        .ToList();
    }

    /// <summary>
    /// A project of several target frameworks is evaluated once for each, and each file gets the
    /// build actions of every evaluation that holds it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IProjectDescriptor ReadProject(FileSystemPath path, IDictionary<string, string> globalProperties)
    {
      using (var collection = new Microsoft.Build.Evaluation.ProjectCollection(globalProperties))
      {
        var outer = collection.LoadProject(path.FullPath);
        var frameworks = outer.GetPropertyValue("TargetFramework").Length > 0 ? new string[0]
          : outer.GetPropertyValue("TargetFrameworks").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var projects = frameworks.Length == 0 ? new[] { outer } : frameworks.Select(framework =>
          collection.LoadProject(path.FullPath, new Dictionary<string, string>(globalProperties) { ["TargetFramework"] = framework }, null)).ToArray();

        var files = new Dictionary<FileSystemPath, ProjectFileDescriptor>();
        foreach (var project in projects)
        {
          var targetFramework = project.GetPropertyValue("TargetFramework");
          var fileItemTypes = new HashSet<string>(ourFileItemTypes, StringComparer.OrdinalIgnoreCase);
          fileItemTypes.UnionWith(project.GetItems("AvailableItemName").Select(i => i.EvaluatedInclude));
          foreach (var item in project.Items.Where(i => fileItemTypes.Contains(i.ItemType)))
          {
            var location = FileSystemPath.Parse(item.GetMetadataValue("FullPath"));
            if (!files.TryGetValue(location, out var file))
              files.Add(location, file = new ProjectFileDescriptor(location));
            file.Properties.AddBuildAction(targetFramework, new BuildAction(item.ItemType));
          }
        }
        return new ProjectDescriptor(path, files.Values.ToList<IProjectItemDescriptor>());
      }
    }
  }
}
