/*
 * Drives one duplicate search inside the temporary solution. The constructor reads the output,
 * priority and display options; Run collects the input files, calls DupFinder.FindDuplicates and
 * writes an XML report. CollectFilesToAnalyse expands each input: solutions and projects through
 * SlnImporter, other existing files as they are, and folders and masks through FindFiles, which
 * wraps DirectoryScanner and turns scan errors into an empty result. Run returns 0 on success, 1
 * when the output file cannot be written and 3 when no input files are found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Hosting;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.CommandLine.DupFinder.Library.Reports;
using JetBrains.CommandLine.DupFinder.Utils;
using JetBrains.ProjectModel;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;
using JetBrains.Util.Logging;
using CollectionUtil = JetBrains.Util.CollectionUtil;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [SolutionComponent]
  class DupFinderRunner
  {
    private readonly IComponentContainer myContainer;
    private readonly JetBrains.CommandLine.DupFinder.Library.DupFinder myDupFinder;
    private readonly SlnImporter mySlnImporter;
    private readonly IApplicationHost myApplicationHost;
    private readonly ILogger myLogger;
    private readonly FileSystemPath myOutputFilePath;
    private readonly bool myPrintProcessStat;
    private readonly DupFinderSettings myFinderSettings;
    private readonly bool myShowText;
    private readonly FileSystemPath myStartupDirectory;

    /// <summary>
    /// Inputs with these extensions, compared case-insensitively, are expanded into their source
    /// files instead of being analysed directly.
    /// </summary>
    private static readonly HashSet<string> ourProjectExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".sln", ".csproj", ".vbproj" };

    public DupFinderRunner(ICommandLine commandLine,
                           IComponentContainer container,
                           IProductCommandLineArguments<DupFinderSettingsData> arguments,
                           JetBrains.CommandLine.DupFinder.Library.DupFinder dupFinder,
                           IApplicationHost applicationHost,
                           ILogger logger,
                           SlnImporter slnImporter,
                           DupFinderSettings finderSettings)
    {
      myContainer = container;
      myDupFinder = dupFinder;
      myApplicationHost = applicationHost;
      myLogger = logger;
      mySlnImporter = slnImporter;
      myFinderSettings = finderSettings;

      myStartupDirectory = commandLine.StartupDirectory;

      var options = arguments.SettingsRaw;

      if (options.Debug)
      {
        myLogger.Info("Enabled verbose output");
      }
      
      myPrintProcessStat = options.ShowStats;
      myShowText = options.ShowText;
      
      // Lowers the whole process to idle priority for the rest of its lifetime.
      if (options.IdlePriority)
      {
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;
        myLogger.Verbose("Process priority was set to Idle");
      }

      // Without an output option a temp file name is used. Relative paths resolve against the
      // startup directory, so "report.xml" lands in the directory the tool was launched from.
      myOutputFilePath = StringUtil.IsEmpty(options.OutputFile) 
        ? OptionsUtils.ToAbsolute(myStartupDirectory, Path.GetTempFileName())
        : OptionsUtils.ToAbsolute(myStartupDirectory, options.OutputFile);

      myLogger.Verbose("Will output to {0}", myOutputFilePath);
    }

    public int Run()
    {
      // Checks that the output can be written before the search, so a bad output path fails with
      // code 1 instead of after a full analysis.
      if (!DumpUtils.CanDumpToFile(myOutputFilePath, myLogger))
        return 1;

      myLogger.Verbose("Scanning file system");
      var filesToAnalyse = CollectFilesToAnalyse(myFinderSettings.SolutionFiles, myFinderSettings.ExcludePatterns);

      if (CollectionUtil.IsEmpty(filesToAnalyse))
      {
        myLogger.ErrorOuterWorld("Empty input file set. Terminating");
        return 3;
      }

      myLogger.Info("{0} files found to analyze.", filesToAnalyse.Count);
      var dups = myDupFinder.FindDuplicates(myFinderSettings, filesToAnalyse);
      
      myLogger.Verbose("Writing report to {0}", myOutputFilePath.QuoteIfNeeded());
      // The report receives the host product version and the startup directory along with the
      // duplicates; IncludeFragmentText follows the show-text option.
      DumpUtils.DumpToFile(writer =>
      {
        var output = new XmlDuplicatesReport { IncludeFragmentText = myShowText };
        output.GenerateReport(dups, writer, myApplicationHost.HostProductInfo.Version, myStartupDirectory);
      }, myOutputFilePath);
      myLogger.Info("Duplicates report was written to {0}", myOutputFilePath.QuoteIfNeeded());

      if (myPrintProcessStat)
      {
        var process = Process.GetCurrentProcess();
        myLogger.Info("Total time: {0}", process.TotalProcessorTime);
        myLogger.Info("User time: {0}", process.UserProcessorTime);
        // Dividing the byte count by 1048576 (1024 × 1024) gives whole megabytes, truncated; for
        // example, 3,000,000,000 bytes prints as 2861MB.
        myLogger.Info("Peak virtual memory: {0}MB", process.PeakVirtualMemorySize64 / 1048576);
        myLogger.Info("Peak working set: {0}MB", process.PeakWorkingSet64 / 1048576);
      }

      return 0;
    }

    private IList<FileSystemPath> CollectFilesToAnalyse(string[] inputFiles, string[] excludePatterns)
    {
      var fileSet = new List<FileSystemPath>();
      myLogger.Info("Collecting files to analyze:");

      // The suffix is used only in log lines: patterns "a" and "b" give " excluding: a;b", and
      // with no patterns it stays empty.
      var excludePatternsMessage = StringUtil.Join(excludePatterns, ";");
      if (!StringUtil.IsEmpty(excludePatternsMessage))
        excludePatternsMessage = " excluding: " + excludePatternsMessage;

      foreach (var input in inputFiles)
      {
        var sourcePath = OptionsUtils.ToAbsolute(myStartupDirectory, input);
        // An empty path means the input could not be resolved as a path; the branch further down
        // then handles it as a mask.
        if (!sourcePath.IsEmpty)
        {
          if (sourcePath.ExistsFile)
          {
            // For a solution or project, exclude patterns are matched from that file's folder and
            // removed from the imported list. Any other existing file is added without exclude
            // filtering.
            if (ourProjectExtensions.Contains(sourcePath.ExtensionWithDot))
            {
              myLogger.Info("  from project '{0}'{1}.", sourcePath.FullPath, excludePatternsMessage);
              var sourceFiles = mySlnImporter.GetSourceFiles(sourcePath, myContainer);
              if (excludePatterns.Any())
              {
                var excludedFiles = FindFiles(excludePatterns, EmptyArray<string>.Instance, sourcePath.Directory).ToJetHashSet();
                sourceFiles = sourceFiles.Where(x => !excludedFiles.Contains(x));
              }
              fileSet.AddRange(sourceFiles);
            }
            else
            {
              myLogger.Info("  at location '{0}'.", sourcePath.FullPath);
              fileSet.Add(sourcePath);
            }
            continue;
          }

          // A folder is scanned recursively with "**\*" and the exclude patterns. A path that
          // exists as neither file nor folder adds nothing.
          if(sourcePath.ExistsDirectory)
          {
            myLogger.Info("  form folder '{0}'{1}.", sourcePath.FullPath, excludePatternsMessage);
            fileSet.AddRange(FindFiles(new [] { "**\\*" }, excludePatterns, sourcePath));
          }

          continue;
        }

        // Only a backslash splits a mask. For "src\**\*.cs" the root is startup\src and the mask
        // is "**\*.cs"; with a leading backslash or no backslash at all, the whole input is used
        // as a mask from the startup directory.
        var indexOfFirstSlash = input.IndexOf('\\');
        if(indexOfFirstSlash > 0)
        {
          var rootFolder = OptionsUtils.ToAbsolute(myStartupDirectory, input.Substring(0, indexOfFirstSlash));
          var mask = input.Substring(indexOfFirstSlash + 1);

          if(!rootFolder.IsEmpty)
          {
            myLogger.Info("  form folder '{0}' applying mask: {1}{2}.", rootFolder.FullPath, mask, excludePatternsMessage);
            fileSet.AddRange(FindFiles(new [] { mask }, excludePatterns, rootFolder));
          }
          else
          {
            // So input is something like *\src. We'll treat it both like a mask and a folder name
            myLogger.Info("  form folder '{0}' applying mask: {1}{2}.", myStartupDirectory, input, excludePatternsMessage);
            fileSet.AddRange(FindFiles(new [] { input }, excludePatterns, myStartupDirectory));
          }
        }
        else
        {
          myLogger.Info("  form folder '{0}' applying mask: {1}{2}.", myStartupDirectory, input, excludePatternsMessage);
          fileSet.AddRange(FindFiles(new [] { input }, excludePatterns, myStartupDirectory));
        }
      }

      // cheap and easy way to prevent non-deterministic output: sorting input files, as ordering among tasks with same cost is not deterministic
      fileSet.Sort((x, y) => string.CompareOrdinal(x.FullPath, y.FullPath));

      return fileSet;
    }

    /// <summary>
    /// Returns what DirectoryScanner finds under root, called with false as its second argument. An
    /// exception while setting up or calling the scanner is logged along with the patterns and
    /// root, and an empty list is returned, so one bad input does not stop the collection.
    /// </summary>
    private IEnumerable<FileSystemPath> FindFiles(IList<string> includePatterns, IList<string> excludePatterns, FileSystemPath root)
    {
      try
      {
        var directoryScanner = new DirectoryScanner
        {
          IncludePatterns = includePatterns,
          ExcludePatterns = excludePatterns
        };
        return directoryScanner.FindFiles(root, false);
      }
      catch (Exception)
      {
        myLogger.Log(LogEvent.CreateStructured("", LoggingLevel.ERROR, $"Folder scan failed with parameters includePatterns='{StringUtil.Join(includePatterns, ";")}' excludePatterns='{StringUtil.Join(excludePatterns, ";")}' root='{root}'"));
        return EmptyArray<FileSystemPath>.Instance;
      }
    }
  }
}
