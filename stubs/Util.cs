// Stand-in for the outside platform: annotations, paths, collections, text and version helpers
// that the program's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace JetBrains
{
  public static class EnumerableEx
  {
    /// <summary>
    /// Pairs the two sequences up to the shorter one's length.
    /// </summary>
    public static IEnumerable<TResult> JetZip<TFirst, TSecond, TResult>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second, Func<TFirst, TSecond, TResult> selector)
    {
      return first.Zip(second, selector);
    }
  }
}

namespace JetBrains.Util
{
  /// <summary>
  /// An absolute or empty file system path; equal when the full paths are equal.
  /// </summary>
  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public bool IsEmpty => FullPath.Length == 0;

    public bool ExistsFile => !IsEmpty && File.Exists(FullPath);

    public bool ExistsDirectory => !IsEmpty && System.IO.Directory.Exists(FullPath);

    public string Name => Path.GetFileName(FullPath);

    public string ExtensionWithDot => Path.GetExtension(FullPath);

    public FileSystemPath Directory => IsEmpty ? Empty : new FileSystemPath(Path.GetDirectoryName(FullPath) ?? "");

    /// <summary>
    /// Backslashes are taken as separators; a relative path is made absolute against the current
    /// folder. Throws on a path that cannot be read.
    /// </summary>
    public static FileSystemPath Parse(string path)
    {
      if (string.IsNullOrEmpty(path))
        return Empty;
      var normalized = Normalize(path);
      return new FileSystemPath(Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalized)));
    }

    /// <summary>
    /// Like Parse, but a path that cannot be read gives the empty path.
    /// </summary>
    public static FileSystemPath TryParse(string path)
    {
      try
      {
        return Parse(path);
      }
      catch (Exception)
      {
        return Empty;
      }
    }

    internal static string Normalize(string path)
    {
      return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
    }

    public static FileSystemPath operator /(FileSystemPath path, string relative)
    {
      return Parse(Path.Combine(path.FullPath, Normalize(relative)));
    }

    public static FileSystemPath operator /(FileSystemPath path, RelativePath relative)
    {
      return path / relative.ToString();
    }

    public RelativePath ConvertToRelativePath(FileSystemPath basePath)
    {
      return RelativePath.Parse(Path.GetRelativePath(basePath.FullPath, FullPath));
    }

    public bool Equals(FileSystemPath other)
    {
      return other != null && FullPath == other.FullPath;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as FileSystemPath);
    }

    public override int GetHashCode()
    {
      return FullPath.GetHashCode();
    }

    public override string ToString()
    {
      return FullPath;
    }
  }

  /// <summary>
  /// A relative path, with separators of this system.
  /// </summary>
  public sealed class RelativePath
  {
    private readonly string myPath;

    private RelativePath(string path)
    {
      myPath = path;
    }

    public static RelativePath Parse(string path)
    {
      return new RelativePath(FileSystemPath.Normalize(path ?? ""));
    }

    public static FileSystemPath operator /(RelativePath path, string relative)
    {
      return FileSystemPath.Parse(path.myPath) / relative;
    }

    public override string ToString()
    {
      return myPath;
    }
  }

  public static class FileSystemPathEx
  {
    public static string QuoteIfNeeded(this FileSystemPath path)
    {
      var text = path.FullPath;
      return text.Contains(' ') ? "\"" + text + "\"" : text;
    }
  }

  /// <summary>
  /// Finds files under a root by Ant-like masks; backslashes in masks are separators. `**` stands
  /// for any run of folders, `*` for any part of a name and `?` for one character of it; a mask
  /// that names a folder takes every file below it, and a rooted mask is matched from its own root.
  /// </summary>
  public class DirectoryScanner
  {
    public IList<string> IncludePatterns { get; set; }
    public IList<string> ExcludePatterns { get; set; }

    public IEnumerable<FileSystemPath> FindFiles(FileSystemPath root, bool caseSensitive)
    {
      var options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
      var excludes = (ExcludePatterns ?? EmptyArray<string>.Instance).Select(p => ToRegex(Absolute(root, p), options)).ToList();
      var found = new List<string>();
      foreach (var pattern in (IncludePatterns ?? EmptyArray<string>.Instance).Select(p => Absolute(root, p)))
      {
        // The files are looked for below the folders that the mask names before its first wildcard.
        var parts = pattern.Split('/');
        var literal = parts.TakeWhile(s => s.IndexOfAny(new[] { '*', '?' }) < 0).Count();
        var folder = string.Join("/", parts.Take(Math.Min(literal, parts.Length - 1)));
        if (folder.Length == 0)
          folder = "/";
        if (!Directory.Exists(folder))
          continue;
        var include = ToRegex(pattern, options);
        found.AddRange(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => include.IsMatch(f) && !excludes.Any(e => e.IsMatch(f))));
      }
      return found.Distinct().Select(FileSystemPath.Parse).ToList();
    }

    private static string Absolute(FileSystemPath root, string pattern)
    {
      return Path.Combine(root.FullPath, FileSystemPath.Normalize(pattern)).TrimEnd('/');
    }

    /// <summary>
    /// Matches the full path of a file that the mask names or that is below a folder it names.
    /// </summary>
    private static Regex ToRegex(string pattern, RegexOptions options)
    {
      var parts = pattern.Split('/');
      var regex = new StringBuilder("^");
      for (var i = 0; i < parts.Length; i++)
      {
        var last = i == parts.Length - 1;
        if (parts[i] == "**")
          regex.Append(last ? ".*" : "(?:[^/]*/)*");
        else
          regex.Append(Regex.Escape(parts[i]).Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]")).Append(last ? "" : "/");
      }
      return new Regex(regex.Append("(?:/.*)?$").ToString(), options);
    }
  }

  public static class EmptyArray
  {
    public static T[] GetInstance<T>()
    {
      return EmptyArray<T>.Instance;
    }
  }

  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class EmptyList<T>
  {
    public static readonly IList<T> Instance = new T[0];
  }

  public static class EmptyDictionary<TKey, TValue>
  {
    public static readonly IReadOnlyDictionary<TKey, TValue> InstanceReadOnly = new Dictionary<TKey, TValue>();
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(ICollection<T> collection)
    {
      return collection == null || collection.Count == 0;
    }
  }

  public static class CollectionEx
  {
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items)
        action(item);
    }

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items)
        collection.Add(item);
    }

    public static List<T> AsList<T>(this IEnumerable<T> items)
    {
      return items as List<T> ?? items.ToList();
    }

    public static HashSet<T> ToJetHashSet<T>(this IEnumerable<T> items)
    {
      return new HashSet<T>(items);
    }

    public static bool Is<T>(this object value)
    {
      return value is T;
    }
  }

  public static class StringUtil
  {
    public static bool IsEmpty(string text)
    {
      return string.IsNullOrEmpty(text);
    }

    public static string Join(IEnumerable<string> items, string separator)
    {
      return items == null ? "" : string.Join(separator, items);
    }
  }

  public static class PlatformUtil
  {
    public static bool IsRunningUnderWindows => OperatingSystem.IsWindows();
  }

  public static class ArrayUtil
  {
    public const uint MurmurHashSeed = 0x9747b28c;

    /// <summary>
    /// MurmurHash3 (x86, 32 bit) of the given bytes.
    /// </summary>
    public static unsafe int MurmurHash3(byte* data, int length, uint seed)
    {
      const uint c1 = 0xcc9e2d51;
      const uint c2 = 0x1b873593;
      uint h = seed;
      int blocks = length / 4;
      for (int i = 0; i < blocks; i++)
      {
        uint k = (uint) (data[i * 4] | data[i * 4 + 1] << 8 | data[i * 4 + 2] << 16 | data[i * 4 + 3] << 24);
        k *= c1;
        k = (k << 15) | (k >> 17);
        k *= c2;
        h ^= k;
        h = (h << 13) | (h >> 19);
        h = h * 5 + 0xe6546b64;
      }
      uint tail = 0;
      int rest = length & 3;
      byte* end = data + blocks * 4;
      if (rest == 3) tail ^= (uint) end[2] << 16;
      if (rest >= 2) tail ^= (uint) end[1] << 8;
      if (rest >= 1)
      {
        tail ^= end[0];
        tail *= c1;
        tail = (tail << 15) | (tail >> 17);
        tail *= c2;
        h ^= tail;
      }
      h ^= (uint) length;
      h ^= h >> 16;
      h *= 0x85ebca6b;
      h ^= h >> 13;
      h *= 0xc2b2ae35;
      h ^= h >> 16;
      return (int) h;
    }
  }

  /// <summary>
  /// A typed key for values kept in a user data holder.
  /// </summary>
  public class Key<T> where T : class
  {
    public Key(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override string ToString()
    {
      return Name;
    }
  }

  /// <summary>
  /// Values stored by key; safe for use from several threads.
  /// </summary>
  public class UserDataHolder
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public T GetData<T>(Key<T> key) where T : class
    {
      lock (myData)
        return myData.TryGetValue(key, out var value) ? (T) value : null;
    }

    public void PutData<T>(Key<T> key, T value) where T : class
    {
      lock (myData)
        myData[key] = value;
    }
  }

  public class Pair<TFirst, TSecond>
  {
    public Pair(TFirst first, TSecond second)
    {
      First = first;
      Second = second;
    }

    public TFirst First { get; }
    public TSecond Second { get; }
  }

  /// <summary>
  /// A version of the form major.minor[.patch[.build]][-label].
  /// </summary>
  public class JetSemanticVersion
  {
    private readonly string myText;

    private JetSemanticVersion(Version version, string text)
    {
      Version = version;
      myText = text;
    }

    public Version Version { get; }

    public static JetSemanticVersion Parse(string text)
    {
      if (text == null)
        throw new ArgumentNullException(nameof(text));
      var numbers = text.Split('-', '+')[0];
      return new JetSemanticVersion(System.Version.Parse(numbers), text);
    }

    public override string ToString()
    {
      return myText;
    }
  }

  public static class AssemblyEx
  {
    /// <summary>
    /// The assembly's informational version, or its version when it has none.
    /// </summary>
    public static string GetAssemblyCustomBuildProperty_SemanticVersion(this Assembly assembly)
    {
      var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
      return informational?.InformationalVersion ?? assembly.GetName().Version?.ToString();
    }
  }

  public static class XmlWriterEx
  {
    /// <summary>
    /// Starts an element; disposing the result ends it.
    /// </summary>
    public static IDisposable PushElement(this XmlWriter writer, string name)
    {
      writer.WriteStartElement(name);
      return new ElementCookie(writer);
    }

    private sealed class ElementCookie : IDisposable
    {
      private readonly XmlWriter myWriter;

      public ElementCookie(XmlWriter writer)
      {
        myWriter = writer;
      }

      public void Dispose()
      {
        myWriter.WriteEndElement();
      }
    }
  }
}

namespace JetBrains.Util.DataStructures
{
  public static class CollectionsEx
  {
    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create)
    {
      if (!dictionary.TryGetValue(key, out var value))
      {
        value = create(key);
        dictionary.Add(key, value);
      }
      return value;
    }

    /// <summary>
    /// Sorts in place, keeping the order of items that compare equal.
    /// </summary>
    public static void StableSort<T>(this List<T> list, Comparison<T> comparison)
    {
      var sorted = list.Select((item, index) => (item, index))
        .OrderBy(x => x, Comparer<(T item, int index)>.Create((a, b) =>
        {
          var cmp = comparison(a.item, b.item);
          return cmp != 0 ? cmp : a.index.CompareTo(b.index);
        }))
        .Select(x => x.item)
        .ToList();
      list.Clear();
      list.AddRange(sorted);
    }
  }
}
