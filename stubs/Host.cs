// Stand-in for the outside platform: the command-line host that catalogues the parts, activates
// the zones, composes the shell and calls the program's main method; product information.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Hosting;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Platforms;
using JetBrains.Util;

namespace JetBrains.Application.BuildScript
{
  public interface IProductInfo
  {
    string ProductPresentableName { get; }
    JetSemanticVersion Version { get; }
  }

  /// <summary>
  /// The version of the platform, taken from the stand-in's own assembly.
  /// </summary>
  public static class GlobalDefines
  {
    private static readonly Version ourVersion = typeof(GlobalDefines).Assembly.GetName().Version;

    public static readonly int MajorVersionNumber = ourVersion.Major;
    public static readonly int MinorVersionNumber = ourVersion.Minor;
    public static readonly string FullMarketingVersionString = ourVersion.ToString(2);
  }

  public static class UltimateLicensingConstants
  {
    /// <summary>
    /// When the platform was built: the write time of the stand-in's assembly.
    /// </summary>
    public static readonly DateTime ProductBuiltDateUsedForSubscriptionCheck = File.GetLastWriteTimeUtc(typeof(GlobalDefines).Assembly.Location);
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment
{
  public interface ICommandLineProductInfo : IProductInfo
  {
  }
}

namespace JetBrains.Application.Environment.HostParameters
{
  public class HostInfo
  {
    public HostInfo(string hostShortName)
    {
      HostShortName = hostShortName;
    }

    public string HostShortName { get; }
  }
}

namespace JetBrains.Application.Hosting
{
  public interface IHostProductInfo
  {
    string ProductPresentableName { get; }
    JetSemanticVersion Version { get; }
  }
}

namespace JetBrains.Application
{
  public interface IApplicationHost
  {
    IHostProductInfo HostProductInfo { get; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Platforms
{
  /// <summary>
  /// Lets an outside host name the assembly whose parts are loaded.
  /// </summary>
  public class CustomComponentHostMixin
  {
    public CustomComponentHostMixin(Func<Assembly> getAssembly)
    {
      GetAssembly = getAssembly;
    }

    public Func<Assembly> GetAssembly { get; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Application
{
  public static class CommandLineProgram
  {
    /// <summary>
    /// Starts the program whose host zone is TZone, with a new TProductInfo as its product
    /// information.
    /// </summary>
    public static int Run<TZone, TProductInfo>(string hostShortName, string[] args) where TProductInfo : ICommandLineProductInfo, new()
    {
      return Main(typeof(TZone).Assembly, typeof(TZone), new HostInfo(hostShortName), new TProductInfo(), args, null);
    }

    /// <summary>
    /// Catalogues the parts of the program assembly (the mixin's, when one is given) and of the
    /// stand-in, activates the zones, composes the shell, and calls the program's one
    /// [PublicStaticIntMain] method, whose int is the exit code. An exception is printed and gives 1.
    /// </summary>
    public static int Main(Assembly assembly, Type hostZone, HostInfo hostInfo, ICommandLineProductInfo productInfo, string[] args, CustomComponentHostMixin mixin)
    {
      var programAssembly = mixin?.GetAssembly() ?? assembly;
      var logger = new ConsoleToolLogger();
      JetBrains.Util.Logging.Logger.Root = logger;
      var stackSize = programAssembly.GetCustomAttribute<ThreadStackSizeAttribute>()?.Size ?? 0;

      var exitCode = 1;
      var thread = new Thread(() => exitCode = RunShell(programAssembly, hostZone, hostInfo, productInfo, args, logger), stackSize);
      thread.Start();
      thread.Join();
      return exitCode;
    }

    private static int RunShell(Assembly programAssembly, Type hostZone, HostInfo hostInfo, ICommandLineProductInfo productInfo, string[] args, ConsoleToolLogger logger)
    {
      var lifetime = new Lifetime();
      try
      {
        var catalogue = new ComponentCatalogue(new[] { programAssembly, typeof(CommandLineProgram).Assembly }, new[] { hostZone, typeof(IHostSolutionZone) });
        var shellTypes = catalogue.LoadedTypes.Where(t => t.GetCustomAttribute<ShellComponentAttribute>() != null || t.GetCustomAttribute<EnvironmentComponentAttribute>() != null);
        var commandLine = new Console.Util.CommandLine(args, FileSystemPath.Parse(Directory.GetCurrentDirectory()));
        var host = new ApplicationHost(productInfo);
        var shell = new ComponentContainer(null, lifetime, shellTypes, catalogue, hostInfo, productInfo, host, host.HostProductInfo, logger, commandLine);
        shell.Compose();

        var mains = catalogue.LoadedTypes
          .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
          .Where(m => m.GetCustomAttribute<PublicStaticIntMainAttribute>() != null)
          .ToList();
        if (mains.Count != 1)
          throw new InvalidOperationException($"Expected one [PublicStaticIntMain] method, found {mains.Count}");
        return (int) shell.Invoke(mains[0]);
      }
      catch (Exception e)
      {
        var inner = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
        logger.ErrorOuterWorld("{0}", inner.ToString());
        return 1;
      }
      finally
      {
        lifetime.Terminate();
      }
    }

    private class ApplicationHost : IApplicationHost
    {
      public ApplicationHost(ICommandLineProductInfo productInfo)
      {
        HostProductInfo = new HostProductInfo(productInfo);
      }

      public IHostProductInfo HostProductInfo { get; }
    }

    private class HostProductInfo : IHostProductInfo
    {
      private readonly ICommandLineProductInfo myProductInfo;

      public HostProductInfo(ICommandLineProductInfo productInfo)
      {
        myProductInfo = productInfo;
      }

      public string ProductPresentableName => myProductInfo.ProductPresentableName;
      public JetSemanticVersion Version => myProductInfo.Version;
    }
  }
}
