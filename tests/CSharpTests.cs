using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Application.Components;
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.CommandLine.DupFinder.Library.Cost;
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.VB;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Xunit;

namespace JetBrains.CommandLine.DupFinder.Tests
{
  /// <summary>
  /// A fragment of a report, with the file's text at its offsets.
  /// </summary>
  public sealed class Frag
  {
    public string File { get; set; }
    public string Text { get; set; }
    public int LineStart { get; set; }
    public int LineEnd { get; set; }
  }

  /// <summary>
  /// A run of the program with --o=report.xml and what the report holds.
  /// </summary>
  public sealed class Report
  {
    public string Output { get; set; }
    public XElement Root { get; set; }
    public List<Frag[]> Duplicates { get; set; }

    public static Report Of(string folder, params string[] args)
    {
      var run = ProgramRun.Run(folder, new[] { "--o=report.xml" }.Concat(args).ToArray());
      Assert.True(run.ExitCode == 0, run.Output);
      var root = XDocument.Load(Path.Combine(folder, "report.xml")).Root;
      var duplicates = root.Element("Duplicates").Elements("Duplicate").Select(d => d.Elements("Fragment").Select(f =>
      {
        var file = f.Element("FileName").Value;
        var text = File.ReadAllText(Path.Combine(folder, file));
        int Attribute(string element, string name) => int.Parse(f.Element(element).Attribute(name).Value);
        var start = Attribute("OffsetRange", "Start");
        return new Frag
        {
          File = file, Text = text.Substring(start, Attribute("OffsetRange", "End") - start).Replace("\r\n", "\n"),
          LineStart = Attribute("LineRange", "Start"), LineEnd = Attribute("LineRange", "End")
        };
      }).ToArray()).ToList();
      return new Report { Output = run.Output, Root = root, Duplicates = duplicates };
    }

    /// <summary>
    /// Each duplicate as its fragments' "file: text".
    /// </summary>
    public IEnumerable<string[]> Texts => Duplicates.Select(d => d.Select(f => f.File + ": " + f.Text).ToArray());
  }

  public class CSharpTests
  {
    public const string Body = @"{
      int total = 0;
      foreach (var value in values)
      {
        if (value > 10)
          total += value * 2;
        else
          total -= value;
      }
      Console.WriteLine(""Total: "" + total);
      return total;
    }";

    public static string Class(string name, string members)
    {
      return "using System;\n\nnamespace Demo\n{\n  public class " + name + "\n  {\n" + members + "\n  }\n}\n";
    }

    public static string Method(string name) => "    public int " + name + "(int[] values)\n    " + Body;

    private const string Run = @"var sum = 0;
    for (var i = 0; i < data.Length; i++)
      sum += data[i] * data[i];
    Console.WriteLine(""Sum of squares: "" + sum + "" over "" + data.Length);";

    private const string Third = @"class Third
{
  void A(int[] data)
  {
    Log(""start"");
    " + Run + @"
    Log(""end A"");
  }

  void B(int[] data)
  {
    Log(""begin"");
    " + Run + @"
    Log(""end B"");
  }
}
";

    private const string Alone = "class Alone { int M(int a) { return a * 2; } }";

    /// <summary>
    /// Offsets and lines point at the copies in an LF and in a CRLF file.
    /// </summary>
    [Fact]
    public void SharedBodiesAndRunsOfStatementsAreReported()
    {
      var folder = ProgramRun.MakeFolder("one.cs", Class("First", Method("Compute")), "two.cs", Class("Second", Method("Calculate")).Replace("\n", "\r\n"),
                                         "three.cs", Third, "four.cs", Alone);
      var report = Report.Of(folder, ".");
      Assert.Equal(new[] { new[] { "three.cs: " + Run, "three.cs: " + Run }, new[] { "one.cs: " + Body, "two.cs: " + Body } }, report.Texts);
      Assert.Equal(new[] { 6, 9, 16, 19, 8, 19, 8, 19 }, report.Duplicates.SelectMany(d => d.SelectMany(f => new[] { f.LineStart, f.LineEnd })));

      var costs = report.Root.Descendants("Duplicate").Select(d => int.Parse(d.Attribute("Cost").Value)).ToList();
      var statistics = report.Root.Element("Statistics");
      Assert.Equal(costs.Sum(), int.Parse(statistics.Element("TotalDuplicatesCost").Value));
      Assert.Equal(costs.Sum() * 2, int.Parse(statistics.Element("TotalFragmentsCost").Value));
      Assert.True(int.Parse(statistics.Element("CodebaseCost").Value) > 4 * costs.Max());

      Assert.Empty(Report.Of(ProgramRun.MakeFolder("one.cs", Class("First", Method("Compute")), "four.cs", Alone), ".").Duplicates);

      // Nodes of different kinds with the same tokens hash apart.
      var increments = "    int M(int[] a, bool done)\n    {\n      a[i++] = 10; a[i++] = 20; a[i++] = 30; a[i++] = 40; a[i++] = 50; if (!done) return i;\n    }";
      var other = increments.Replace("i++", "++i").Replace("!done", "done!");
      Assert.Empty(Report.Of(ProgramRun.MakeFolder("one.cs", Class("First", increments), "two.cs", Class("Second", other)), ".").Duplicates);
    }

