/*
 * Turns a solution file into the set of source files to analyse. The SolutionLoader produces
 * project descriptors. Solution folders are skipped, and so are projects whose directory is
 * missing, with an error logged. Each remaining project's item tree is walked recursively for
 * files with a compile build action.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.Impl;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Utils
{
    [ShellComponent]
    public class SlnImporter
    {
        private readonly SolutionLoader mySolutionLoader;
        private readonly ILogger myLogger;

        public SlnImporter(SolutionLoader solutionLoader, ILogger logger)
        {
            mySolutionLoader = solutionLoader;
            myLogger = logger;
        }

        public IEnumerable<FileSystemPath> GetSourceFiles([NotNull] FileSystemPath slnFilePath, [NotNull] IComponentContainer solutionContainer)
        {
            var changes = mySolutionLoader.CreateProjectDescriptors(slnFilePath, solutionContainer);
            // A set, so a file included by several projects or items is returned only once.
            var sourceFiles = new HashSet<FileSystemPath>();

            foreach (var projectHostChange in changes)
            {
                var projectMark = projectHostChange.ProjectMark;
                if (projectMark.IsSolutionFolder()) continue; // ignore solution folders

                var projectFolder = projectMark.Location.Directory;

                if (!projectFolder.ExistsDirectory) // ignore non-existing projects
                {
                    myLogger.ErrorOuterWorld("Project '{0}' root directory doesn't exist. Checked path {1}"
                        , projectMark.Name, projectFolder.QuoteIfNeeded());
                    continue;
                }

                // Changes whose descriptor isn't an IProjectDescriptor contribute no files.
                if (projectHostChange.ProjectDescriptor is IProjectDescriptor descriptor)
                    Process(descriptor, sourceFiles);
            }
            return sourceFiles;
        }

        private void Process(IProjectFolderDescriptor descriptor, HashSet<FileSystemPath> sourceFiles)
        {
            foreach (var projectItem in descriptor.Items)
            {
                if (projectItem is IProjectFileDescriptor fileDescriptor)
                {
                    // One compile build action among the file's build actions is enough to include
                    // it.
                    if (fileDescriptor.Properties.GetBuildActions().Any(pair => pair.Second.IsCompile()))
                    {
                        var file = fileDescriptor.Location;
                        // A missing file is reported but still added to the result.
                        if (!file.ExistsFile)
                            myLogger.ErrorOuterWorld("Project item is is not found on path {0}"
                                , file.QuoteIfNeeded());
                        sourceFiles.Add(fileDescriptor.Location);
                    }
                }
                // Nested folders are walked depth-first into the same set.
                if (projectItem is IProjectFolderDescriptor folderDescriptor)
                    Process(folderDescriptor, sourceFiles);
            }
        }
    }
}
