/*
 * Checks the component setup the program runs on: which of its classes a ComponentCatalogue loads
 * for a given set of zones, how a ComponentContainer fills constructor parameters, and how
 * DirectoryScanner applies include and exclude masks. The catalogue tests scan the program's
 * assembly and the assembly holding ComponentContainer, and they identify classes by full name
 * under the program's root namespace.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.CommandLine.DupFinder.Application;
using JetBrains.CommandLine.DupFinder.Environment;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost;
using JetBrains.Util;
using Xunit;

namespace JetBrains.CommandLine.DupFinder.Tests
{
  public class HostRulesTests
  {
    private static readonly Type[] ourAssemblies = { typeof(DupFinderProgram), typeof(ComponentContainer) };

    private static ComponentCatalogue Catalogue(params Type[] zones)
    {
      return new ComponentCatalogue(ourAssemblies.Select(t => t.Assembly), zones);
    }

    private static bool Loads(ComponentCatalogue catalogue, string typeName)
    {
      // The full name must match exactly, so typeName is the part after the root namespace, for
      // example Library.DupFinder.
      return catalogue.LoadedTypes.Any(t => t.FullName == "JetBrains.CommandLine.DupFinder." + typeName);
    }

    /// <summary>
    /// Namespace markers, class markers and activators decide what loads.
    /// </summary>
    [Fact]
    public void ZonesFilterTheProgramsClasses()
    {
      // The console environment zone together with the host solution zone makes the finder zone
      // active, which brings in the runner, both language services and the console user profile.
      var console = Catalogue(typeof(IDuplicatesFinderConsoleEnvironmentZone), typeof(IHostSolutionZone));
      Assert.True(console.IsZoneActive(typeof(IDuplicatesFinderZone)));
      Assert.True(Loads(console, "Application.Console.DupFinderRunner"));
      Assert.True(Loads(console, "Library.CSharp.CSharpDupLanguageService"));
      Assert.True(Loads(console, "Library.VB.VbDupLanguageService"));
      Assert.True(Loads(console, "Application.Console.DupFinderConsoleUserProfile"));

      // Without the host solution zone the console profile is left out, and the library's own
      // profile loads instead.
      var noSolutionHost = Catalogue(typeof(IDuplicatesFinderConsoleEnvironmentZone));
      Assert.False(Loads(noSolutionHost, "Application.Console.DupFinderConsoleUserProfile"));
      Assert.True(Loads(noSolutionHost, "Library.DupFinderUserProfile"));

      // Without the console zone its namespaces and its activator stay out, and so do the languages.
      var finderOnly = Catalogue(typeof(IDuplicatesFinderZone));
      Assert.True(Loads(finderOnly, "Library.DupFinder"));
      Assert.False(Loads(finderOnly, "Application.Console.DupFinderRunner"));
      Assert.False(Loads(finderOnly, "Environment.DuplicatesFinderZoneActivator"));
      Assert.False(Loads(finderOnly, "Library.CSharp.CSharpDupLanguageService"));

      // With no zone at all, not even the core finder class loads.
      Assert.False(Loads(Catalogue(), "Library.DupFinder"));
    }

    public interface IService { }
    public class Service : IService { }
    /// <summary>
    /// Replacement hides Service, so when both are registered only Replacement serves IService.
    /// </summary>
    public class Replacement : IService, IHideImplementation<Service> { }
    public class Other : IService { }

    public class Consumer
    {
      public Consumer(IService service, Lifetime lifetime, IComponentContainer container)
      {
        Service = service;
        Lifetime = lifetime;
        Container = container;
      }

      public IService Service;
      public Lifetime Lifetime;
      public IComponentContainer Container;
    }

    [Fact]
    public void ContainerServesEachParameterByTheOneAssignableComponent()
    {
      // The consumer lives in a child container and takes IService from the parent, while its
      // Lifetime and IComponentContainer parameters are served by the child itself.
      var parent = new ComponentContainer(null, new Lifetime(), new[] { typeof(Service), typeof(Replacement) });
      var child = new ComponentContainer(parent, new Lifetime(), new[] { typeof(Consumer) });
      child.Compose();
      var consumer = child.GetComponent<Consumer>();
      Assert.IsType<Replacement>(consumer.Service);
      Assert.Same(parent.GetComponent<IService>(), consumer.Service);
      Assert.Same(child.Lifetime, consumer.Lifetime);
      Assert.Same(child, consumer.Container);

      // Two unrelated IService implementations make the parameter ambiguous and none leaves it
      // unresolved; both cases fail in Compose.
      var ambiguous = new ComponentContainer(null, new Lifetime(), new[] { typeof(Service), typeof(Other), typeof(Consumer) });
      Assert.Contains("Several components", Assert.Throws<InvalidOperationException>(() => ambiguous.Compose()).Message);
      var missing = new ComponentContainer(null, new Lifetime(), new[] { typeof(Consumer) });
      Assert.Contains("No component", Assert.Throws<InvalidOperationException>(() => missing.Compose()).Message);
    }

    [Fact]
    public void MasksIncludeAndExcludeRelativeToTheRoot()
    {
      var folder = ProgramRun.MakeFolder("a.cs", "", "B.CS", "", "sub/c.cs", "", "sub/c.vb", "", "bin/d.cs", "");
      // Results are made relative to the current value of folder and ordered ignoring case, so the
      // expected arrays list them in that order.
      string[] Find(string root, string[] includes, params string[] excludes) =>
        new DirectoryScanner { IncludePatterns = includes, ExcludePatterns = excludes }.FindFiles(FileSystemPath.Parse(root), false)
          .Select(p => Path.GetRelativePath(folder, p.FullPath)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
      Assert.Equal(new[] { "a.cs", "B.CS", "sub/c.cs" }, Find(folder, new[] { "**\\*.cs", "sub\\*" }, "bin/**", "sub\\*.vb"));

      // A rooted mask is matched from its own root, `?` is one character, and a mask that names a
      // folder takes the files below it.
      folder = ProgramRun.MakeFolder("src/a/A.cs", "", "src/a/Bb.cs", "", "src/b/C.cs", "", "lib/x/D.cs", "", "lib/x/Ee.cs", "");
      // The search root is an empty folder, yet the rooted mask finds files under its own root; ?
      // matches a single character, so Bb.cs is left out.
      Assert.Equal(new[] { "src/a/A.cs", "src/b/C.cs" }, Find(ProgramRun.MakeFolder(), new[] { Path.Combine(folder, "src", "*", "?.cs") }));
      // *\a names the folder src/a and lib names a folder, which gives four files; the exclude
      // **\?.cs then drops the one-letter names A.cs and D.cs.
      Assert.Equal(new[] { "lib/x/Ee.cs", "src/a/Bb.cs" }, Find(folder, new[] { "*\\a", "lib" }, "**\\?.cs"));
    }
  }
}
