/*
 * Emits the XML of a duplicates report: a root element carrying the tool version, a Statistics
 * block, then one Duplicate element per duplicate holding its Fragment elements. Each fragment
 * records its file path, offset range, one-based line range and, optionally, its text. Elements
 * are opened with PushElement inside using blocks, so the XML nesting follows the block structure.
 */
using System.Globalization;
using System.Linq;
using System.Xml;

using JetBrains.CommandLine.DupFinder.Library.Util;

using JetBrains.Annotations;
using JetBrains.DocumentModel.Impl;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Reports
{
  public class XmlReportWriter
  {
    private readonly FileSystemPath myFilesRelativeTo;
    private readonly JetSemanticVersion myToolVersion;

    private readonly XmlDuplicatesReport myReport;
    private readonly XmlWriter myWriter;

    public XmlReportWriter([NotNull] XmlWriter writer, [NotNull] XmlDuplicatesReport report,
      [CanBeNull] FileSystemPath filesRelativeTo, [NotNull] JetSemanticVersion toolVersion)
    {
      myWriter = writer;
      myFilesRelativeTo = filesRelativeTo;
      myToolVersion = toolVersion;
      myReport = report;
    }

    public void WriteRoot([NotNull] DupFinderResult dups)
    {
      using (myWriter.PushElement("DuplicatesReport"))
      {
        myWriter.WriteAttributeString("ToolsVersion", myToolVersion.ToString());

        WriteStatistics(dups);

        using (myWriter.PushElement("Duplicates"))
        {
          dups.Duplicates.ForEach(WriteDuplicate);
        }
      }
    }

    private void WriteStatistics(DupFinderResult dups)
    {
      using (myWriter.PushElement("Statistics"))
      {
        // Statistics use the invariant culture, so these numbers do not vary with the machine's
        // locale.
        myWriter.WriteElementString("CodebaseCost", dups.TotalCost.ToString(CultureInfo.InvariantCulture));

        // TotalDuplicatesCost sums each duplicate's own cost, while TotalFragmentsCost sums the
        // cost of every fragment inside every duplicate, counting each fragment separately.
        var totalDuplicatesCost = dups.Duplicates.Sum(x => x.Cost);
        myWriter.WriteElementString("TotalDuplicatesCost", totalDuplicatesCost.ToString(CultureInfo.InvariantCulture));

        var totalFragmentsCost = dups.Duplicates.SelectMany(x => x).Sum(x => x.Cost);
        myWriter.WriteElementString("TotalFragmentsCost", totalFragmentsCost.ToString(CultureInfo.InvariantCulture));
      }
    }

    private void WriteDuplicate([NotNull] DuplicateInfo dup)
    {
      using (myWriter.PushElement("Duplicate"))
      {
        myWriter.WriteAttributeString("Cost", dup.Cost.ToString(CultureInfo.InvariantCulture));

        foreach (var fragment in dup)
          WriteFragment(fragment);
      }
    }

    private void WriteFragment([NotNull] Fragment fragment)
    {
      using (myWriter.PushElement("Fragment"))
      {
        // Without a base folder the absolute path is written; otherwise the path is written
        // relative to that folder.
        var relativePath = myFilesRelativeTo == null 
          ? fragment.Source.Location.FullPath 
          : fragment.Source.Location.ConvertToRelativePath(myFilesRelativeTo).ToString();
        myWriter.WriteElementString("FileName", relativePath);
        
        WriteOffsetRange(fragment.Range);
        WriteLineRange(fragment.Source, fragment.Range);

        // Text is read from the file content only when the report asks for it.
        if (myReport.IncludeFragmentText)
          myWriter.WriteElementString("Text", fragment.Text());
      }
    }

    private void WriteLineRange(SourceFile source, TreeTextRange range)
    {
      var lineIndex = source.GetLineIndex();
      using (myWriter.PushElement("LineRange"))
      {
        // Line numbers from the line index are zero-based, so one is added; an offset on the first
        // line is written as 1.
        myWriter.WriteAttributeString("Start", (lineIndex.GetLineColByOffset(range.StartOffset.Offset).Line + 1).ToString());
        myWriter.WriteAttributeString("End", (lineIndex.GetLineColByOffset(range.EndOffset.Offset).Line + 1).ToString());
      }
    }
    
    private void WriteOffsetRange(TreeTextRange range)
    {
      using (myWriter.PushElement("OffsetRange"))
      {
         myWriter.WriteAttributeString("Start", range.StartOffset.Offset.ToString());
        myWriter.WriteAttributeString("End", range.EndOffset.Offset.ToString());
      }
    }
  }
}
