// Stand-in for the outside platform's build system, covering what the program's build steps use:
// the build-step attribute, the product home folder, subplatform names, the assembly sets a step is
// given, file items read from disk, requests to copy a file to the output, compiled subplatform files
// and the zoning validation result of a package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.Build
{
  /// <summary>
  /// Marks a static method as a build step: its parameters are the artifacts it takes, its out
  /// parameters and return value the artifacts it makes.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class BuildStepAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript
{
  /// <summary>
  /// The folder the product's sources are checked out to.
  /// </summary>
  public sealed class ProductHomeDirArtifact
  {
    public ProductHomeDirArtifact(FileSystemPath productHomeDir)
    {
      ProductHomeDir = productHomeDir ?? throw new ArgumentNullException(nameof(productHomeDir));
    }

    public FileSystemPath ProductHomeDir { get; }
  }
}

namespace JetBrains.Application.BuildScript.Solution
{
  /// <summary>
  /// A subplatform, named by its folder relative to the product home.
  /// </summary>
  public sealed class SubplatformName : IEquatable<SubplatformName>
  {
    public SubplatformName(RelativePath relativePath)
    {
      RelativePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
    }

    public RelativePath RelativePath { get; }

    public bool Equals(SubplatformName other)
    {
      return other != null && string.Equals(RelativePath.ToString(), other.RelativePath.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as SubplatformName);
    }

    public override int GetHashCode()
    {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(RelativePath.ToString());
    }

    public override string ToString()
    {
      return RelativePath.ToString();
    }
  }

  /// <summary>
  /// The assemblies built from sources, by the subplatform that holds each (keyed by assembly name).
  /// </summary>
  public sealed class AllAssembliesOnSources
  {
    private readonly IReadOnlyDictionary<string, SubplatformName> mySubplatformOfAssembly;

    public AllAssembliesOnSources(IReadOnlyDictionary<string, SubplatformName> subplatformOfAssembly)
    {
      mySubplatformOfAssembly = subplatformOfAssembly;
    }

    public bool Has(SubplatformName subplatform)
    {
      return mySubplatformOfAssembly.Values.Contains(subplatform);
    }
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  /// <summary>
  /// Every assembly of the product, sources and binaries, by the package (subplatform) that ships it
  /// (keyed by assembly name).
  /// </summary>
  public sealed class AllAssembliesOnEverything
  {
    private readonly IReadOnlyDictionary<string, SubplatformName> myPackageOfAssembly;

    public AllAssembliesOnEverything(IReadOnlyDictionary<string, SubplatformName> packageOfAssembly)
    {
      myPackageOfAssembly = packageOfAssembly;
    }

    public SubplatformName GetPackageOf(AssemblyName assembly)
    {
      if (!myPackageOfAssembly.TryGetValue(assembly.Name, out var package))
        throw new InvalidOperationException($"The assembly {assembly.Name} is in no package.");
      return package;
    }
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  public enum PackageFileRole
  {
    DontCare
  }

  /// <summary>
  /// A file that goes into a subplatform's output as it is compiled.
  /// </summary>
  public sealed class CompiledSubplatformFile
  {
    public CompiledSubplatformFile(SubplatformName subplatform, SimpleFileItem file, PackageFileRole role)
    {
      Subplatform = subplatform;
      File = file;
      Role = role;
    }

    public SubplatformName Subplatform { get; }
    public SimpleFileItem File { get; }
    public PackageFileRole Role { get; }
  }
}

namespace JetBrains.Util.Storage
{
  /// <summary>
  /// A file's name and content.
  /// </summary>
  public sealed class SimpleFileItem
  {
    private SimpleFileItem(string name, byte[] content)
    {
      Name = name;
      Content = content;
    }

    public string Name { get; }
    public byte[] Content { get; }

    /// <summary>
    /// The file at that path, read from disk now.
    /// </summary>
    public static SimpleFileItem CreateFromDisk(FileSystemPath path)
    {
      return new SimpleFileItem(path.Name, File.ReadAllBytes(path.FullPath));
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript
{
  /// <summary>
  /// Asks the build to copy a file into the output of a subplatform.
  /// </summary>
  public sealed class CopyFileToOutputRequest
  {
    public CopyFileToOutputRequest(SimpleFileItem item, SubplatformName homeDir)
    {
      Item = item;
      HomeDir = homeDir;
    }

    public SimpleFileItem Item { get; }
    public SubplatformName HomeDir { get; }
  }
}

namespace JetBrains.Application.Build.Validation
{
  public abstract class ZonesValidationResult
  {
    /// <summary>
    /// The zoning of a package is declared invalid, which exempts it from zoning validation.
    /// </summary>
    public sealed class PackageZoningInvalid : ZonesValidationResult
    {
      private PackageZoningInvalid(SubplatformName package)
      {
        Package = package;
      }

      public SubplatformName Package { get; }

      public static PackageZoningInvalid CreateForPackageOfAssembly(Assembly assembly, AllAssembliesOnEverything allAssemblies)
      {
        return new PackageZoningInvalid(allAssemblies.GetPackageOf(assembly.GetName()));
      }
    }
  }
}
