/*
 * Checks that running the program on a solution or project analyzes exactly the compile items
 * MSBuild evaluates. Each test builds a temporary folder with ProgramRun.MakeFolder and runs the
 * program on it with ProgramRun.Run. It then checks the exit code, the console output and the file
 * names in the written report.xml. Cs and Vb give every file the same method body, so each
 * analyzed file is part of a duplicate and shows up in the report. ReportedFiles has to be called
 * right after the run whose report it checks, because later runs in the same folder write to the
 * same report.xml path.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace JetBrains.CommandLine.DupFinder.Tests
{
  /// <summary>
  /// Solution and project sources, read with the machine's MSBuild.
  /// </summary>
  public class SolutionTests
  {
    /// <summary>
    /// These values fill the type slot of each Sln triple; an entry typed SolutionFolder is a
    /// folder entry, so the files under it are never read.
    /// </summary>
    private const string CsProject = "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}";
    private const string VbProject = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
    private const string SolutionFolder = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";

    /// <summary>
    /// A classic, non-SDK project with no globbing: only its two Compile items count, and Three.vb,
    /// a None item, must stay out of the report.
    /// </summary>
    private const string ClassicVb = @"<Project ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <Import Project=""$(MSBuildExtensionsPath)\$(MSBuildToolsVersion)\Microsoft.Common.props"" Condition=""Exists('$(MSBuildExtensionsPath)\$(MSBuildToolsVersion)\Microsoft.Common.props')"" />
  <PropertyGroup><OutputType>Library</OutputType><TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion></PropertyGroup>
  <ItemGroup><Compile Include=""Sub\One.vb"" /><Compile Include=""Sub\Two.vb"" /><None Include=""Other\Three.vb"" /></ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.VisualBasic.targets"" />
</Project>";

    /// <summary>
    /// The Vb body mirrors this method, so C# and VB files are both long enough to be reported.
    /// </summary>
    private static string Cs(string name) =>
      "class " + name + "\n{\n  int M(int a)\n  {\n    int s = 0;\n    for (int i = 0; i < a; i++)\n    {\n      if (i % 3 == 0) s += i * 2; else s -= i;\n" +
      "      while (s > 100) { s = s / 2 - a; }\n    }\n    return s + a * 7;\n  }\n}\n";

    private static string Vb(string name) =>
      "Module " + name + "\n  Function M(a As Integer) As Integer\n    Dim s As Integer = 0\n    For i As Integer = 0 To a\n      If i Mod 3 = 0 Then\n" +
      "        s += i * 2\n      Else\n        s -= i\n      End If\n      While s > 100\n        s = s \\ 2 - a\n      End While\n    Next\n    Return s + a * 7\n  End Function\nEnd Module\n";

    /// <summary>
    /// An SDK project globs every .cs file under its folder unless items remove it; the items
    /// argument is placed inside one ItemGroup.
    /// </summary>
    private static string Sdk(string items = "") =>
      "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup><ItemGroup>" + items + "</ItemGroup></Project>";

    /// <summary>
    /// Takes triples of type, name and path, so 12 arguments give 4 projects with i from 0 to 3;
    /// each project gets a GUID whose last digit is i, and the doubled braces print literal braces.
    /// </summary>
    private static string Sln(params string[] typeNamePath) =>
      "\nMicrosoft Visual Studio Solution File, Format Version 12.00\n# Visual Studio Version 17\n" +
      string.Concat(Enumerable.Range(0, typeNamePath.Length / 3).Select(i =>
        $"Project(\"{typeNamePath[3 * i]}\") = \"{typeNamePath[3 * i + 1]}\", \"{typeNamePath[3 * i + 2]}\", \"{{00000000-0000-0000-0000-00000000000{i}}}\"\nEndProject\n")) +
      "Global\nEndGlobal\n";

    /// <summary>
    /// The files of the report's fragments, relative to the folder, with forward slashes.
    /// </summary>
    private static string[] ReportedFiles(string folder) =>
      XDocument.Load(Path.Combine(folder, "report.xml")).Descendants("FileName").Select(e => e.Value.Replace('\\', '/')).Distinct().OrderBy(f => f).ToArray();

    /// <summary>
    /// Content.cs is removed from Compile and kept only as Content. Cs2 reaches outside its folder
    /// through a relative path and through $(SolutionDir), which resolves only because the project
    /// is loaded from the solution.
    /// </summary>
    [Fact]
    public void SolutionGivesTheCompileItemsOfItsProjects()
    {
      var folder = ProgramRun.MakeFolder(
        "All.sln", Sln(CsProject, "Cs", "Cs\\Cs.csproj", CsProject, "Cs2", "Cs2\\Cs2.csproj", VbProject, "Vb", "Vb\\Vb.vbproj", SolutionFolder, "Docs", "Docs"),
        "Cs/Cs.csproj", Sdk("<Compile Remove=\"Content.cs\" /><Content Include=\"Content.cs\" />"), "Cs/A.cs", Cs("A"), "Cs/Content.cs", Cs("C"),
        "Cs2/Cs2.csproj", Sdk("<Compile Include=\"..\\Cs\\A.cs;$(SolutionDir)Shared\\S.cs\" />"), "Cs2/B.cs", Cs("B"), "Shared/S.cs", Cs("S"),
        "Vb/Vb.vbproj", ClassicVb, "Vb/Sub/One.vb", Vb("One"), "Vb/Sub/Two.vb", Vb("Two"), "Vb/Other/Three.vb", Vb("Three"),
        "Docs/D.cs", Cs("D"));

      var run = ProgramRun.Run(folder, "--o=report.xml", "All.sln");
      Assert.Equal(0, run.ExitCode);
      // The source line names the solution path, not each project.
      Assert.Contains("  from project '" + Path.Combine(folder, "All.sln") + "'.", run.Output);
      // A.cs is in both C# projects and counts once.
      Assert.Contains("5 files found to analyze.", run.Output);
      Assert.DoesNotContain("ERROR", run.Output);
      // D.cs, Content.cs and Three.vb are absent, one for each way of leaving a file out.
      Assert.Equal(new[] { "Cs/A.cs", "Cs2/B.cs", "Shared/S.cs", "Vb/Sub/One.vb", "Vb/Sub/Two.vb" }, ReportedFiles(folder));
    }

    /// <summary>
    /// A project of several target frameworks gives the files of each.
    /// </summary>
    [Fact]
    public void ProjectAloneIsASolutionOfOne()
    {
      // The Remove glob drops N.cs for both frameworks, and the conditional Include adds it back
      // only for net8.0. The union over both frameworks therefore still lists it once.
      var project = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFrameworks>net8.0;net10.0</TargetFrameworks></PropertyGroup><ItemGroup>" +
                    "<Compile Remove=\"N8/**\" /><Compile Include=\"N8/N.cs\" Condition=\"'$(TargetFramework)' == 'net8.0'\" /></ItemGroup></Project>";
      // Other.cs lies outside the project folder, so globbing never picks it up.
      var folder = ProgramRun.MakeFolder("P/P.csproj", project, "P/A.cs", Cs("A"), "P/Deep/B.cs", Cs("B"), "P/N8/N.cs", Cs("N"), "Other.cs", Cs("O"));

      var run = ProgramRun.Run(folder, "--o=report.xml", "P/P.csproj");
      Assert.Equal(0, run.ExitCode);
      Assert.Contains("  from project '" + Path.Combine(folder, "P", "P.csproj") + "'.", run.Output);
      Assert.Contains("3 files found to analyze.", run.Output);
      Assert.Equal(new[] { "P/A.cs", "P/Deep/B.cs", "P/N8/N.cs" }, ReportedFiles(folder));
    }

    [Fact]
    public void PropertiesDecideConditionalItems()
    {
      var folder = ProgramRun.MakeFolder(
        "P.csproj", Sdk("<Compile Remove=\"R.cs;AB.cs\" /><Compile Include=\"R.cs\" Condition=\"'$(Configuration)'=='Release'\" />" +
                        "<Compile Include=\"AB.cs\" Condition=\"'$(A)'=='1' And '$(B)'=='2'\" />"),
        "A.cs", Cs("A"), "R.cs", Cs("R"), "AB.cs", Cs("AB"));

      // With no properties neither condition holds, so only A.cs is analyzed.
      Assert.Contains("1 files found to analyze.", ProgramRun.Run(folder, "--o=report.xml", "P.csproj").Output);

      var release = ProgramRun.Run(folder, "--o=report.xml", "--properties=Configuration=Release", "P.csproj");
      Assert.Contains("2 files found to analyze.", release.Output);
      Assert.Equal(new[] { "A.cs", "R.cs" }, ReportedFiles(folder));

      // A semicolon separates several properties, which makes the And condition true.
      var both = ProgramRun.Run(folder, "--o=report.xml", "--properties=A=1;B=2", "P.csproj");
      Assert.Contains("2 files found to analyze.", both.Output);
      Assert.Equal(new[] { "A.cs", "AB.cs" }, ReportedFiles(folder));
      // With B unset the And fails, so the count goes back to one.
      Assert.Contains("1 files found to analyze.", ProgramRun.Run(folder, "--o=report.xml", "--properties=A=1", "P.csproj").Output);
    }

    [Fact]
    public void ExcludePatternsAreRelativeToTheProjectFolder()
    {
      var folder = ProgramRun.MakeFolder("P/P.csproj", Sdk(), "P/A.cs", Cs("A"), "P/Keep/K.cs", Cs("K"), "P/Gen/B.cs", Cs("B"), "P/D.cs", Cs("D"), "P/Sub/S.cs", Cs("S"));

      var run = ProgramRun.Run(folder, "--o=report.xml", "--exclude=Gen/*.cs;D.cs;Sub", "P/P.csproj");
      Assert.Equal(0, run.ExitCode);
      Assert.Contains("' excluding: Gen/*.cs;D.cs;Sub.", run.Output);
      Assert.Contains("2 files found to analyze.", run.Output);
      Assert.Equal(new[] { "P/A.cs", "P/Keep/K.cs" }, ReportedFiles(folder));
    }

    /// <summary>
    /// A project whose folder is gone, a missing compile item, a project MSBuild can't evaluate and
    /// a solution it can't parse are logged; what can be read still is.
    /// </summary>
    [Fact]
    public void BrokenProjectsAreLoggedAndTheOthersRead()
    {
      // Gone has no folder, and Bad imports a props file that is missing, so MSBuild can't
      // evaluate it. Good lists a Missing.cs that doesn't exist but still globs A.cs and B.cs.
      var folder = ProgramRun.MakeFolder(
        "All.sln", Sln(CsProject, "Gone", "Gone\\Gone.csproj", CsProject, "Bad", "Bad\\Bad.csproj", CsProject, "Good", "Good\\Good.csproj"),
        "Bad/Bad.csproj", "<Project><Import Project=\"missing.props\" /></Project>", "Bad/X.cs", Cs("X"),
        "Good/Good.csproj", Sdk("<Compile Include=\"Missing.cs\" />"), "Good/A.cs", Cs("A"), "Good/B.cs", Cs("B"),
        "Broken.sln", "not a solution");

      var run = ProgramRun.Run(folder, "--o=report.xml", "All.sln");
      // Errors in single projects are only logged; the run still succeeds.
      Assert.Equal(0, run.ExitCode);
      Assert.Contains("Project 'Gone' root directory doesn't exist. Checked path " + Path.Combine(folder, "Gone"), run.Output);
      Assert.Contains("Project 'Bad' can't be loaded from " + Path.Combine(folder, "Bad", "Bad.csproj"), run.Output);
      Assert.Contains("Project item is is not found on path " + Path.Combine(folder, "Good", "Missing.cs"), run.Output);
      Assert.Equal(new[] { "Good/A.cs", "Good/B.cs" }, ReportedFiles(folder));

      var broken = ProgramRun.Run(folder, "--o=report.xml", "Broken.sln");
      // A solution that can't be parsed ends the run with exit code 3 rather than being skipped.
      Assert.Equal(3, broken.ExitCode);
      Assert.Contains("Solution " + Path.Combine(folder, "Broken.sln") + " can't be read", broken.Output);
    }
  }
}
