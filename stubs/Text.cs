// Stand-in for the outside platform: text buffers, a segmented LRU cache, reading source files and
// the line index that turns offsets into lines.
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Text;
using JetBrains.Util;

namespace JetBrains.Text
{
  public interface IBuffer
  {
    int Length { get; }
    string GetText();
    char this[int index] { get; }
  }

  public class StringBuffer : IBuffer
  {
    private readonly string myText;

    public StringBuffer(string text)
    {
      myText = text ?? throw new ArgumentNullException(nameof(text));
    }

    public int Length => myText.Length;

    public char this[int index] => myText[index];

    public string GetText()
    {
      return myText;
    }
  }

  /// <summary>
  /// A segmented LRU cache: a new entry enters the probation segment, a hit moves it to the
  /// protected one, whose least recently used entry falls back to probation when it is full. Not
  /// thread-safe; callers lock.
  /// </summary>
  public class SlruCache<TKey, TValue>
  {
    private readonly int myProtectedCapacity;
    private readonly int myProbationCapacity;
    private readonly LinkedList<KeyValuePair<TKey, TValue>> myProtected = new LinkedList<KeyValuePair<TKey, TValue>>();
    private readonly LinkedList<KeyValuePair<TKey, TValue>> myProbation = new LinkedList<KeyValuePair<TKey, TValue>>();
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> myNodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

    public SlruCache(int capacity)
    {
      myProtectedCapacity = Math.Max(1, capacity / 2);
      myProbationCapacity = Math.Max(1, capacity - myProtectedCapacity);
    }

    public bool Lookup(TKey key, out TValue value)
    {
      if (!myNodes.TryGetValue(key, out var node))
      {
        value = default(TValue);
        return false;
      }
      value = node.Value.Value;
      node.List.Remove(node);
      myProtected.AddFirst(node);
      if (myProtected.Count > myProtectedCapacity)
      {
        var demoted = myProtected.Last;
        myProtected.RemoveLast();
        myProbation.AddFirst(demoted);
        Trim();
      }
      return true;
    }

    public void Provide(TKey key, TValue value)
    {
      if (myNodes.TryGetValue(key, out var old))
      {
        old.List.Remove(old);
        myNodes.Remove(key);
      }
      myNodes[key] = myProbation.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
      Trim();
    }

    private void Trim()
    {
      while (myProbation.Count > myProbationCapacity)
      {
        myNodes.Remove(myProbation.Last.Value.Key);
        myProbation.RemoveLast();
      }
    }
  }
}

namespace JetBrains.DocumentModel
{
  public static class DocumentUtil
  {
    /// <summary>
    /// The file's text; a byte order mark, when present, chooses the encoding, UTF-8 otherwise.
    /// </summary>
    public static string ReadTextFromFile(FileSystemPath path, bool detectEncoding)
    {
      return detectEncoding ? File.ReadAllText(path.FullPath) : File.ReadAllText(path.FullPath, System.Text.Encoding.UTF8);
    }
  }
}

namespace JetBrains.DocumentModel.Impl
{
  /// <summary>
  /// Zero-based lines and columns of a text; a line ends at LF, CR LF or a lone CR.
  /// </summary>
  public class LineIndex
  {
    private readonly List<int> myLineStarts = new List<int> { 0 };

    public LineIndex(IBuffer buffer)
    {
      for (var i = 0; i < buffer.Length; i++)
      {
        var c = buffer[i];
        if (c == '\r' && i + 1 < buffer.Length && buffer[i + 1] == '\n')
          i++;
        if (c == '\r' || c == '\n')
          myLineStarts.Add(i + 1);
      }
    }

    public (int Line, int Column) GetLineColByOffset(int offset)
    {
      var line = myLineStarts.BinarySearch(offset);
      if (line < 0)
        line = ~line - 1;
      return (line, offset - myLineStarts[line]);
    }
  }
}
