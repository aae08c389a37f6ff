// Stand-in for the outside platform: lifetimes, zones, the component catalogue and the component
// container that creates the parts by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.DataFlow;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Ends once; the actions registered on it run then, last first.
  /// </summary>
  public class Lifetime
  {
    private readonly Stack<Action> myActions = new Stack<Action>();

    public bool IsTerminated { get; private set; }

    public void OnTermination(Action action)
    {
      myActions.Push(action);
    }

    public void Terminate()
    {
      if (IsTerminated)
        return;
      IsTerminated = true;
      while (myActions.Count > 0)
        myActions.Pop()();
    }
  }

  /// <summary>
  /// A collection that is cleared when its lifetime ends.
  /// </summary>
  public class ViewableCollection<T> : List<T>
  {
    public ViewableCollection(Lifetime lifetime)
    {
      lifetime.OnTermination(Clear);
    }
  }

  public interface ISimpleSignal { }

  /// <summary>
  /// A named signal of a lifetime; nothing in the program listens to or fires one.
  /// </summary>
  public class SimpleSignal : ISimpleSignal
  {
    public SimpleSignal(Lifetime lifetime, string name)
    {
      Name = name;
    }

    public string Name { get; }
  }
}

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ShellComponentAttribute : Attribute { }

  public enum ComponentFramework
  {
    Application
  }

  [AttributeUsage(AttributeTargets.Assembly)]
  public class RequiredComponentFrameworkAttribute : Attribute
  {
    public RequiredComponentFrameworkAttribute(ComponentFramework framework)
    {
      Framework = framework;
    }

    public ComponentFramework Framework { get; }
  }

  /// <summary>
  /// The stack size, in bytes, of the thread that runs the program's main method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public class ThreadStackSizeAttribute : Attribute
  {
    public ThreadStackSizeAttribute(int size)
    {
      Size = size;
    }

    public int Size { get; }
  }
}

namespace JetBrains.Application.Environment
{
  [AttributeUsage(AttributeTargets.Class)]
  public class EnvironmentComponentAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class)]
  public class ZoneActivatorAttribute : Attribute { }

  /// <summary>
  /// A zone activator turns on each zone it activates while ActivatorEnabled is true.
  /// </summary>
  public interface IActivate<TZone>
  {
    bool ActivatorEnabled();
  }

  /// <summary>
  /// Marks the program's static main method; its parameters come from the shell container.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public class PublicStaticIntMainAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript.Application.Zones
{
  /// <summary>
  /// Base of every zone interface.
  /// </summary>
  public interface IZone { }

  /// <summary>
  /// On a zone interface: the zone brings that zone along. On a zone marker: the marked namespace
  /// loads only while that zone is active.
  /// </summary>
  public interface IRequire<TZone> { }

  /// <summary>
  /// Without a type: the class is its namespace's zone marker. With one: the class itself loads only
  /// while that zone is active.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ZoneMarkerAttribute : Attribute
  {
    public ZoneMarkerAttribute()
    {
    }

    public ZoneMarkerAttribute(Type zone)
    {
      Zone = zone;
    }

    public Type Zone { get; }
  }
}

namespace JetBrains.Application.Components
{
  public interface IComponentContainer
  {
    T GetComponent<T>();
  }

  /// <summary>
  /// A component implementing it takes the place of T, which is then not created.
  /// </summary>
  public interface IHideImplementation<T> { }

  /// <summary>
  /// The types of the program and of the stand-in, and which of them the active zones load.
  /// </summary>
  public class ComponentCatalogue
  {
    private readonly HashSet<Type> myActiveZones = new HashSet<Type>();
    private readonly Dictionary<string, List<Type>> myMarkersByNamespace;

    public ComponentCatalogue(IEnumerable<Assembly> assemblies, IEnumerable<Type> initialZones)
    {
      AllTypes = assemblies.Distinct().SelectMany(GetTypes).Where(t => t != null).ToList();
      myMarkersByNamespace = AllTypes
        .Where(t => t.IsClass && t.GetCustomAttribute<ZoneMarkerAttribute>() is { Zone: null })
        .GroupBy(t => t.Namespace ?? "")
        .ToDictionary(g => g.Key, g => g.ToList());

      foreach (var zone in initialZones)
        ActivateZone(zone);

      // Activators may turn on zones that load further activators.
      bool changed;
      do
      {
        changed = false;
        foreach (var activator in AllTypes.Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<ZoneActivatorAttribute>() != null && IsLoaded(t)))
        {
          var zones = ZonesOf(activator, typeof(IActivate<>)).Where(z => !myActiveZones.Contains(z)).ToList();
          if (zones.Count == 0)
            continue;
          var instance = Activator.CreateInstance(activator);
          var enabled = (bool) activator.GetMethod("ActivatorEnabled").Invoke(instance, null);
          if (!enabled)
            continue;
          foreach (var zone in zones)
            ActivateZone(zone);
          changed = true;
        }
      } while (changed);

      LoadedTypes = AllTypes.Where(t => t.IsClass && IsLoaded(t)).ToList();
    }

    public IReadOnlyList<Type> AllTypes { get; }