    [Fact]
    public void DiscardCostDropsCopiesAtOrUnderIt()
    {
      var small = "    int M(int a, int b) { var c = a * b + 3; return c - a / b; }";
      var folder = ProgramRun.MakeFolder("a.cs", Class("A", small), "b.cs", Class("B", small));
      var cost = int.Parse(Report.Of(folder, "--discard-cost=10", ".").Root.Descendants("Duplicate").First().Attribute("Cost").Value);
      Assert.InRange(cost, 11, 70);
      Assert.Equal(cost.ToString(), Report.Of(folder, "--discard-cost=" + (cost - 1), ".").Root.Descendants("Duplicate").Single().Attribute("Cost").Value);
      Assert.Empty(Report.Of(folder, "--discard-cost=" + cost, ".").Duplicates);
      Assert.Empty(Report.Of(folder, ".").Duplicates);
    }

    /// <summary>
    /// Each pair of copies differs in one thing only, in every statement.
    /// </summary>
    [Theory]
    [InlineData("--discard-literals", "Send(\"alpha\", 1); Send(\"beta\", 2); Send(\"gamma\", 3); Send(\"delta\", 4); Send(\"eps\", 5); Send(\"zeta\", 6);",
                "Send(\"one\", 7); Send(\"two\", 8); Send(\"three\", 9); Send(\"four\", 10); Send(\"five\", 11); Send(\"six\", 12);")]
    [InlineData("--discard-local-vars", "var first = Load(); var second = first + 1; var third = second * first; Save(first, second, third); Save(third, first, second); " +
                "foreach (var item in Items()) Save(item, item); try { Load(); } catch (Exception error) { Save(error, error); } Parse(first, out var parsed); Save(parsed, parsed);",
                "var a = Load(); var b = a + 1; var c = b * a; Save(a, b, c); Save(c, a, b); " +
                "foreach (var element in Items()) Save(element, element); try { Load(); } catch (Exception e) { Save(e, e); } Parse(a, out var result); Save(result, result);")]
    [InlineData("--discard-fields", "myCount = myCount + 1; myName = myName + myCount; Save(myName, myCount, myName.Length); Save(myCount, myName);",
                "myTotal = myTotal + 1; myLabel = myLabel + myTotal; Save(myLabel, myTotal, myLabel.Length); Save(myTotal, myLabel);",
                "Changed?.Invoke(this, EventArgs.Empty); Changed?.Invoke(null, EventArgs.Empty); Save(Changed, myCount, Changed == null);")]
    [InlineData("--discard-types", "Alpha item = new Alpha(1, 2); Beta other = new Beta(item, 3); Gamma third = new Gamma(other, item); Save(new Alpha(4, 5), new Beta(third, 6));",
                "One item = new One(1, 2); Two other = new Two(item, 3); Three third = new Three(other, item); Save(new One(4, 5), new Two(third, 6));")]
    [InlineData("--normalize-types", "System.Text.StringBuilder first = new System.Text.StringBuilder(16); System.Collections.Generic.List<int> second = new System.Collections.Generic.List<int>(first.Length); System.Text.StringBuilder third = new System.Text.StringBuilder(second.Count); System.Collections.Generic.List<int> fourth = new System.Collections.Generic.List<int>(third.Length);",
                "StringBuilder first = new StringBuilder(16); List<int> second = new List<int>(first.Length); StringBuilder third = new StringBuilder(second.Count); List<int> fourth = new List<int>(third.Length);")]
    public void HashOptionsMatchCopiesThatDifferInWhatTheyDiscard(string option, string body1, string body2, string eventUse = null)
    {
      string Copy(string name, string fields, string body) => Class(name, "    int " + fields + ";\n    public void Run()\n    {\n      " + body + "\n    }");
      var folder = ProgramRun.MakeFolder("a.cs", Copy("A", "myCount, myName", body1), "b.cs", Copy("B", "myTotal, myLabel", body2));
      Assert.Empty(Report.Of(folder, ".").Duplicates);
      var report = Report.Of(folder, option, ".");
      Assert.Equal(new[] { "a.cs", "b.cs" }, report.Duplicates.First().Select(f => f.File));
      Assert.Contains(body2, report.Duplicates.First()[1].Text);
      if (eventUse == null)
        return;
      // Copies that differ in the name of an event, which is no field, stay apart.
      string Events(string type, string name) => Copy(type, "myCount;\n    public event EventHandler " + name, eventUse.Replace("Changed", name));
      Assert.Empty(Report.Of(ProgramRun.MakeFolder("a.cs", Events("A", "Changed"), "b.cs", Events("B", "Updated")), option, ".").Duplicates);
    }

