/*
 * Writes duplicate-search results as an indented XML document to a TextWriter. Element layout is
 * delegated to XmlReportWriter, which reads IncludeFragmentText back from this object to decide
 * whether to emit fragment source text.
 */
using System.IO;
using System.Text;
using System.Xml;

using JetBrains.CommandLine.DupFinder.Library.Reports;
using JetBrains.CommandLine.DupFinder.Library.Util;

using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Reports
{
  public class XmlDuplicatesReport
  {
    public bool IncludeFragmentText { get; set; }

    public void GenerateReport([NotNull] DupFinderResult dups, [NotNull] TextWriter output,
      [NotNull] JetSemanticVersion toolVersion, [CanBeNull] FileSystemPath baseFolder)
    {
      // Character checking is off, so fragment text containing characters not valid in XML does
      // not make the writer throw.
      var xmlWriterSettings = new XmlWriterSettings
      {
        Indent = true,
        IndentChars = "  ",
        Encoding = Encoding.UTF8,
        CheckCharacters = false,
      };

      // Disposing the XmlWriter at the end of the block flushes the report into output.
      using (var xmlWriter = XmlWriter.Create(output, xmlWriterSettings))
      {
        var reportWriter = new XmlReportWriter(xmlWriter, this, baseFolder, toolVersion);
        reportWriter.WriteRoot(dups);
      }
    }
  }
}
