/*
 * Holds DupFinder options in a form that can be read both from XML, under the type name
 * DupFinderOptions, and from command-line switches. Each property carries its XML element or array
 * name, and most also carry an Option key, description and default. The constructor supplies the
 * starting values, so members absent from the input keep them.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
    [XmlType("DupFinderOptions")]
    public class DupFinderSettingsData
    {
        /// <summary>
        /// Used both as the Option default and in the constructor, so the command line and XML
        /// deserialization both start from a discard cost of 70.
        /// </summary>
        const int DISCARD_COST_DEFAULT = 70;

        [XmlElement("Debug")]
        [Option(Key = "debug", ShortKey = "d", Description = "Show debugging messages")]
        public bool Debug { get; set; }

        /// <summary>
        /// EnumConverter lets a level name given as text, such as VERBOSE, be converted to the
        /// LoggingLevel value.
        /// </summary>
        [XmlElement("Verbosity")]
        [TypeConverter(typeof(EnumConverter))]
        [Option(Key = "verbosity", Description = "Display this amount of information in the log [OFF, FATAL, ERROR, WARN, INFO, VERBOSE, TRACE]", DefaultValue = LoggingLevel.INFO)]        
        public LoggingLevel Verbosity { get; set; }

        [XmlElement("DiscardCost")]
        [Option(Key = "discard-cost", Description = "Complexity threshold for duplicate fragments. Code fragments with lower complexity are discarded", DefaultValue = DISCARD_COST_DEFAULT)]
        public int DiscardCost { get; set; }

        [XmlElement("DiscardFieldsName")]
        [Option(Key = "discard-fields", Description = "Discard similar fields with different names", DefaultValue = false)]
        public bool DiscardFieldsName { get; set; }

        [XmlElement("DiscardLiterals")]
        [Option(Key = "discard-literals", Description = "Discard similar lines of code with different literals", DefaultValue = false)]
        public bool DiscardLiterals { get; set; }

        [XmlElement("DiscardLocalVariablesName")]
        [Option(Key = "discard-local-vars", Description = "Discard similar local variables with different name", DefaultValue = false)]
        public bool DiscardLocalVariablesName { get; set; }

        [XmlElement("DiscardTypes")]
        [Option(Key = "discard-types", Description = "Discard similar types with different names", DefaultValue = false)]
        public bool DiscardTypes { get; set; }

        [XmlElement("IdlePriority")]
        [Option(Key = "idle-priority", Description = "Set process priority to idle")]
        public bool IdlePriority { get; set; }

        /// <summary>
        /// The substring arrays and Properties are serialized as an XmlArray with one child element
        /// per entry, named by XmlArrayItem. The constructor starts them empty rather than null.
        /// </summary>
        [XmlArray]
        [XmlArrayItem( "Substring" )]
        [Option(Key = "exclude-by-comment", Description = "Semicolon-delimited keywords to exclude files that contain the keyword in a file's opening comments")]
        public string[] ExcludeFilesByStartingCommentSubstring { get; set; }

        [XmlArray]
        [XmlArrayItem( "Substring" )]
        [Option(Key = "exclude-code-regions", Description = "Semicolon-delimited keywords that exclude regions that contain the keyword in the message substring. (e.g. \"generated code\" will exclude regions containing \"Windows Form Designer generated code\"")]
        public string[] ExcludeCodeRegionsByNameSubstring { get; set; }

        /// <summary>
        /// Unlike its neighbours, InputFiles has no Option attribute, so this class gives it no
        /// command-line key; with no input it stays null.
        /// </summary>
        [XmlArray]
        [XmlArrayItem( "Pattern" )]
        public string[] InputFiles { get; set; }

        [XmlArray]
        [XmlArrayItem( "Pattern" )]
        [Option(Key = "exclude", ShortKey = "e", Description = "Exclude files by pattern")]
        public string[] ExcludeFiles { get; set; }

        /// <summary>
        /// Each entry is one MSBuild property string, and this class keeps the entries as raw
        /// strings.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Properties")]
        [Option(Key = "properties", Description = "MSBuild properties")]
        public string[] Properties { get; set; }

        [XmlElement("NormalizeTypes")]
        [Option(Key = "normalize-types", Description = "Normalize type names to the last subtype (default: False)", DefaultValue = false)]
        public bool NormalizeTypes { get; set; }

        [XmlElement( "OutputFile" )]
        [Option(Key = "output", ShortKey = "o", Description = "Write duplicates report to the specified file")]
        public string OutputFile { get; set; }

        [XmlElement( "CachesHomeDirectory" )]
        [Option(Key = "caches-home", Description = "Path to the directory where produced caches will be stored")]
        public string CachesHomeDirectory { get; set; }

        [XmlElement("ShowStats")]
        [Option(Key = "show-stats", Description = "Show resources usage statistics (CPU and memory)")]
        public bool ShowStats { get; set; }

        [XmlElement( "ShowText" )]
        [Option(Key = "show-text", Description = "Show duplicates text in report")]
        public bool ShowText { get; set; }

        /// <summary>
        /// XmlIgnore keeps the help and version switches out of the XML form, so they exist here
        /// only as command-line options.
        /// </summary>
        [XmlIgnore]
        [Option(Key = "help", ShortKey = "h", Description = "Show help and exit")]
        public bool ShowHelp { get; set; }
        
        [XmlIgnore]
        [Option(Key = "version", ShortKey = "v", Description = "Show tool version and exit")]
        public bool ShowVersion { get; set; }

        /// <summary>
        /// Only these five members get explicit starting values. The booleans start false, and
        /// InputFiles, ExcludeFiles, OutputFile and CachesHomeDirectory start null.
        /// </summary>
        public DupFinderSettingsData()
        {
            ExcludeCodeRegionsByNameSubstring = EmptyArray<string>.Instance;
            ExcludeFilesByStartingCommentSubstring = EmptyArray<string>.Instance;
            Properties = EmptyArray<string>.Instance;
            DiscardCost = DISCARD_COST_DEFAULT;
            Verbosity = LoggingLevel.INFO;
        }
    }
}