    [Fact]
    public void GeneratedRegionsAndFilesAreLeftOut()
    {
      var inRegion = Class("A", "    int myA;\n    #region Generated members\n" + Method("M") + "\n    #endregion");
      var outside = Class("B", "    string myB;\n    #region Helpers\n" + Method("M") + "\n    #endregion");
      var folder = ProgramRun.MakeFolder("a.cs", inRegion, "b.cs", outside);
      Assert.Single(Report.Of(folder, ".").Duplicates);
      Assert.Empty(Report.Of(folder, "--exclude-code-regions=generated", ".").Duplicates);
      Assert.Single(Report.Of(folder, "--exclude-code-regions=other;stuff", ".").Duplicates);

      var generated = "// <auto-generated>\n/* This file was made by a tool. */\n" + Class("A", Method("M"));
      folder = ProgramRun.MakeFolder("a.cs", generated, "b.cs", Class("B", Method("M")));
      Assert.Single(Report.Of(folder, ".").Duplicates);
      var skipped = Report.Of(folder, "--exclude-by-comment=AUTO-GENERATED", "--verbosity=verbose", ".");
      Assert.Empty(skipped.Duplicates);
      Assert.Contains(Path.Combine(folder, "a.cs") + ": skipped by beginning comment \"// <auto-generated>", skipped.Output);
    }

