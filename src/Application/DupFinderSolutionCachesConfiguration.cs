/*
 * Picks where solution caches are stored for this command-line run. The constructor reads a caches
 * home directory from the parsed command-line settings, keeps it as a path or as null, and logs
 * which case applies. The CustomCachesLocation override then hands that value back.
 */
using JetBrains.Application;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Application
{
    [SolutionInstanceComponent]
    public class DupFinderSolutionCachesConfiguration : CltSolutionCachesConfiguration
    {
        /// <summary>
        /// Set once in the constructor; null stands for "no custom directory given".
        /// </summary>
        private readonly FileSystemPath myCachesHomeDirectory;

        public DupFinderSolutionCachesConfiguration(
            Lifetime lifetime,
            IProductCommandLineArguments<DupFinderSettingsData> options, IToolLogger logger,
            ISettingsStore settingsStore, ISolution solution,
            IApplicationDescriptor applicationDescriptor,
            ProductSettingsLocation productSettingsLocation,
            SolutionSettingsStoragePersonal needToBeReady,
            SolutionSettingsStorageShared needToBeReady2)
            : base(lifetime, settingsStore, solution, applicationDescriptor, productSettingsLocation, needToBeReady, needToBeReady2)
        {
            // An empty CachesHomeDirectory setting becomes null rather than a path, so it takes
            // the default-location branch below.
            myCachesHomeDirectory = StringUtil.IsEmpty(options.SettingsRaw.CachesHomeDirectory) ? null : new FileSystemPath(options.SettingsRaw.CachesHomeDirectory);
            if (myCachesHomeDirectory == null)
                logger.Info("Default location will be used to store solution caches.");
            else
                logger.Info("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory.QuoteIfNeeded());
        }

        /// <summary>
        /// Returns the stored path unchanged, or null when the setting was empty.
        /// </summary>
        protected override FileSystemPath CustomCachesLocation
        {
            get { return myCachesHomeDirectory; }
        }
    }
}