    /// <summary>
    /// The classes whose zone requirements are all active.
    /// </summary>
    public IReadOnlyList<Type> LoadedTypes { get; }

    public bool IsZoneActive(Type zone)
    {
      return myActiveZones.Contains(zone);
    }

    /// <summary>
    /// Every requirement of the zone markers of the class's namespace and its enclosing ones, and of
    /// a zone marker on the class itself, must be an active zone.
    /// </summary>
    public bool IsLoaded(Type type)
    {
      var required = new List<Type>();
      var ns = type.Namespace ?? "";
      while (true)
      {
        if (myMarkersByNamespace.TryGetValue(ns, out var markers))
          required.AddRange(markers.SelectMany(m => ZonesOf(m, typeof(IRequire<>))));
        if (ns.Length == 0)
          break;
        var dot = ns.LastIndexOf('.');
        ns = dot < 0 ? "" : ns.Substring(0, dot);
      }

      var own = type.GetCustomAttribute<ZoneMarkerAttribute>();
      if (own?.Zone != null)
        required.Add(own.Zone);

      return required.All(myActiveZones.Contains);
    }

    private void ActivateZone(Type zone)
    {
      if (!myActiveZones.Add(zone))
        return;
      foreach (var required in ZonesOf(zone, typeof(IRequire<>)))
        ActivateZone(required);
    }

    private static IEnumerable<Type> ZonesOf(Type type, Type genericInterface)
    {
      return type.GetInterfaces()
        .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface)
        .Select(i => i.GetGenericArguments()[0]);
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
      try
      {
        return assembly.GetTypes();
      }
      catch (ReflectionTypeLoadException e)
      {
        return e.Types;
      }
    }
  }

  /// <summary>
  /// Creates its component types by constructor injection: a parameter is served by the one component
  /// of this container, or else of its parent, assignable to the parameter's type. A type named by
  /// IHideImplementation of another component is not created.
  /// </summary>
  public class ComponentContainer : IComponentContainer
  {
    private readonly ComponentContainer myParent;
    private readonly List<Type> myTypes;
    private readonly List<object> myInstances = new List<object>();
    private readonly Dictionary<Type, object> myCreated = new Dictionary<Type, object>();
    private readonly HashSet<Type> myCreating = new HashSet<Type>();

    public ComponentContainer(ComponentContainer parent, Lifetime lifetime, IEnumerable<Type> types, params object[] instances)
    {
      myParent = parent;
      Lifetime = lifetime;
      myInstances.AddRange(instances);
      var candidates = types.Where(t => t.IsClass && !t.IsAbstract).Distinct().ToList();
      var hidden = new HashSet<Type>(candidates.Concat(instances.Select(i => i.GetType()))
        .SelectMany(t => t.GetInterfaces())
        .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHideImplementation<>))
        .Select(i => i.GetGenericArguments()[0]));
      myTypes = candidates.Where(t => !hidden.Contains(t)).ToList();
    }

    public Lifetime Lifetime { get; }

    /// <summary>
    /// Creates every component type that is not yet created.
    /// </summary>
    public void Compose()
    {
      foreach (var type in myTypes)
        GetOrCreate(type);
    }

    public T GetComponent<T>()
    {
      return (T) Resolve(typeof(T));
    }

    public IEnumerable<T> GetComponents<T>()
    {
      var own = myInstances.OfType<T>().Concat(myTypes.Where(t => typeof(T).IsAssignableFrom(t)).Select(t => (T) GetOrCreate(t)));
      return myParent == null ? own.ToList() : own.Concat(myParent.GetComponents<T>()).ToList();
    }

    public object Resolve(Type type)
    {
      if (type == typeof(Lifetime))
        return Lifetime;
      if (type == typeof(IComponentContainer) || type == typeof(ComponentContainer))
        return this;

      var instances = myInstances.Where(type.IsInstanceOfType).ToList();
      var types = myTypes.Where(type.IsAssignableFrom).ToList();
      if (instances.Count + types.Count > 1)
        throw new InvalidOperationException($"Several components serve {type.FullName}: {string.Join(", ", instances.Select(i => i.GetType()).Concat(types).Select(t => t.FullName))}");
      if (instances.Count == 1)
        return instances[0];
      if (types.Count == 1)
        return GetOrCreate(types[0]);
      if (myParent != null)
        return myParent.Resolve(type);
      throw new InvalidOperationException($"No component serves {type.FullName}");
    }

    /// <summary>
    /// Calls the static method with parameters from this container.
    /// </summary>
    public object Invoke(MethodInfo method)
    {
      return method.Invoke(null, method.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
    }

    private object GetOrCreate(Type type)
    {
      if (myCreated.TryGetValue(type, out var existing))
        return existing;
      if (!myCreating.Add(type))
        throw new InvalidOperationException($"Circular dependency on {type.FullName}");
      try
      {
        var constructor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
          .OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
        object instance;
        try
        {
          instance = constructor.Invoke(arguments);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
          System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
          throw;
        }
        myCreated[type] = instance;
        if (instance is IDisposable disposable)
          Lifetime.OnTermination(disposable.Dispose);
        return instance;
      }
      finally
      {
        myCreating.Remove(type);
      }
    }
  }
}
