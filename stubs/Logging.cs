// Stand-in for the outside platform: logging to the console, with a level taken from the command
// line.
using System;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
  public enum LoggingLevel
  {
    OFF,
    FATAL,
    ERROR,
    WARN,
    INFO,
    VERBOSE,
    TRACE
  }

  public interface ILogger
  {
    bool IsEnabled(LoggingLevel level);
    void Log(LogEvent logEvent);
  }

  public static class LoggerEx
  {
    public static bool IsVerboseEnabled(this ILogger logger)
    {
      return logger.IsEnabled(LoggingLevel.VERBOSE);
    }

    public static void Info(this ILogger logger, string format, params object[] args)
    {
      Write(logger, LoggingLevel.INFO, format, args);
    }

    public static void Verbose(this ILogger logger, string format, params object[] args)
    {
      Write(logger, LoggingLevel.VERBOSE, format, args);
    }

    /// <summary>
    /// An error caused by the input rather than by the program.
    /// </summary>
    public static void ErrorOuterWorld(this ILogger logger, string format, params object[] args)
    {
      Write(logger, LoggingLevel.ERROR, format, args);
    }

    private static void Write(ILogger logger, LoggingLevel level, string format, object[] args)
    {
      if (logger.IsEnabled(level))
        logger.Log(LogEvent.CreateStructured("", level, args.Length == 0 ? format : string.Format(format, args)));
    }
  }
}

namespace JetBrains.Util.Logging
{
  public class LogEvent
  {
    private LogEvent(string category, LoggingLevel level, string message)
    {
      Category = category;
      Level = level;
      Message = message;
    }

    public string Category { get; }
    public LoggingLevel Level { get; }
    public string Message { get; }

    public static LogEvent CreateStructured(string category, LoggingLevel level, string message)
    {
      return new LogEvent(category, level, message);
    }
  }

  /// <summary>
  /// The process-wide logger, the console one once the host has started.
  /// </summary>
  public static class Logger
  {
    public static ILogger Root { get; set; } = new JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging.ConsoleToolLogger();

    public static void LogException(Exception exception)
    {
      Root.Log(LogEvent.CreateStructured("", LoggingLevel.ERROR, exception.ToString()));
    }

    public static void LogError(string format, params object[] args)
    {
      Root.ErrorOuterWorld(format, args);
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging
{
  public interface IToolLogger : ILogger
  {
  }

  public static class ToolLoggerEx
  {
    public static void Log(IToolLogger logger, string category, LoggingLevel level, string message)
    {
      if (logger.IsEnabled(level))
        logger.Log(LogEvent.CreateStructured(category, level, message));
    }
  }

  /// <summary>
  /// Writes events at or above its level to standard output, errors and warnings to standard error.
  /// </summary>
  public class ConsoleToolLogger : IToolLogger
  {
    public LoggingLevel Level { get; set; } = LoggingLevel.INFO;

    public bool IsEnabled(LoggingLevel level)
    {
      return level != LoggingLevel.OFF && level <= Level;
    }

    public void Log(LogEvent logEvent)
    {
      if (!IsEnabled(logEvent.Level))
        return;
      var prefix = logEvent.Level <= LoggingLevel.WARN ? logEvent.Level + ": " : "";
      var writer = logEvent.Level <= LoggingLevel.WARN ? System.Console.Error : System.Console.Out;
      writer.WriteLine(prefix + logEvent.Message);
    }
  }
}
