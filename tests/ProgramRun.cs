using System;
using System.IO;
using JetBrains.CommandLine.DupFinder.Application;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetBrains.CommandLine.DupFinder.Tests
{
  /// <summary>
  /// Runs the program as its start command does, in a folder of its own, and keeps what it printed.
  /// </summary>
  public sealed class ProgramRun
  {
    public int ExitCode;
    public string Output;

    public static ProgramRun Run(string folder, params string[] args)
    {
      return Run(folder, () => DupFinderProgram.Main(args));
    }

    public static ProgramRun Run(string folder, Func<int> main)
    {
      var oldOut = System.Console.Out;
      var oldError = System.Console.Error;
      var oldFolder = Directory.GetCurrentDirectory();
      var output = new StringWriter();
      System.Console.SetOut(output);
      System.Console.SetError(output);
      Directory.SetCurrentDirectory(folder);
      try
      {
        var exitCode = main();
        return new ProgramRun { ExitCode = exitCode, Output = output.ToString() };
      }
      finally
      {
        Directory.SetCurrentDirectory(oldFolder);
        System.Console.SetOut(oldOut);
        System.Console.SetError(oldError);
      }
    }

    /// <summary>
    /// A new empty folder holding the given files, as pairs of relative path and text.
    /// </summary>
    public static string MakeFolder(params string[] pathsAndTexts)
    {
      var folder = Path.Combine(Path.GetTempPath(), "dupfinder-tests", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      for (var i = 0; i + 1 < pathsAndTexts.Length; i += 2)
      {
        var path = Path.Combine(folder, pathsAndTexts[i]);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, pathsAndTexts[i + 1]);
      }
      return folder;
    }
  }
}