    [Fact]
    public void ShowTextWritesEachFragmentsText()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Class("A", Method("M")), "b.cs", Class("B", Method("N")));
      var texts = Report.Of(folder, "--show-text", ".").Root.Descendants("Fragment").Select(f => f.Element("Text")?.Value);
      Assert.Equal(new[] { Body, Body }, texts);
      Assert.Empty(Report.Of(folder, ".").Root.Descendants("Text"));
    }

    [Fact]
    public void StatsPriorityAndCachesHome()
    {
      var folder = ProgramRun.MakeFolder("a.cs", Class("A", Method("M")));
      var caches = Path.Combine(folder, "caches", "home");
      var report = Report.Of(folder, "--show-stats", "--caches-home=" + caches, ".");
      foreach (var line in new[] { "Total time: ", "User time: ", "Peak virtual memory: ", "Peak working set: " })
        Assert.Contains(line, report.Output);
      Assert.Contains("Custom location will be used to store solution caches. Path: " + caches, report.Output);
      Assert.True(Directory.Exists(caches));

      // Run apart, so that the tests' own process keeps its priority.
      var program = Path.Combine(AppContext.BaseDirectory, "dupfinder.dll");
      var start = new ProcessStartInfo("dotnet", $"\"{program}\" --idle-priority --verbosity=verbose --o=r.xml a.cs")
        { WorkingDirectory = folder, RedirectStandardOutput = true, UseShellExecute = false };
      using (var process = Process.Start(start))
      {
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Process priority was set to Idle", output);
      }
    }

    [Fact]
    public void BrokenFilesAreHashedAndUnknownFilesSkipped()
    {
      var broken = Class("A", Method("M") + "\n    int Broken( { return @ 1 }");
      var folder = ProgramRun.MakeFolder("a.cs", broken, "b.cs", Class("B", Method("N")), "notes.txt", "not code");
      var report = Report.Of(folder, ".");
      Assert.Equal(new[] { new[] { "a.cs: " + Body, "b.cs: " + Body } }, report.Texts);
      Assert.Contains(Path.Combine(folder, "notes.txt") + ": unknown language", report.Output);
    }

    internal static LanguageManager Languages()
    {
      var assemblies = new[] { typeof(DupFinderProgram).Assembly, typeof(LanguageManager).Assembly };
      return new LanguageManager(new ComponentCatalogue(assemblies, new[] { typeof(IDuplicatesFinderZone), typeof(IClrPsiLanguageZone) }));
    }

    internal static IFile Parse(PsiLanguageType language, string text)
    {
      return Languages().TryGetService<IDupLanguageService>(language).ParseFile(null, new StringBuffer(text));
    }

    [Fact]
    public void DumpsShowTreesAndDuplicates()
    {
      var text = "class A { int M() { return 42; } }";
      var dump = new StringWriter();
      PsiDumper.DumpPsi(Parse(CSharpLanguage.Instance, text), dump);
      var lines = dump.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
      Assert.StartsWith("> PsiFile ", lines[0]);
      Assert.Equal("ClassDeclaration 18 ClassDeclaration", lines[1]);
      Assert.Contains("      Block 8 Block", lines);
      Assert.Contains("        SyntaxElement`1 5 ReturnStatement", lines);
      Assert.Contains("          TokenElement 1 return", lines);
      Assert.DoesNotContain(lines, l => l.Contains("Whitespace"));

      var path = Path.Combine(ProgramRun.MakeFolder("a.cs", text), "a.cs");
      var source = new SourceFile(FileSystemPath.Parse(path), CSharpLanguage.Instance);
      Fragment At(string part, int cost) => new Fragment(source, new TreeTextRange(new TreeOffset(text.IndexOf(part)), new TreeOffset(text.IndexOf(part) + part.Length)), cost);
      var duplicates = new DuplicatesCollection(new[] { new DuplicateInfo(new[] { At("return 42;", 4), At("int M()", 5) }) });
      dump = new StringWriter();
      duplicates.DebugDump(dump);
      Assert.Equal("****** Duplicate cost=5\n<<int M()>>\n------\n<<return 42;>>\n------\n", dump.ToString().Replace("\r\n", "\n"));
    }

    internal sealed class Recorder : ILogger
    {
      public List<string> Messages { get; } = new List<string>();
      public bool IsEnabled(LoggingLevel level) => true;
      public void Log(LogEvent logEvent) => Messages.Add(logEvent.Message);
    }

    internal static List<string> Copies(PsiLanguageType language, string text, int discardCost, Recorder log = null)
    {
      var file = Parse(language, text);
      var hasher = new DupHasher(new StdHashFunction(new StdHashSettings()), new StdHashFunction(new StdHashSettings { ChildHashMultiplier = 5 }),
                                 StructuralCostFunction.Instance, discardCost, new List<string>(), log ?? new Recorder());
      var result = hasher.GetFileHash(new SourceFile(FileSystemPath.Parse("/a.cs"), language), file);
      return result.Fragments.OnlyManyValues.SelectMany(f => f).Select(f => text.Substring(f.Range.StartOffset.Offset, f.Range.Length)).ToList();
    }

    /// <summary>
    /// Windows run from two children to one less than all, at every start; a block with more than
    /// 512 children is reported and its windows capped.
    /// </summary>
    [Fact]
    public void BlocksGiveWindowsOfConsecutiveStatements()
    {
      var copies = Copies(CSharpLanguage.Instance, "class C { void A() { a(1); b(2); c(3); d(4); } void B() { a(1); b(2); c(3); d(4); } }", 0);
      foreach (var window in new[] { "a(1); b(2);", "b(2); c(3);", "c(3); d(4);", "a(1); b(2); c(3);", "b(2); c(3); d(4);" })
        Assert.Equal(2, copies.Count(c => c == window));
      Assert.DoesNotContain("a(1); b(2); c(3); d(4);", copies);

      var log = new Recorder();
      Copies(CSharpLanguage.Instance, "class C { void A() { " + string.Concat(Enumerable.Repeat("a(1); ", 513)) + "} }", 5000, log);
      Assert.Contains(log.Messages, m => m.StartsWith("Too many consecutive statements were found in /a.cs"));
    }

    /// <summary>
    /// Copies of one group in one file that overlap or touch a costlier or earlier one are dropped.
    /// </summary>
    [Fact]
    public void OverlappingAndTouchingCopiesInAFileAreDropped()
    {
      const string statement = "Console.WriteLine(values[0] + values[1] * values[2]);";
      string Repeated(string separator) => Class("A", "    void M(int[] values)\n    {\n      " + string.Join(separator, Enumerable.Repeat(statement, 4)) + "\n    }");
      var pair = statement + "\n      " + statement;
      var folder = ProgramRun.MakeFolder("a.cs", Repeated("\n      "));
      Assert.Equal(new[] { new[] { "a.cs: " + pair, "a.cs: " + pair } }, Report.Of(folder, ".").Texts);
      Assert.Empty(Report.Of(ProgramRun.MakeFolder("a.cs", Repeated("")), ".").Duplicates);
    }

    /// <summary>
    /// Costlier duplicates claim their text first; fragments are regrouped by the comparer and
    /// groups of one are dropped.
    /// </summary>
    [Fact]
    public void ApplyPredicateRegroupsAndLetsCostlierCopiesClaimTheirText()
    {
      var source = new SourceFile(FileSystemPath.Parse("/a.cs"), CSharpLanguage.Instance);
      Fragment At(int start, int end, int cost) => new Fragment(source, new TreeTextRange(new TreeOffset(start), new TreeOffset(end)), cost);
      var duplicates = new DuplicatesCollection(new[]
      {
        new DuplicateInfo(new[] { At(105, 125, 5), At(150, 170, 5), At(400, 410, 5), At(500, 510, 5), At(300, 320, 5) }),
        new DuplicateInfo(new[] { At(100, 110, 9), At(200, 210, 9), At(300, 303, 9) })
      });
      var regrouped = duplicates.ApplyPredicate(new ByLength()).ToList();
      Assert.Equal(new[] { "100-110,200-210", "150-170,300-320", "400-410,500-510" },
                   regrouped.Select(d => string.Join(",", d.Select(f => f.Range.StartOffset + "-" + f.Range.EndOffset))));
    }

    private sealed class ByLength : IEqualityComparer<Fragment>
    {
      public bool Equals(Fragment x, Fragment y) => x.Range.Length == y.Range.Length;
      public int GetHashCode(Fragment f) => f.Range.Length;
    }

    /// <summary>
    /// The two blocks share the first hash but not the second, so they are no copies.
    /// </summary>
    [Fact]
    public void CopiesOfOneFirstHashAreSplitByTheSecond()
    {
      var text = "class C { void A() { f(131, (160)); } void B() { f(145, (76)); } }";
      var blocks = new List<IBlock>();
      new RecursiveElementProcessor<IBlock>(blocks.Add).Process(Parse(CSharpLanguage.Instance, text));
      var service = LanguageManager.Instance.TryGetService<IDupLanguageService>(CSharpLanguage.Instance);
      int Hash(int multiplier, ITreeNode node) => new StdHashFunction(new StdHashSettings { ChildHashMultiplier = multiplier }).GetHash(service, node);
      Assert.Equal(Hash(31, blocks[0]), Hash(31, blocks[1]));
      Assert.NotEqual(Hash(5, blocks[0]), Hash(5, blocks[1]));
      Assert.Empty(Report.Of(ProgramRun.MakeFolder("a.cs", text), "--discard-cost=5", ".").Duplicates);
      Assert.Single(Report.Of(ProgramRun.MakeFolder("a.cs", text.Replace("145, (76)", "131, (160)")), "--discard-cost=5", ".").Duplicates);
    }

    [Fact]
    public void TreeLeavesGiveBackTheText()
    {
      var csharp = "// head\n/// <summary>x</summary>\nusing System;\nclass A\n{\n  #region R\n  int M() { var s = \"a\"; /* c */ return @ 1; }\n#if NO\n  disabled\n#endif\n  #endregion\n}\n";
      var vb = "' head\n''' <summary>x</summary>\nImports System\nClass A\n#Region \"R\"\n  Function M() As Integer\n    Return 1 ' c\n  End Function\n#End Region\nEnd Class\n";
      foreach (var (language, text) in new[] { (CSharpLanguage.Instance, csharp), ((PsiLanguageType) VBLanguage.Instance, vb) })
        foreach (var lineEnd in new[] { "\n", "\r\n" })
        {
          var source = text.Replace("\n", lineEnd);
          var file = Parse(language, source);
          Assert.Equal(source, Leaves(file));
          Assert.Equal(source.Length, file.GetTextLength());
        }
    }

    private static string Leaves(ITreeNode node)
    {
      if (node.FirstChild == null)
        return node.GetText();
      var text = "";
      for (var child = node.FirstChild; child != null; child = child.NextSibling)
        text += Leaves(child);
      return text;
    }
  }
}
