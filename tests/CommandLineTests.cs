/*
 * Runs the program end to end through ProgramRun and checks exit codes and console text for help,
 * version, bad command lines, config files, output and input problems, source collection and
 * verbosity. Each test makes a fresh folder with ProgramRun.MakeFolder, and relative paths such as
 * a.cs, r.xml and options.xml resolve inside that folder. Exit code 0 means a completed run, 1 a
 * bad command line or an unusable output or config, and 3 an empty input set.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.CommandLine.DupFinder.Environment;
using Xunit;

namespace JetBrains.CommandLine.DupFinder.Tests
{
  public class CommandLineTests
  {
    private const string Source = "class A { void M() { int x = 1; x++; } }";

    [Fact]
    public void HelpListsEveryOptionAndVersionPrintsTheProduct()
    {
      var folder = ProgramRun.MakeFolder();
      // The long and the short key must give the same help text and the same exit code.
      foreach (var key in new[] { "--help", "-h" })
      {
        var help = ProgramRun.Run(folder, key);
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Usage: dupfinder.sh [options] source", help.Output);
        Assert.Contains("--discard-cost=VALUE : Complexity threshold", help.Output);
        Assert.Contains("(default: 70)", help.Output);
        Assert.Contains("--output (-o)=VALUE", help.Output);
        Assert.Contains("--config-create=FILE", help.Output);
        Assert.Contains("Example:", help.Output);
      }

      // --version exits with 0 and prints the product name together with its version.
      var version = ProgramRun.Run(folder, "--version");
      Assert.Equal(0, version.ExitCode);
      Assert.Contains("Duplicates Finder 8.2.1000.4527", version.Output);
    }

    [Fact]
    public void WrongCommandLinesEndWithOne()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source);
      // With no arguments there is no source, which is reported together with the usage and a
      // pointer to --help.
      var noSource = ProgramRun.Run(folder);
      Assert.Equal(1, noSource.ExitCode);
      Assert.Contains("Solution file or other input files are not specified", noSource.Output);
      Assert.Contains("Usage:", noSource.Output);
      Assert.Contains("Show help: dupfinder.sh --help", noSource.Output);

      var unknown = ProgramRun.Run(folder, "--no-such-option", "a.cs");
      Assert.Equal(1, unknown.ExitCode);
      Assert.Contains("Unknown option: no-such-option", unknown.Output);

      var badValue = ProgramRun.Run(folder, "--discard-cost=abc", "a.cs");
      Assert.Equal(1, badValue.ExitCode);
      Assert.Contains("Invalid value 'abc' of option discard-cost", badValue.Output);

      // An option that takes a value fails when it is given as a bare flag, even though a valid
      // source follows it.
      var flagWithoutValue = ProgramRun.Run(folder, "--discard-cost", "a.cs");
      Assert.Equal(1, flagWithoutValue.ExitCode);
    }

    /// <summary>
    /// The written config shows how each option bound: ints, flags alone and with a value, enums,
    /// lists split at ';' that add up over repeats, and short keys.
    /// </summary>
    [Fact]
    public void ConfigCreateWritesTheBoundOptionsAndConfigReadsThemBack()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source);
      // --discard-cost is given twice and the later value, 12, is kept; -e and --exclude both feed
      // ExcludeFiles, where the ';' list x.cs;y.cs and z.cs add up to three entries.
      var create = ProgramRun.Run(folder, "--config-create=options.xml", "--discard-cost=5", "--discard-cost=12", "--discard-literals", "--discard-types=false",
                                  "--verbosity=warn", "-e=x.cs;y.cs", "--exclude=z.cs", "-o=out.xml");
      Assert.Equal(0, create.ExitCode);
      var options = XDocument.Load(Path.Combine(folder, "options.xml")).Root;
      Assert.Equal("DupFinderOptions", options.Name.LocalName);
      Assert.Equal("12", options.Element("DiscardCost").Value);
      Assert.Equal("true", options.Element("DiscardLiterals").Value);
      Assert.Equal("false", options.Element("DiscardTypes").Value);
      // The verbosity is written in upper case, though it was given as warn.
      Assert.Equal("WARN", options.Element("Verbosity").Value);
      Assert.Equal("out.xml", options.Element("OutputFile").Value);
      Assert.Equal(new[] { "x.cs", "y.cs", "z.cs" }, options.Element("ExcludeFiles").Elements().Select(e => e.Value));
      // Creating a config does not run the analysis, so out.xml is not written yet.
      Assert.False(File.Exists(Path.Combine(folder, "out.xml")));

      // The command line goes over the file: the report goes to the file's output, at the verbosity given here.
      var run = ProgramRun.Run(folder, "--config=options.xml", "--verbosity=info", "a.cs");
      Assert.Equal(0, run.ExitCode);
      Assert.Contains("files found to analyze", run.Output);
      Assert.True(File.Exists(Path.Combine(folder, "out.xml")));

      // A config path that doesn't exist is treated as a command line error.
      var missing = ProgramRun.Run(folder, "--config=missing.xml", "a.cs");
      Assert.Equal(1, missing.ExitCode);
    }

    [Fact]
    public void UnwritableOutputAndEmptyInputEndEarly()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source);
      // The output path is checked before any file is collected, so the run ends with 1 before the
      // collecting message appears.
      var unwritable = ProgramRun.Run(folder, "--o=/no/such/dir/r.xml", "a.cs");
      Assert.Equal(1, unwritable.ExitCode);
      Assert.DoesNotContain("Collecting files", unwritable.Output);

      // The mask matches no file in a folder that holds only a.cs, which gives the separate exit
      // code 3.
      var empty = ProgramRun.Run(folder, "--o=r.xml", "**/*.vb");
      Assert.Equal(3, empty.ExitCode);
      Assert.Contains("Empty input file set. Terminating", empty.Output);
    }

    /// <summary>
    /// A file, a folder, masks with forward slashes and with a root before the first backslash, and
    /// exclude patterns relative to each root.
    /// </summary>
    [Fact]
    public void SourcesAreCollectedFromFilesFoldersAndMasks()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source, "src/b.cs", Source, "src/deep/c.cs", Source, "src/deep/skip.cs", Source, "lib/d.cs", Source);

      // Three kinds of source are given: a file, a folder, and a mask whose part before the first
      // backslash, src, becomes its root. The exclude pattern applies under every root, which
      // leaves a.cs, lib/d.cs, src/b.cs and src/deep/c.cs as the four files.
      var run = ProgramRun.Run(folder, "--o=r.xml", "--exclude=**/skip.cs", "a.cs", "lib", "src\\**\\*.cs");
      Assert.Equal(0, run.ExitCode);
      Assert.Contains("Collecting files to analyze:", run.Output);
      Assert.Contains("  at location '" + Path.Combine(folder, "a.cs") + "'.", run.Output);
      Assert.Contains("  form folder '" + Path.Combine(folder, "lib") + "' excluding: **/skip.cs.", run.Output);
      // The mask is printed without its root, as **\*.cs.
      Assert.Contains("applying mask: **\\*.cs excluding: **/skip.cs.", run.Output);
      Assert.Contains("4 files found to analyze.", run.Output);
      var statistics = XDocument.Load(Path.Combine(folder, "r.xml")).Root.Element("Statistics");
      Assert.True(int.Parse(statistics.Element("CodebaseCost").Value) > 0);

      // Without --o the report is still written, and its path is printed on the console.
      var mask = ProgramRun.Run(folder, "**/*.cs");
      Assert.Equal(0, mask.ExitCode);
      Assert.Contains("5 files found to analyze.", mask.Output);
      // 33 is the length of the prefix "Duplicates report was written to ", so the substring is
      // the path, which is then unquoted.
      var report = mask.Output.Split('\n').Single(l => l.StartsWith("Duplicates report was written to ")).Substring(33).Trim().Trim('"');
      Assert.Equal("DuplicatesReport", XDocument.Load(report).Root.Name.LocalName);

      // The collected files are sorted, so the order of the inputs does not change the run.
      var cased = ProgramRun.MakeFolder("a.cs", Source, "A.cs", Source);
      // The verbose listing numbers the files from 0, and A.cs comes first although it is given
      // second.
      var sorted = ProgramRun.Run(cased, "--o=r.xml", "--verbosity=VERBOSE", "a.cs", "A.cs");
      Assert.Contains("0 " + Path.Combine(cased, "A.cs") + " (", sorted.Output);
    }

    [Fact]
    public void VerbosityAndDebugSetWhatTheConsoleShows()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source);
      // At the default verbosity the scan message is hidden; VERBOSE shows it, and ERROR hides
      // even the file count.
      Assert.DoesNotContain("Scanning file system", ProgramRun.Run(folder, "--o=r.xml", "a.cs").Output);
      Assert.Contains("Scanning file system", ProgramRun.Run(folder, "--o=r.xml", "--verbosity=VERBOSE", "a.cs").Output);
      Assert.DoesNotContain("files found", ProgramRun.Run(folder, "--o=r.xml", "--verbosity=ERROR", "a.cs").Output);
      // --debug turns on verbose output even over an explicit ERROR.
      var debug = ProgramRun.Run(folder, "--o=r.xml", "--verbosity=ERROR", "--debug", "a.cs").Output;
      Assert.Contains("Enabled verbose output", debug);
      Assert.Contains("Scanning file system", debug);
    }

    [Fact]
    public void OutsideHostEntryRunsWithTheHostsProductInfo()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Source);
      // Main can be called with a host's assembly, host info and product info in place of the
      // program's own, and the report's ToolsVersion then comes from that product info.
      var productInfo = new HostProduct();
      var run = ProgramRun.Run(folder, () => DupFinderProgram.Main(typeof(DupFinderProgram).Assembly, new HostInfo("host"), productInfo, new[] { "--o=r.xml", "a.cs" }));
      Assert.Equal(0, run.ExitCode);
      Assert.Equal("9.9.9", XDocument.Load(Path.Combine(folder, "r.xml")).Root.Attribute("ToolsVersion").Value);
    }

    /// <summary>
    /// Overrides only the name and the version; the version is what the report's ToolsVersion
    /// shows.
    /// </summary>
    private class HostProduct : DupFinderProductInfo
    {
      public override string ProductPresentableName => "Host";
      public override Util.JetSemanticVersion Version => Util.JetSemanticVersion.Parse("9.9.9");
    }
  }
}
