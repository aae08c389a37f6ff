/*
 * Process entry points. The argument-only Main runs the shared command-line program with the
 * console environment zone, the product info type and the host name "dupFinder". The second
 * overload takes an assembly, host info and product info from the caller and adds a
 * CustomComponentHostMixin built from that assembly.
 */
using System;
using System.Reflection;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.CommandLine.DupFinder.Environment;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Application;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Platforms;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Application
{
  public static class DupFinderProgram
  {
    [STAThread]
        public static int Main(string[] args)
        {
            return CommandLineProgram.Run<IDuplicatesFinderConsoleEnvironmentZone, DupFinderProductInfo>("dupFinder", args);
        }

        public static int Main(Assembly assembly, HostInfo hostInfo, ICommandLineProductInfo productInfo, string[] args)
        {
            return CommandLineProgram.Main(assembly, typeof (IDuplicatesFinderConsoleEnvironmentZone), hostInfo, productInfo, args, new CustomComponentHostMixin(() => assembly));
        }
  }
}
