/*
 * Runs a command-line search for duplicate code. Main turns the parsed arguments into an exit
 * code. For a normal run, DupFinderProductMain creates a throwaway solution, gets DupFinderRunner
 * from it and closes the solution afterwards. The runner expands input paths, project files,
 * folders and masks into one file list, passes that list and the settings to the duplicate finder,
 * and writes an XML report to the output path. The other classes carry component attributes and
 * supply product naming, the cache location, licensing data, the initialization strategy and zone
 * activation to the host's component container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.License2;
using JetBrains.Application.License2.LicenseServerApi;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Build;
using JetBrains.CommandLine.Common.Console.BatchTool;
using JetBrains.CommandLine.Common.Console.Util;
using JetBrains.CommandLine.Common.Console.Util.Options;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.CommandLine.DupFinder.Library.Reports;
using JetBrains.CommandLine.DupFinder.Utils;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.FileSystemQueries;
using JetBrains.ProjectModel.FileSystemTracker;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharper.Psi;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures.Collections;
using JetBrains.Util.Logging;
using JetBrains.Util.Special;

namespace JetBrains.CommandLine.DupFinder.Application
{
  [EnvironmentComponent]
  public class DupFinderHostProductInfo : HostProductInfoComponent
  {
    /// <summary>
    /// The naming values come from one DupFinderProductInfo instance, so the host info and the
    /// product info report the same name, marketing version and URLs.
    /// </summary>
    [NotNull] private readonly IProductInfo myProductInfo = new DupFinderProductInfo();

    public DupFinderHostProductInfo(Lifetime lifetime, [NotNull] HostInfo hostInfo, [NotNull] ApplicationPackages apppkgs, [NotNull] ILogger logger) : base(lifetime, hostInfo, apppkgs, logger)
    {
    }

    [NotNull]
    public override string ProductPresentableName => myProductInfo.ProductPresentableName;
    [NotNull]
    public override string VersionMarketingString => myProductInfo.VersionMarketingString;
    [NotNull]
    public override string ProductUrl => myProductInfo.ProductUrl;
    [NotNull]
    public override string ProductUrlEvaluate => myProductInfo.ProductUrlEvaluate;
  }

  [SolutionInstanceComponent]
  public class DupFinderPsiConfiguration : CommandLinePsiConfiguration
  {
    public DupFinderPsiConfiguration([NotNull] ISolution solution, [NotNull] ISolutionCaches solutionCaches, [CanBeNull] ShellCaches shellCaches) : base(solution, solutionCaches, shellCaches)
    {
    }

    /// <summary>
    /// Reports that the caches built for this solution are not to be persisted.
    /// </summary>
    public override bool PersistCaches => false;
  }

  [SolutionInstanceComponent]
  public class DupFinderSolutionCaches : CltSolutionCaches
  {
    /// <summary>
    /// Null means the base class uses its default cache location.
    /// </summary>
    [CanBeNull] private readonly FileSystemPath myCachesHomeDirectory;

    public DupFinderSolutionCaches(
      Lifetime lifetime,
      IProductCommandLineArguments<DupFinderSettingsData> options, 
      ILogger logger,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] ISolution solution,
      [NotNull] IApplicationHost applicationHost,
      [NotNull] SolutionSettingsStoragePersonal needToBeReady, [NotNull] SolutionSettingsStorageShared needToBeReady2,
      [NotNull] DbDriverManager driverManager,
      [NotNull] PolymorphicMarshallers polymorphicMarshallers,
      [NotNull] IShellLocks taskHost)
      : base(lifetime, logger, settingsStore, solution, applicationHost, needToBeReady, needToBeReady2, driverManager, polymorphicMarshallers, taskHost)
    {
      // An empty caches-home setting becomes null, which the property below passes to the base
      // class as no custom location; any other text is parsed as a path.
      myCachesHomeDirectory = options.SettingsRaw.CachesHomeDirectory.IsEmpty() ? null : FileSystemPath.Parse(options.SettingsRaw.CachesHomeDirectory);

      if (myCachesHomeDirectory == null)
        logger.Verbose("Default location will be used to store solution caches.");
      else
        logger.Info("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory);
    }

    [CanBeNull]
    protected override FileSystemPath CustomCachesLocation => myCachesHomeDirectory;
  }

  /// <summary>
  /// Holds fixed licensing names and version data. Signatures is an empty array and both license
  /// lists are empty, while Evaluation and UserLicense are never assigned and stay null.
  /// </summary>
  [EnvironmentComponent]
  public class DupFinderLicensedEntity : ILicensedEntity, IZoneLicenseChecker
  {
    [NotNull]
    public IEnumerable<string> Signatures
    {
      get;
      private set;
    }

    [NotNull]
    public string TechnicalName
    {
      get { return "dupFinder"; }
    }

    [NotNull]
    public string PresentableName
    {
      get { return "Duplicates Finder"; }
    }
    
    [NotNull]
    public Version EntityVersion
    {
      get { return new Version(2017, 1); }
    }
    
    [NotNull]
    public string EntityMarketingVersionString
    {
      get { return "2017.1 EAP 0"; }
    }

    public ISupportsEvaluation Evaluation
    {
      get;
      private set;
    }

    public ISupportsUserLicense UserLicense
    {
      get;
      private set;
    }

    public IEnumerable<ISupportsLicenseServer> LicenseServer
    {
      get;
      private set;
    }

    public IEnumerable<ISupportsJetBrainsAccount> JetBrainsAccount
    {
      get;
      private set;
    }

    [CanBeNull]
    public string PurchaseUrl
    {
      get { return null; }
    }

    public DupFinderLicensedEntity()
    {
      Signatures = new string[0];
      LicenseServer = EmptyList<ISupportsLicenseServer>.Instance;
      JetBrainsAccount = EmptyList<ISupportsJetBrainsAccount>.Instance;
    }
  }

  [EnvironmentComponent]
  internal class DupFinderInitializationStrategyProvider : InitializationStrategyProvider
  {
    [NotNull] private readonly IThreading myThreading;

    public DupFinderInitializationStrategyProvider([NotNull] IThreading threading)
    {
      myThreading = threading;
    }

    /// <summary>
    /// Each call builds a new DelayedInitializationStrategy bound to the given lifetime and to the
    /// threading reentrancy guard.
    /// </summary>
    [NotNull]
    public override IInitializationStrategy InitializationStrategy([NotNull] Lifetime lifetime)
    {
      return new DelayedInitializationStrategy(lifetime, myThreading.ReentrancyGuard);
    }
  }

  public class DupFinderProductMain
  {
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly IComponentContainer myContainer;

    public DupFinderProductMain([NotNull] IShellLocks shellLocks, [NotNull] IComponentContainer container)
    {
      myShellLocks = shellLocks;
      myContainer = container;
    }

    [PublicStaticIntMain]
    public static int Main(IShellLocks shellLocks, DupFinderCommandLineArguments arguments, IComponentContainer componentContainer)
    {
      // Parse outcomes that already settle the exit end here, with SuccessExit giving 0 and
      // ErrorExit giving 1, and no solution is created; any other result goes on to a full run.
      switch (arguments.CommandLineResult)
      {
        case ParseCommandLineResult.SuccessExit:
          return 0;

        case ParseCommandLineResult.ErrorExit:
          return 1;
      }

      var productMain = new DupFinderProductMain(shellLocks, componentContainer);
      return productMain.Run();
    }

    public int Run()
    {
      // The return code starts at 1, so failure is reported if the guarded delegate does not
      // assign it.
      int retcode = 1;
      // The work runs through the current reentrancy guard under the name "Run", and the lambda
      // copies RunGuarded's result into the local.
      ReentrancyGuard.Current.Execute("Run", () =>
      { retcode = RunGuarded(); });
      return retcode;
    }

    private int RunGuarded()
    {
      ISolution solution = null;

      var solutionManager = myContainer.GetComponent<SolutionManagerImpl>();

      try
      {
        // Only the solution is created under the shell write lock; the runner runs after the lock
        // is released.
        using (myShellLocks.UsingWriteLock())
        {
          // The solution is created at a fresh random path in the temp folder, ending ".sln", so it never
          // points at a user solution; it acts only as a container for solution components.
          var fileSystemPath = FileSystemPath.TryParse(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sln"));
          solution = solutionManager.CreateSolution(fileSystemPath);
        }

        // DupFinderRunner is a solution component, so it is resolved from the new solution
        // together with its constructor dependencies.
        var runner = solution.GetComponent<DupFinderRunner>();

        var retCode = runner.Run();
        return retCode;
      }
      finally
      {
        // The solution stays null if its creation threw, and then there is nothing to close.
        if (solution != null)
        {
          using (myShellLocks.UsingWriteLock())
          {
            // Errors while closing are logged and swallowed, so they replace neither the runner's
            // return code nor an exception that is already propagating.
            try
            {
              solutionManager.CloseSolution(solution);
            }
            catch (Exception e)
            {
              Logger.LogException(e);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Performs one analysis. The constructor reads the options and fixes the output path. Run
  /// collects the files, finds duplicates and writes the report. It returns 0 on success, 1 if the
  /// output cannot be written and 3 if no input files were found.
  /// </summary>
  [SolutionComponent]
  internal class DupFinderRunner
  {
    [NotNull] private readonly IComponentContainer myContainer;
    [NotNull] private readonly Library.DupFinder myDupFinder;
    [NotNull] private readonly SlnImporter mySlnImporter;
    [NotNull] private readonly IApplicationHost myApplicationHost;
    [NotNull] private readonly ILogger myLogger;
    /// <summary>
    /// With no output option the report goes to a new temp file. A relative path is resolved
    /// against the startup directory, so "report.xml" started in C:\work becomes
    /// C:\work\report.xml.
    /// </summary>
    [NotNull] private readonly FileSystemPath myOutputFilePath;
    private readonly bool myPrintProcessStat;
    [NotNull] private readonly DupFinderSettings myFinderSettings;
    private readonly bool myShowText;
    /// <summary>
    /// Base for resolving every relative input, mask and output path; it is also passed to the
    /// report.
    /// </summary>
    [NotNull] private readonly FileSystemPath myStartupDirectory;

    /// <summary>
    /// Inputs with these extensions, compared case-insensitively, are expanded through SlnImporter
    /// into their source files instead of being analysed themselves.
    /// </summary>
    private static readonly HashSet<string> ourProjectExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".sln", ".csproj", ".vbproj" };

    public DupFinderRunner(ICommandLine commandLine, [NotNull] IComponentContainer container, IProductCommandLineArguments<DupFinderSettingsData> arguments, [NotNull] Library.DupFinder dupFinder,
      [NotNull] IApplicationHost applicationHost, [NotNull] ILogger logger, [NotNull] SlnImporter slnImporter, [NotNull] DupFinderSettings finderSettings)
    {
      myContainer = container;
      myDupFinder = dupFinder;
      myApplicationHost = applicationHost;
      myLogger = logger;
      mySlnImporter = slnImporter;
      myFinderSettings = finderSettings;
      myStartupDirectory = commandLine.StartupDirectory;
      var settings = arguments.SettingsRaw;
      if (settings.Debug)
      {
        myLogger.Info("Enabled verbose output");
      }

      myPrintProcessStat = settings.ShowStats;
      myShowText = settings.ShowText;
      // Idle priority applies to the whole process and stays in effect for the rest of the run.
      if (settings.IdlePriority)
      {
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;
        myLogger.Verbose("Process priority was set to Idle");
      }

      // Handle output path overrides
      myOutputFilePath = OptionsUtils.ToAbsolute(myStartupDirectory, settings.OutputFile.IsEmpty() ? Path.GetTempFileName() : settings.OutputFile);
      myLogger.Verbose("Will output to {0}", myOutputFilePath);
    }

    public int Run()
    {
      // Writability is checked before the scan, so a bad output path fails fast with code 1
      // instead of failing after the whole analysis.
      if (!DumpUtils.CanDumpToFile(myOutputFilePath, myLogger))
        return 1;

      myLogger.Verbose("Scanning file system");
      var files = CollectFilesToAnalyse(myFinderSettings.SolutionFiles, myFinderSettings.ExcludePatterns);
      // An empty set, such as masks that matched nothing or inputs that do not exist, ends with
      // code 3 before the finder is called.
      if (files.IsEmpty())
      {
        myLogger.ErrorOuterWorld("Empty input file set. Terminating");
        return 3;
      }

      HostParameters.OutputUtil.WriteLineOutput("{0} files found to analyze.", files.Count);
      myLogger.Verbose("Found {0} files by patterns", files.Count);
      // The finder receives the whole settings object and the file list, and its result goes
      // unchanged into the report.
      var dups = myDupFinder.FindDuplicates(myFinderSettings, files);

      myLogger.Verbose("Writing report to {0}", myOutputFilePath.QuoteIfNeeded());

      // DumpToFile supplies the writer for the output path. The report includes fragment text only
      // when ShowText was set, and it receives the host version and the startup directory.
      DumpUtils.DumpToFile(writer =>
      {
        var report = new XmlDuplicatesReport()
        {
          IncludeFragmentText = myShowText
        };

        report.GenerateReport(dups, writer, myApplicationHost.HostProductInfo.Version, myStartupDirectory);
      }, myOutputFilePath);

      myLogger.Info("Duplicates report was written to {0}", myOutputFilePath.QuoteIfNeeded());

      if (myPrintProcessStat)
      {
        var proc = Process.GetCurrentProcess();
        myLogger.Info("Total time: {0}", proc.TotalProcessorTime);
        myLogger.Info("User time: {0}", proc.UserProcessorTime);
        // 1048576 is 1024 × 1024, so byte counts become whole megabytes, truncated; 1,610,612,736
        // bytes prints as 1536MB.
        myLogger.Info("Peak virtual memory: {0}MB", proc.PeakVirtualMemorySize64 / 1048576);
        myLogger.Info("Peak working set: {0}MB", proc.PeakWorkingSet64 / 1048576);
      }

      return 0;
    }

    [NotNull]
    private IList<FileSystemPath> CollectFilesToAnalyse([NotNull] string[] inputFiles, [NotNull] string[] excludePatterns)
    {
      var result = new List<FileSystemPath>();
      HostParameters.OutputUtil.WriteLineOutput("Collecting files to analyze:");
      // The joined exclude list only decorates the progress messages; {"*.Designer.cs", "obj\\**"}
      // shows as " excluding: *.Designer.cs;obj\**".
      string excludeStr = StringUtil.Join(excludePatterns, ";");
      if (!StringUtil.IsEmpty(excludeStr))
        excludeStr = " excluding: " + excludeStr;

      foreach (var inputFile in inputFiles)
      {
        var path = OptionsUtils.ToAbsolute(myStartupDirectory, inputFile);
        if (!path.IsEmpty)
        {
          if (path.ExistsFile)
          {
            if (ourProjectExtensions.Contains(path.ExtensionWithDot))
            {
              HostParameters.OutputUtil.WriteLineOutput("  from project '{0}'{1}.", path.FullPath, excludeStr);
              var solutionFiles = mySlnImporter.GetSourceFiles(path, myContainer);
              // Exclude masks for a project are matched from the project file's own directory, and
              // the importer's files are filtered against that set by equality.
              if (excludePatterns.Any())
              {
                var excludedFiles = FindFiles(excludePatterns, EmptyArray<string>.Instance, path.Directory).ToHashSet();
                solutionFiles = solutionFiles.Where(x => !excludedFiles.Contains(x));
              }
              result.AddRange(solutionFiles);
            }
            else
            {
              HostParameters.OutputUtil.WriteLineOutput("  at location '{0}'.", path.FullPath);
              result.Add(path);
            }
          }
          else if (path.ExistsDirectory)
          {
            HostParameters.OutputUtil.WriteLineOutput("  form folder '{0}'{1}.", path.FullPath, excludeStr);
            // The mask "**\\*" matches every file at any depth under the folder, and the scanner
            // applies the exclude masks.
            result.AddRange(FindFiles(new[] { "**\\*" }, excludePatterns, path));
          }
        }
        else
        {
          // The text before the first backslash is taken as a root folder and the rest as the
          // mask, so "src\\**\\*.cs" scans startup\src with "**\\*.cs". If that prefix gives no
          // path, or there is no backslash, or it is the first character, the whole input becomes
          // a mask from the startup directory.
          int sepIdx = inputFile.IndexOf('\\');

          if (sepIdx > 0)
          {
            var root = OptionsUtils.ToAbsolute(myStartupDirectory, inputFile.Substring(0, sepIdx));
            string pattern = inputFile.Substring(sepIdx + 1);

            if (!root.IsEmpty)
            {
              HostParameters.OutputUtil.WriteLineOutput("  form folder '{0}' applying mask: {1}{2}.", root.FullPath, pattern, excludeStr);
              result.AddRange(FindFiles(new[] { pattern }, excludePatterns, root));
            }
            else
            {
              HostParameters.OutputUtil.WriteLineOutput("  form folder '{0}' applying mask: {1}{2}.", myStartupDirectory, inputFile, excludeStr);
              result.AddRange(FindFiles(new[] { inputFile }, excludePatterns, myStartupDirectory));
            }
          }
          else
          {
            HostParameters.OutputUtil.WriteLineOutput("  form folder '{0}' applying mask: {1}{2}.", myStartupDirectory, inputFile, excludeStr);
            result.AddRange(FindFiles(new List<string> { inputFile }, excludePatterns, myStartupDirectory));
          }
        }

        // Sorting by ordinal full path after each input keeps the list order independent of the
        // order in which files were scanned.
        result.Sort((x, y) => string.CompareOrdinal(x.FullPath, y.FullPath));
      }

      return result;
    }

    [NotNull]
    private static IEnumerable<FileSystemPath> FindFiles(IList<string> includePatterns, IList<string> excludePatterns, FileSystemPath root)
    {
      try
      {
        var scanner = new DirectoryScanner { IncludePatterns = includePatterns, ExcludePatterns = excludePatterns };
        var result = scanner.FindFiles(root);
        return result;
      }
      catch (Exception)
      {
        HostParameters.OutputUtil.WriteLineError("Folder scan failed with parameters includePatterns='{0}' excludePatterns='{1}' root='{2}'", StringUtil.Join(includePatterns, ";"), StringUtil.Join(excludePatterns, ";"), root);
        return EmptyArray<FileSystemPath>.Instance;
      }
    }
  }

  /// <summary>
  /// Supplies fixed product naming values. Version reads the semantic version from a custom build
  /// property of this assembly, and BuildDate returns the current time on every read rather than a
  /// stored value.
  /// </summary>
  public class DupFinderProductInfo : IProductInfo
  {
    [NotNull]
    public virtual string ProductTechnicalName
    {
      get
      {
        return "dupFinder";
      }
    }

    [NotNull]
    public virtual string ProductPresentableName
    {
      get
      {
        return "Duplicates Finder";
      }
    }

    [NotNull]
    public virtual string CompanyNameLegal
    {
      get
      {
        return "Example Vendor, Inc";
      }
    }

    [NotNull]
    public virtual string CompanyName
    {
      get
      {
        return "Example Vendor";
      }
    }

    [NotNull]
    public virtual JetSemanticVersion Version
    {
      get
      {
        return JetSemanticVersion.Parse(GetType().Assembly.GetAssemblyCustomBuildProperty_SemanticVersion());
      }
    }

    [NotNull]
    public virtual string VersionMarketingString
    {
      get
      {
        return "2017.1 EAP 0";
      }
    }

    [NotNull]
    public virtual string ProductUrl
    {
      get
      {
        return "http://www.vendor.example/resharper/features/command-line.html";
      }
    }

    [CanBeNull]
    public virtual string ProductTwitterUrl
    {
      get
      {
        return null;
      }
    }

    [NotNull]
    public virtual string ProductUrlEvaluate
    {
      get
      {
        return "http://www.vendor.example/resharper/features/command-line.html";
      }
    }

    [CanBeNull]
    public virtual Icon ProductIcon
    {
      get
      {
        return null;
      }
    }

    [NotNull]
    public virtual DateTime BuildDate
    {
      get
      {
        return DateTime.Now;
      }
    }

    [NotNull]
    public virtual DateTime SubscriptionCheckDate
    {
      get
      {
        return UltimateLicensingConstants.ProductBuiltDateUsedForSubscriptionCheck;
      }
    }
  }

  /// <summary>
  /// Always enabled, so the CLR PSI language zone is activated whenever this activator is
  /// consulted.
  /// </summary>
  [ZoneActivator]
  internal class ZonesActivator : IActivate<IClrPsiLanguageZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }
  }
}
