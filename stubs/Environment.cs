// Stand-in for the outside platform: environment parts (licensing description, initialization
// strategy), settings and persistence parts, and the solution and PSI caches configuration.
using System;
using System.IO;
using JetBrains.Application;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.EditorConfig;
using JetBrains.Util;

namespace JetBrains.Application.License2
{
  /// <summary>
  /// Describes a licensed product to the platform; the stand-in reads none of it.
  /// </summary>
  public interface ILicensedEntity { }

  public interface ISupportsEvaluation { }

  public interface ISupportsUserLicense { }

  public interface ISupportsLicenseServer { }

  public interface ISupportsJetBrainsAccount { }
}

namespace JetBrains.Application.Environment.LicenseCheck
{
  public interface IZoneLicenseChecker { }
}

namespace JetBrains.Application.Components
{
  public interface IInitializationStrategy { }

  /// <summary>
  /// Components are created all at once, as the stand-in's containers do.
  /// </summary>
  public class InitializationStrategyDefault : IInitializationStrategy { }
}

namespace JetBrains.Application.Environment.Components
{
  public abstract class InitializationStrategyProvider
  {
    public abstract JetBrains.Application.Components.IInitializationStrategy InitializationStrategy(Lifetime lifetime);
  }
}

namespace JetBrains.Application.Settings
{
  public interface ISettingsStore { }

  [ShellComponent]
  public class SettingsStore : ISettingsStore { }
}

namespace JetBrains.Application.PersistentMap
{
  [ShellComponent]
  public class DbDriverManager { }

  [ShellComponent]
  public class PolymorphicMarshallers { }

  [ShellComponent]
  public class ShellCaches { }
}

namespace JetBrains.ReSharper.Psi.EditorConfig
{
  [ShellComponent]
  public class DocumentLineEndingsDetector { }
}

namespace JetBrains.ReSharper.Psi.Caches
{
  public interface IPsiCache { }

  public interface ICache { }

  public interface IBackgroundCache { }

  public interface IPsiCacheRegistry { }

  /// <summary>
  /// The stand-in's registry of PSI caches; it holds none.
  /// </summary>
  [PsiComponent]
  public class PsiCacheRegistry : IPsiCacheRegistry { }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  /// <summary>
  /// Solution settings are ready once this part exists; the stand-in keeps none.
  /// </summary>
  [SolutionComponent]
  public class SolutionSettingsReadyForSolutionInstanceComponent { }
}

namespace JetBrains.ProjectModel.Caches
{
  public interface ISolutionCaches
  {
    /// <summary>
    /// The solution's caches folder, created on first use.
    /// </summary>
    FileSystemPath CachesFolder { get; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util
{
  /// <summary>
  /// Solution caches of a command-line tool: the caches folder is the custom location when the
  /// product gives one, else a temporary folder that is deleted with the solution.
  /// </summary>
  public abstract class CltSolutionCaches : ISolutionCaches
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private FileSystemPath myCachesFolder;

    protected CltSolutionCaches(Lifetime lifetime, ILogger logger, ISettingsStore settingsStore, ISolution solution, IApplicationHost applicationHost,
                                SolutionSettingsReadyForSolutionInstanceComponent solutionSettingsReady, DbDriverManager driverManager,
                                PolymorphicMarshallers polymorphicMarshallers, IShellLocks locks)
    {
      myLifetime = lifetime;
      myLogger = logger;
    }

    protected virtual FileSystemPath CustomCachesLocation => null;

    public FileSystemPath CachesFolder
    {
      get
      {
        if (myCachesFolder != null)
          return myCachesFolder;
        var custom = CustomCachesLocation;
        if (custom != null)
        {
          Directory.CreateDirectory(custom.FullPath);
          myCachesFolder = custom;
        }
        else
        {
          var temporary = FileSystemPath.Parse(Directory.CreateTempSubdirectory("SolutionCaches").FullName);
          myLifetime.OnTermination(() => Directory.Delete(temporary.FullPath, true));
          myCachesFolder = temporary;
        }
        myLogger.Verbose("Solution caches folder: {0}", myCachesFolder.QuoteIfNeeded());
        return myCachesFolder;
      }
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Psi
{
  /// <summary>
  /// Where a command-line tool keeps its PSI caches: in the solution's caches folder, saved at the
  /// end only when the product persists them.
  /// </summary>
  public abstract class CommandLinePsiConfiguration
  {
    protected CommandLinePsiConfiguration(ISolution solution, ISolutionCaches solutionCaches, ShellCaches shellCaches, DocumentLineEndingsDetector documentLineEndingsDetector)
    {
      CachesFolder = solutionCaches.CachesFolder;
    }

    public FileSystemPath CachesFolder { get; }

    public abstract bool PersistCaches { get; }
  }
}
