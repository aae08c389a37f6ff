/*
 * Solution cache component that lets the caches-home option redirect where solution caches are
 * stored. The constructor reads the option once. The CustomCachesLocation override hands that
 * path, or null, to the CltSolutionCaches base; the null case is logged as using the default
 * location.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [SolutionInstanceComponent]
  public class DupFinderSolutionCaches : CltSolutionCaches
  {

    private readonly FileSystemPath myCachesHomeDirectory;

    public DupFinderSolutionCaches(Lifetime lifetime,
                                   IProductCommandLineArguments<DupFinderSettingsData> options,
                                   ILogger logger,
                                   ISettingsStore settingsStore,
                                   ISolution solution,
                                   IApplicationHost applicationHost,
                                   SolutionSettingsReadyForSolutionInstanceComponent solutionSettingsReadyForSolutionInstanceComponent,
                                   DbDriverManager driverManager,
                                   PolymorphicMarshallers polymorphicMarshallers,
                                   IShellLocks taskHost) 
      : base(lifetime, logger, settingsStore, solution, applicationHost, solutionSettingsReadyForSolutionInstanceComponent, driverManager, polymorphicMarshallers, taskHost)
    {
      // An empty or missing option yields null. Any other text goes through FileSystemPath.Parse,
      // so "C:\Temp\DFCache" becomes that directory.
      myCachesHomeDirectory = StringUtil.IsEmpty(options.SettingsRaw.CachesHomeDirectory) ? null : FileSystemPath.Parse(options.SettingsRaw.CachesHomeDirectory);

      if (myCachesHomeDirectory == null)
        logger.Verbose("Default location will be used to store solution caches.");
      else
        logger.Info("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory);
    }

    /// <summary>
    /// Null tells the base class that no custom location was given.
    /// </summary>
    protected override FileSystemPath CustomCachesLocation => myCachesHomeDirectory;
  }
}
