/*
 * Projects-host profile that passes DupFinderSettings.Properties to MSBuild project loading as
 * global properties, reading them from the settings on each access.
 */
using System.Collections.Generic;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;

namespace JetBrains.CommandLine.DupFinder.Library
{
    [ProjectsHostComponent]
    public class DupFinderUserProfile : MsBuildUserProfileBase
    {
        private readonly DupFinderSettings mySettings;

        public DupFinderUserProfile(DupFinderSettings settings)
        {
            mySettings = settings;
        }

        public override IReadOnlyDictionary<string, string> GlobalProperties => mySettings.Properties;
    }
}
