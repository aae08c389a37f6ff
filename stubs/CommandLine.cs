// Stand-in for the outside platform: the command line, option binding to a settings type, the XML
// config file, help and version, console output and report file helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using JetBrains.Application.Hosting;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;
using JetBrains.Util.Console;

namespace JetBrains.Util.Console
{
  public static class OutputUtil
  {
    public static void WriteLineOutput(string format, params object[] args)
    {
      System.Console.Out.WriteLine(args.Length == 0 ? format : string.Format(format, args));
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options
{
  /// <summary>
  /// Binds a settings property to a command-line key.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class OptionAttribute : Attribute
  {
    public string Key { get; set; }
    public string ShortKey { get; set; }
    public string Description { get; set; }
    public object DefaultValue { get; set; }
  }

  public static class OptionsUtils
  {
    /// <summary>
    /// The path made absolute against the folder; the empty path when the text is not a path, as a
    /// mask with wildcards is not.
    /// </summary>
    public static FileSystemPath ToAbsolute(FileSystemPath folder, string path)
    {
      if (StringUtil.IsEmpty(path) || path.IndexOfAny(ourInvalidPathChars) >= 0)
        return FileSystemPath.Empty;
      var normalized = FileSystemPath.Normalize(path);
      return Path.IsPathRooted(normalized) ? FileSystemPath.TryParse(normalized) : FileSystemPath.TryParse(Path.Combine(folder.FullPath, normalized));
    }

    private static readonly char[] ourInvalidPathChars = { '*', '?', '<', '>', '|', '"' };
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util
{
  public enum ParseCommandLineResult
  {
    /// <summary>The program goes on to its run.</summary>
    Continue,
    /// <summary>The command line did all the work, as help or version do.</summary>
    Success,
    /// <summary>The command line is wrong.</summary>
    Error
  }

  public interface ICommandLine
  {
    FileSystemPath StartupDirectory { get; }

    /// <summary>
    /// The arguments that are not options, in their order.
    /// </summary>
    IList<string> NonKeyedParameters { get; }

    /// <summary>
    /// The options in their order, as key (without dashes) and value; a key alone has the value
    /// null.
    /// </summary>
    IList<KeyValuePair<string, string>> KeyedParameters { get; }

    bool IsKeyDefined(string key, bool ignoreCase);
  }

  /// <summary>
  /// "--key=value", "-k=value" and "--key" alone are options; every other argument is a source.
  /// </summary>
  public class CommandLine : ICommandLine
  {
    public CommandLine(string[] args, FileSystemPath startupDirectory)
    {
      StartupDirectory = startupDirectory;
      foreach (var arg in args)
      {
        if (arg.Length > 1 && arg[0] == '-')
        {
          var text = arg.StartsWith("--") ? arg.Substring(2) : arg.Substring(1);
          var equals = text.IndexOf('=');
          KeyedParameters.Add(equals < 0
            ? new KeyValuePair<string, string>(text, null)
            : new KeyValuePair<string, string>(text.Substring(0, equals), text.Substring(equals + 1)));
        }
        else
        {
          NonKeyedParameters.Add(arg);
        }
      }
    }

    public FileSystemPath StartupDirectory { get; }
    public IList<string> NonKeyedParameters { get; } = new List<string>();
    public IList<KeyValuePair<string, string>> KeyedParameters { get; } = new List<KeyValuePair<string, string>>();

    public bool IsKeyDefined(string key, bool ignoreCase)
    {
      var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      return KeyedParameters.Any(p => string.Equals(p.Key, key, comparison));
    }
  }

  public interface IProductCommandLineArguments<out TSettings>
  {
    TSettings SettingsRaw { get; }
    ParseCommandLineResult CommandLineResult { get; }
  }

  /// <summary>
  /// Parses the command line into the settings when created: "--config=FILE" loads them from XML
  /// first, then each option binds to the property whose key or short key it names (string arrays
  /// take ';'-separated values and may repeat), then help or version end the work, then the
  /// product's own processing, then "--config-create=FILE" writes the settings as XML and ends the
  /// work.
  /// </summary>
  public abstract class ProductCommandLineArguments<TSettings> : IProductCommandLineArguments<TSettings> where TSettings : class, new()
  {
    private const string ConfigKey = "config";
    private const string ConfigCreateKey = "config-create";

    private readonly IHostProductInfo myHostProductInfo;

    protected ProductCommandLineArguments(IToolLogger logger, IHostProductInfo hostProductInfo, ICommandLine commandLine)
    {
      Logger = logger;
      myHostProductInfo = hostProductInfo;
      CommandLineResult = Parse(commandLine);
    }

    protected IToolLogger Logger { get; }

    public TSettings SettingsRaw { get; private set; }

    public ParseCommandLineResult CommandLineResult { get; }

    public virtual LoggingLevel? Verbosity => null;

    protected abstract ParseCommandLineResult ProcessSettings(ICommandLine commandLine);

    protected abstract bool IsShowHelp();

    protected abstract bool IsShowVersion();

    /// <summary>
    /// Lists every option with its key, short key, description and default, and the config
    /// options.
    /// </summary>
    protected virtual void ShowHelp()
    {
      OutputUtil.WriteLineOutput("Options:");
      foreach (var (property, option) in Options())
      {
        var keys = "--" + option.Key + (option.ShortKey != null ? " (-" + option.ShortKey + ")" : "");
        var type = property.PropertyType == typeof(bool) ? "" : property.PropertyType.IsArray ? "=VALUE[;VALUE...]" : "=VALUE";
        var defaultValue = option.DefaultValue != null ? " (default: " + option.DefaultValue + ")" : "";
        OutputUtil.WriteLineOutput("  {0}{1} : {2}{3}", keys, type, option.Description, defaultValue);
      }
      OutputUtil.WriteLineOutput("  --{0}=FILE : Read the options from an XML file; options on the command line override it", ConfigKey);
      OutputUtil.WriteLineOutput("  --{0}=FILE : Write the options given to an XML file and exit", ConfigCreateKey);
    }

    protected virtual void ShowVersion()
    {
      OutputUtil.WriteLineOutput("{0} {1}", myHostProductInfo.ProductPresentableName, myHostProductInfo.Version);
    }

    private ParseCommandLineResult Parse(ICommandLine commandLine)
    {
      SettingsRaw = new TSettings();
      var serializer = new XmlSerializer(typeof(TSettings));
      var config = commandLine.KeyedParameters.LastOrDefault(p => p.Key == ConfigKey);
      if (config.Key != null)
      {
        var configPath = OptionsUtils.ToAbsolute(commandLine.StartupDirectory, config.Value);
        try
        {
          using (var reader = File.OpenText(configPath.FullPath))
            SettingsRaw = (TSettings) serializer.Deserialize(reader);
        }
        catch (Exception e)
        {
          return Fail("Cannot read the config file '{0}': {1}", config.Value, e.InnerException?.Message ?? e.Message);
        }
      }

      var options = Options().ToList();
      var repeated = new HashSet<PropertyInfo>();
      foreach (var parameter in commandLine.KeyedParameters)
      {
        if (parameter.Key == ConfigKey || parameter.Key == ConfigCreateKey)
          continue;
        var (property, option) = options.FirstOrDefault(o => o.Option.Key == parameter.Key || o.Option.ShortKey == parameter.Key);
        if (property == null)
          return Fail("Unknown option: {0}", parameter.Key);
        if (!TryBind(property, parameter.Value, !repeated.Add(property)))
          return Fail("Invalid value '{0}' of option {1}", parameter.Value, parameter.Key);
      }

      if (Logger is ConsoleToolLogger consoleLogger && Verbosity is LoggingLevel level)
        consoleLogger.Level = level;

      if (IsShowHelp())
      {
        ShowHelp();
        return ParseCommandLineResult.Success;
      }
      if (IsShowVersion())
      {
        ShowVersion();
        return ParseCommandLineResult.Success;
      }

      var result = ProcessSettings(commandLine);
      if (result != ParseCommandLineResult.Continue)
        return result;

      var configCreate = commandLine.KeyedParameters.LastOrDefault(p => p.Key == ConfigCreateKey);
      if (configCreate.Key == null)
        return ParseCommandLineResult.Continue;
      var configCreatePath = OptionsUtils.ToAbsolute(commandLine.StartupDirectory, configCreate.Value);
      try
      {
        using (var writer = new StreamWriter(configCreatePath.FullPath, false, new UTF8Encoding(false)))
          serializer.Serialize(writer, SettingsRaw);
      }
      catch (Exception e)
      {
        return Fail("Cannot write the config file '{0}': {1}", configCreate.Value, e.Message);
      }
      Logger.Info("Options were written to {0}", configCreatePath.QuoteIfNeeded());
      return ParseCommandLineResult.Success;
    }

    /// <summary>
    /// A key alone sets a bool to true; an array option adds to the values given before it on the
    /// command line.
    /// </summary>
    private bool TryBind(PropertyInfo property, string value, bool repeated)
    {
      var type = property.PropertyType;
      if (value == null)
      {
        if (type != typeof(bool))
          return false;
        property.SetValue(SettingsRaw, true);
        return true;
      }
      if (type == typeof(string[]))
      {
        var values = value.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var previous = repeated ? (string[]) property.GetValue(SettingsRaw) : EmptyArray<string>.Instance;
        property.SetValue(SettingsRaw, previous.Concat(values).ToArray());
        return true;
      }
      try
      {
        var converter = TypeDescriptor.GetProperties(typeof(TSettings))[property.Name].Converter;
        var converted = type.IsEnum ? Enum.Parse(type, value, true) : converter.ConvertFromInvariantString(value);
        property.SetValue(SettingsRaw, converted);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private ParseCommandLineResult Fail(string format, params object[] args)
    {
      ToolLoggerEx.Log(Logger, GetType().Name, LoggingLevel.ERROR, string.Format(format, args));
      return ParseCommandLineResult.Error;
    }

    private static IEnumerable<(PropertyInfo Property, OptionAttribute Option)> Options()
    {
      return typeof(TSettings).GetProperties()
        .Select(p => (p, p.GetCustomAttribute<OptionAttribute>()))
        .Where(x => x.Item2 != null);
    }
  }

  public static class DumpUtils
  {
    /// <summary>
    /// Whether the file can be written; an error is logged when not. A file that did not exist
    /// before is not left behind.
    /// </summary>
    public static bool CanDumpToFile(FileSystemPath path, ILogger logger)
    {
      var existed = path.ExistsFile;
      try
      {
        using (new FileStream(path.FullPath, FileMode.OpenOrCreate, FileAccess.Write))
        {
        }
        if (!existed)
          File.Delete(path.FullPath);
        return true;
      }
      catch (Exception e)
      {
        logger.ErrorOuterWorld("Cannot write to file {0}: {1}", path.QuoteIfNeeded(), e.Message);
        return false;
      }
    }

    public static void DumpToFile(Action<TextWriter> write, FileSystemPath path)
    {
      using (var writer = new StreamWriter(path.FullPath, false, new UTF8Encoding(false)))
        write(writer);
    }
  }
}
