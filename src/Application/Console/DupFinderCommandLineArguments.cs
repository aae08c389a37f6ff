/*
 * Parses the tool's command line into DupFinderSettingsData through the shared
 * ProductCommandLineArguments base, which calls the overrides here. ProcessSettings merges
 * positional arguments into the input file list and rejects a run that has no inputs. The help,
 * version and verbosity overrides read their flags from the same SettingsRaw object. Usage and
 * help text are built around ExeName, whose suffix depends on the operating system.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Hosting;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;
using JetBrains.Util.Console;
using JetBrains.Util.Logging;
using CollectionUtil = JetBrains.Util.CollectionUtil;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [ShellComponent]
  public class DupFinderCommandLineArguments : ProductCommandLineArguments<DupFinderSettingsData>
  {
    public DupFinderCommandLineArguments([NotNull] IToolLogger logger,
      [NotNull] IHostProductInfo hostProductInfo,
      [NotNull] ICommandLine commandLine)
      : base(logger, hostProductInfo, commandLine)
    {
    }

    /// <summary>
    /// Returns Error only when no input remains and config-create was not given; Main then exits
    /// with code 1 without running a search.
    /// </summary>
    protected override ParseCommandLineResult ProcessSettings([NotNull] ICommandLine commandLine)
    {
      var optionValues = commandLine.NonKeyedParameters;

      // A null list becomes an empty one so Concat has a source. Positional values go after any
      // inputs already in SettingsRaw, so existing ["a.sln"] plus positional ["src"] gives
      // ["a.sln", "src"].
      SettingsRaw.InputFiles = SettingsRaw.InputFiles ?? new string[0];
      SettingsRaw.InputFiles = SettingsRaw.InputFiles.Concat(optionValues).ToArray();

      if (CollectionUtil.IsEmpty(SettingsRaw.InputFiles))
      {
        // Creating a config file needs no source, so parsing continues even with an empty input
        // list.
        if (commandLine.IsKeyDefined("config-create", false))
          return ParseCommandLineResult.Continue;
        ToolLoggerEx.Log(Logger, GetType().Name, LoggingLevel.ERROR, "Solution file or other input files are not specified");
        ShowUsage();
        AdvertiseHelp();

        return ParseCommandLineResult.Error;
      }

      return ParseCommandLineResult.Continue;
    }

    protected override bool IsShowHelp()
    {
      // A null SettingsRaw counts as no help request; IsShowVersion follows the same pattern.
      return SettingsRaw?.ShowHelp ?? false;
    }

    protected override bool IsShowVersion()
    {
      return SettingsRaw?.ShowVersion ?? false;
    }

    protected override void ShowHelp()
    {
      // Prints usage first, then the base help text, then a complete example invocation.
      ShowUsage();
      base.ShowHelp();

      OutputUtil.WriteLineOutput("Example:");
      OutputUtil.WriteLineOutput("  {0} --discard-literals=true --caches-home=\"C:\\Temp\\DFCache\" --o=\"report.xml\" --discard-cost=50 \"C:\\src\\MySolution.sln\"", ExeName);
    }

    public override LoggingLevel? Verbosity
    {
      get
      {
        // Debug overrides any explicit verbosity. When SettingsRaw is null or Debug is false, the
        // configured Verbosity is returned, and it may be null.
        if (Equals(true, SettingsRaw?.Debug))
          return LoggingLevel.VERBOSE;

        return SettingsRaw?.Verbosity;
      }
    }

    /// <summary>
    /// Evaluated once per type: ".exe" under Windows and ".sh" otherwise, so the usage lines name
    /// the right launcher on each platform.
    /// </summary>
    private static string ExeName { get; } = "dupfinder" + (PlatformUtil.IsRunningUnderWindows ? ".exe" : ".sh");

    private void ShowUsage()
    {
      OutputUtil.WriteLineOutput("Usage: {0} [options] source", ExeName);
      OutputUtil.WriteLineOutput("  source : files to be included into the duplicates search. Use Visual Studio solution or project files,");
      OutputUtil.WriteLineOutput("           Ant-like wildcards or specific source file and folder names. Paths should be either absolute or ");
      OutputUtil.WriteLineOutput("           relative to the working direcotry.");
      OutputUtil.WriteLineOutput("  example: {0} c:\\MyProjects\\MySolution.sln", ExeName);
      OutputUtil.WriteLineOutput("  example: {0} \"c:\\MyProjects1\\\\**\\*.cs\"", ExeName);
      OutputUtil.WriteLineOutput("  example: {0} **\\*", ExeName);
      OutputUtil.WriteLineOutput("  example: {0} FooFolder\\src BarFolder\\src", ExeName);
    }

    private void AdvertiseHelp()
    {
      OutputUtil.WriteLineOutput("Show help: {0} --help", ExeName);
    }
  }
}
