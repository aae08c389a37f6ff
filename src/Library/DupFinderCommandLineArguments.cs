/*
 * Parses and checks the tool's command line. ProcessSettings merges positional arguments into the
 * input list and rejects a run with no inputs, unless only a sample config file is requested. The
 * help helpers print usage text with the platform-specific launcher name.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Helpers;
using JetBrains.CommandLine.Common.Console.Util;
using JetBrains.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.Util.DataStructures.Collections;

namespace JetBrains.CommandLine.DupFinder.Library
{
  [ShellComponent]
  public class DupFinderCommandLineArguments : ProductCommandLineArguments<DupFinderSettingsData>
  {
    /// <summary>
    /// Uses ".exe" on Windows and ".sh" elsewhere, so the usage examples show the launcher for the
    /// current platform.
    /// </summary>
    private static string ExeName => "dupfinder." + (PlatformUtil.IsRunningUnderWindows ? "exe" : "sh");

    public DupFinderCommandLineArguments(IHostProductInfo hostProductInfo, ICommandLine commandLine)
      : base(hostProductInfo, commandLine)
    {
    }

    public override bool IsDebug => SettingsRaw.Debug;

    protected override ParseCommandLineResult ProcessSettings(ICommandLine commandLine)
    {
      var nonKeyed = commandLine.NonKeyedParameters;

      // A null input list becomes empty so that the concatenation below has a source.
      SettingsRaw.InputFiles = SettingsRaw.InputFiles ?? new string[0];

      // Positional arguments are appended after any inputs given by option, in their original
      // order.
      SettingsRaw.InputFiles = SettingsRaw.InputFiles.Concat(nonKeyed).ToArray();

      if (SettingsRaw.InputFiles.IsEmpty())
      {
        // The key is looked up without a dash; with config-create, an empty input list is still a
        // valid call and returns Ok.
        if (commandLine.IsKeyDefined("config-create", withDash: false))
        {
          // Only sampe config file requested. That's ok.
          return ParseCommandLineResult.Ok;
        }

        // Otherwise the error, the usage and a help hint are printed, and ErrorExit makes Main
        // return 1 without running.
        HostParameters.OutputUtil.WriteLineError("Solution file or other input files are not specified");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.ErrorExit;
      }

      return ParseCommandLineResult.Ok;
    }

    protected override bool IsShowHelp()
    {
      return SettingsRaw.ShowHelp;
    }

    protected override bool IsShowVersion()
    {
      return SettingsRaw.ShowVersion;
    }

    /// <summary>
    /// Prints the usage first, then the base help, then one full example command.
    /// </summary>
    protected override void ShowHelp()
    {
      ShowUsage();
      base.ShowHelp();
      HostParameters.OutputUtil.WriteLineOutput("Example:");
      HostParameters.OutputUtil.WriteLineOutput("  {0} --discard-literals=true --caches-home=\"C:\\Temp\\DFCache\" --o=\"report.xml\" --discard-cost=50 \"C:\\src\\MySolution.sln\"", ExeName);
    }

    private void ShowUsage()
    {
      HostParameters.OutputUtil.WriteLineOutput("Usage: {0} [options] source", ExeName);
      HostParameters.OutputUtil.WriteLineOutput("  source : files to be included into the duplicates search. Use Visual Studio solution or project files,");
      HostParameters.OutputUtil.WriteLineOutput("           Ant-like wildcards or specific source file and folder names. Paths should be either absolute or ");
      HostParameters.OutputUtil.WriteLineOutput("           relative to the working direcotry.");
      HostParameters.OutputUtil.WriteLineOutput("  example: {0} c:\\MyProjects\\MySolution.sln", ExeName);
      HostParameters.OutputUtil.WriteLineOutput("  example: {0} \"c:\\MyProjects1\\\\**\\*.cs\"", ExeName);
      HostParameters.OutputUtil.WriteLineOutput("  example: {0} **\\*", ExeName);
      HostParameters.OutputUtil.WriteLineOutput("  example: {0} FooFolder\\src BarFolder\\src", ExeName);
    }

    private void AdvertiseHelp()
    {
      HostParameters.OutputUtil.WriteLineOutput("Show help: {0} --help", ExeName);
    }
  }
}
