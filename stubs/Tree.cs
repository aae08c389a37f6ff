// Stand-in for the outside platform: languages, file types, the language manager and the syntax
// tree core that turns a Roslyn tree into the platform's tree (leaves are tokens and trivia, and
// read in order they give the file's text).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Parsing;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.VB;
using JetBrains.Text;
using JetBrains.Util;
using Microsoft.CodeAnalysis;

namespace JetBrains.ProjectModel
{
  public class ProjectFileType
  {
    internal static readonly ProjectFileType CSharp = new ProjectFileType("CSHARP");
    internal static readonly ProjectFileType VB = new ProjectFileType("VBASIC");

    protected ProjectFileType(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override string ToString()
    {
      return Name;
    }
  }

  public sealed class UnknownProjectFileType : ProjectFileType
  {
    public static readonly UnknownProjectFileType Instance = new UnknownProjectFileType();

    private UnknownProjectFileType() : base("UNKNOWN")
    {
    }
  }

  /// <summary>
  /// Maps a file's extension, in any case, to its file type.
  /// </summary>
  [ShellComponent]
  public class ProjectFileExtensions
  {
    public ProjectFileType GetFileType(FileSystemPath path)
    {
      switch (path.ExtensionWithDot.ToLowerInvariant())
      {
        case ".cs": return ProjectFileType.CSharp;
        case ".vb": return ProjectFileType.VB;
        default: return UnknownProjectFileType.Instance;
      }
    }
  }
}

namespace JetBrains.ReSharper.Psi
{
  /// <summary>
  /// The CLR languages' zone; it brings the C# and VB language zones along.
  /// </summary>
  public interface IClrPsiLanguageZone : IZone, IRequire<ILanguageCSharpZone>, IRequire<ILanguageVBZone> { }

  public abstract class PsiLanguageType
  {
    protected PsiLanguageType(string name)
    {
      Name = name;
    }

    public string Name { get; }

    internal abstract LanguageService Service { get; }

    /// <summary>
    /// The language whose type is given, by its static Instance field.
    /// </summary>
    internal static PsiLanguageType Get(Type type)
    {
      return (PsiLanguageType) type.GetField("Instance").GetValue(null);
    }

    public override string ToString()
    {
      return Name;
    }
  }

  public sealed class UnknownLanguage : PsiLanguageType
  {
    public static readonly UnknownLanguage Instance = new UnknownLanguage();

    private UnknownLanguage() : base("UNKNOWN")
    {
    }

    internal override LanguageService Service => null;
  }

  public static class PsiLanguageTypeExtensions
  {
    /// <summary>
    /// The language's service, null for the unknown language.
    /// </summary>
    public static LanguageService LanguageService(this PsiLanguageType language)
    {
      return language.Service;
    }
  }

  /// <summary>
  /// Marks a per-language service class with its language.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class LanguageAttribute : Attribute
  {
    public LanguageAttribute(Type languageType)
    {
      LanguageType = languageType;
    }

    public Type LanguageType { get; }
  }

  /// <summary>
  /// A language's lexer and parser.
  /// </summary>
  public abstract class LanguageService
  {
    public CachingLexer CreateCachingLexer(IBuffer buffer)
    {
      return new CachingLexer(buffer);
    }

    public abstract IParser CreateParser(CachingLexer lexer, EmptyPsiModule module, object sourceFile);
  }

  /// <summary>
  /// Finds the loaded classes marked with [Language] and creates each with its language's service.
  /// </summary>
  [ShellComponent]
  public class LanguageManager
  {
    private readonly List<KeyValuePair<PsiLanguageType, object>> myServices = new List<KeyValuePair<PsiLanguageType, object>>();

    public LanguageManager(ComponentCatalogue catalogue)
    {
      foreach (var type in catalogue.LoadedTypes.Where(t => !t.IsAbstract))
      {
        var attribute = type.GetCustomAttribute<LanguageAttribute>();
        if (attribute == null)
          continue;
        var language = PsiLanguageType.Get(attribute.LanguageType);
        myServices.Add(new KeyValuePair<PsiLanguageType, object>(language, Activator.CreateInstance(type, language.Service)));
      }
      Instance = this;
    }

    /// <summary>
    /// The manager created last.
    /// </summary>
    public static LanguageManager Instance { get; private set; }

    /// <summary>
    /// The language's service of the given type, or null.
    /// </summary>
    public T TryGetService<T>(PsiLanguageType language) where T : class
    {
      return myServices.Where(s => s.Key == language).Select(s => s.Value).OfType<T>().FirstOrDefault();
    }
  }

  public class PsiProjectFileTypeCoordinator
  {
    public static readonly PsiProjectFileTypeCoordinator Instance = new PsiProjectFileTypeCoordinator();

    /// <summary>
    /// The language of a file type; the unknown language for a type it doesn't know.
    /// </summary>
    public PsiLanguageType GetPrimaryPsiLanguageType(ProjectFileType type)
    {
      if (type == ProjectFileType.CSharp)
        return CSharpLanguage.Instance;
      if (type == ProjectFileType.VB)
        return VBLanguage.Instance;
      return UnknownLanguage.Instance;
    }
  }

  /// <summary>
  /// Sets the universal compilation context on this thread, unless one is set, until disposed.
  /// Nothing in the stand-in resolves, so nothing reads it.
  /// </summary>
  public sealed class CompilationContextCookie : IDisposable
  {
    [ThreadStatic] private static bool ourIsSet;
    private readonly bool mySetHere;

    private CompilationContextCookie(bool setHere)
    {
      mySetHere = setHere;
    }

    public static IDisposable GetExplicitUniversalContextIfNotSet()
    {
      var setHere = !ourIsSet;
      ourIsSet = true;
      return new CompilationContextCookie(setHere);
    }

    public void Dispose()
    {
      if (mySetHere)
        ourIsSet = false;
    }
  }

  public struct TreeOffset : IComparable<TreeOffset>
  {
    public TreeOffset(int offset)
    {
      Offset = offset;
    }

    public int Offset { get; }

    public int CompareTo(TreeOffset other)
    {
      return Offset.CompareTo(other.Offset);
    }

    public override string ToString()
    {
      return Offset.ToString();
    }
  }

  public struct TreeTextRange
  {
    public TreeTextRange(TreeOffset startOffset, TreeOffset endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public TreeOffset StartOffset { get; }
    public TreeOffset EndOffset { get; }
    public int Length => EndOffset.Offset - StartOffset.Offset;

    /// <summary>
    /// True when the ranges share a point, touching ends included.
    /// </summary>
    public bool IntersectsOrContacts(ref TreeTextRange other)
    {
      return StartOffset.Offset <= other.EndOffset.Offset && other.StartOffset.Offset <= EndOffset.Offset;
    }

    public override string ToString()
    {
      return "(" + StartOffset + "-" + EndOffset + ")";
    }
  }

  public interface IRecursiveElementProcessor
  {
    bool InteriorShouldBeProcessed(ITreeNode element);
    void ProcessBeforeInterior(ITreeNode element);
    void ProcessAfterInterior(ITreeNode element);
    bool ProcessingIsFinished { get; }
  }

  /// <summary>
  /// Calls the action on each node of type T in a subtree, its root included.
  /// </summary>
  public class RecursiveElementProcessor<T> : IRecursiveElementProcessor where T : class, ITreeNode
  {
    private readonly Action<T> myAction;

    public RecursiveElementProcessor(Action<T> action)
    {
      myAction = action;
    }

    public void Process(ITreeNode root)
    {
      ProcessBeforeInterior(root);
      root.ProcessDescendants(this);
      ProcessAfterInterior(root);
    }

    public bool InteriorShouldBeProcessed(ITreeNode element)
    {
      return true;
    }

    public void ProcessBeforeInterior(ITreeNode element)
    {
      if (element is T t)
        myAction(t);
    }

    public void ProcessAfterInterior(ITreeNode element)
    {
    }

    public bool ProcessingIsFinished => false;
  }
}

namespace JetBrains.ReSharper.Psi.Modules
{
  /// <summary>
  /// A module of no project, for files parsed on their own.
  /// </summary>
  public class EmptyPsiModule
  {
    public EmptyPsiModule(ISolution solution)
    {
      Solution = solution;
    }

    public ISolution Solution { get; }
  }
}

namespace JetBrains.ReSharper.Psi.Parsing
{
  /// <summary>
  /// A kind of leaf: one shared instance per Roslyn token or trivia kind of a language; its name is
  /// the kind's name. Trivia kinds are filtered.
  /// </summary>
  public sealed class TokenNodeType
  {
    private readonly string myName;

    internal TokenNodeType(string name)
    {
      myName = name;
      IsFiltered = name.EndsWith("Trivia", StringComparison.Ordinal);
      IsWhitespace = name == "WhitespaceTrivia" || name == "EndOfLineTrivia";
      IsComment = name.EndsWith("CommentTrivia", StringComparison.Ordinal) && !name.Contains("Documentation");
    }

    public bool IsWhitespace { get; }
    public bool IsComment { get; }
    public bool IsFiltered { get; }

    public override string ToString()
    {
      return myName;
    }
  }

  /// <summary>
  /// The text that a parser reads; Roslyn does the lexing as it parses.
  /// </summary>
  public class CachingLexer
  {
    public CachingLexer(IBuffer buffer)
    {
      Buffer = buffer;
    }

    public IBuffer Buffer { get; }
  }

  public interface IParser
  {
    IFile ParseFile();
  }
}

namespace JetBrains.ReSharper.Psi.Resolve
{
  public interface IReference
  {
    string GetName();
  }
}

namespace JetBrains.ReSharper.Psi.Tree
{
  public interface ITreeNode
  {
    ITreeNode FirstChild { get; }
    ITreeNode NextSibling { get; }
    PsiLanguageType Language { get; }
    UserDataHolder UserData { get; }
    IFile GetContainingFile();
    T GetContainingNode<T>(bool returnThis = false) where T : class, ITreeNode;
    string GetText();
    int GetTextLength();
    bool IsFiltered();
    void ProcessDescendants(IRecursiveElementProcessor processor);
  }

  public interface ITokenNode : ITreeNode
  {
    TokenNodeType GetTokenType();
  }

  public interface IFile : ITreeNode
  {
    int ModificationCounter { get; }
  }

  public interface IErrorElement : ITreeNode { }

  public interface IDocCommentBlock : ITreeNode { }
}

namespace JetBrains.ReSharper.Psi.ExtensionsAPI.Tree
{
  public static class SandBoxEx
  {
    /// <summary>
    /// Attaches the file to the module.
    /// </summary>
    public static void CreateSandBoxFor(this IFile file, EmptyPsiModule module)
    {
      ((Impl.PsiFile) file).Module = module;
    }
  }
}

namespace JetBrains.ReSharper.Psi.Impl
{
  public abstract class TreeElement : ITreeNode
  {
    private UserDataHolder myUserData;
    internal CompositeElement Parent { get; set; }
    internal TreeElement Next { get; set; }
    /// <summary>
    /// Set on trivia leaves and on the nodes of structured trivia (directives, doc comments,
    /// skipped tokens).
    /// </summary>
    internal bool IsTrivia { get; set; }
    internal int Length { get; set; }

    public abstract ITreeNode FirstChild { get; }
    public ITreeNode NextSibling => Next;
    public virtual PsiLanguageType Language => Parent?.Language;
    public UserDataHolder UserData => myUserData ?? (myUserData = new UserDataHolder());

    public IFile GetContainingFile()
    {
      var element = this;
      while (element.Parent != null)
        element = element.Parent;
      return element as IFile;
    }

    public T GetContainingNode<T>(bool returnThis = false) where T : class, ITreeNode
    {
      for (var element = returnThis ? this : Parent; element != null; element = element.Parent)
        if (element is T t)
          return t;
      return null;
    }

    public string GetText()
    {
      var builder = new StringBuilder(Length);
      AppendText(builder);
      return builder.ToString();
    }

    public int GetTextLength()
    {
      return Length;
    }

    public virtual bool IsFiltered()
    {
      return false;
    }

    public void ProcessDescendants(IRecursiveElementProcessor processor)
    {
      for (var child = FirstChild; child != null && !processor.ProcessingIsFinished; child = child.NextSibling)
      {
        processor.ProcessBeforeInterior(child);
        if (processor.InteriorShouldBeProcessed(child))
          child.ProcessDescendants(processor);
        processor.ProcessAfterInterior(child);
      }
    }

    internal abstract void AppendText(StringBuilder builder);
  }

  public class TokenElement : TreeElement, ITokenNode
  {
    private readonly TokenNodeType myType;
    private readonly string myText;

    internal TokenElement(TokenNodeType type, string text)
    {
      myType = type;
      myText = text;
      Length = text.Length;
    }

    public override ITreeNode FirstChild => null;

    public TokenNodeType GetTokenType()
    {
      return myType;
    }

    public override bool IsFiltered()
    {
      return myType.IsFiltered;
    }

    internal override void AppendText(StringBuilder builder)
    {
      builder.Append(myText);
    }

    public override string ToString()
    {
      return myText;
    }
  }

  /// <summary>
  /// Whitespace and line-end leaves.
  /// </summary>
  public sealed class Whitespace : TokenElement
  {
    internal Whitespace(TokenNodeType type, string text) : base(type, text)
    {
    }
  }

  /// <summary>
  /// A node with children; its kind is the Roslyn kind, or the synthetic node's name.
  /// </summary>
  public class CompositeElement : TreeElement
  {
    private TreeElement myFirstChild;
    internal string Kind { get; set; }

    public override ITreeNode FirstChild => myFirstChild;

    internal IEnumerable<TreeElement> Children
    {
      get
      {
        for (var child = myFirstChild; child != null; child = child.Next)
          yield return child;
      }
    }

    /// <summary>
    /// The children that are not trivia, in order.
    /// </summary>
    internal List<TreeElement> Significant => Children.Where(c => !c.IsTrivia).ToList();

    internal void SetChildren(List<TreeElement> children)
    {
      myFirstChild = children.FirstOrDefault();
      Length = 0;
      for (var i = 0; i < children.Count; i++)
      {
        children[i].Parent = this;
        children[i].Next = i + 1 < children.Count ? children[i + 1] : null;
        Length += children[i].Length;
      }
    }

    /// <summary>
    /// The descendants of type T, not looking inside nodes that the filter refuses.
    /// </summary>
    internal IEnumerable<T> Find<T>(Func<CompositeElement, bool> enter) where T : class
    {
      foreach (var child in Children)
      {
        if (child is T t)
          yield return t;
        if (child is CompositeElement composite && !child.IsTrivia && enter(composite))
          foreach (var found in composite.Find<T>(enter))
            yield return found;
      }
    }

    internal override void AppendText(StringBuilder builder)
    {
      for (var child = myFirstChild; child != null; child = child.Next)
        child.AppendText(builder);
    }

    public override string ToString()
    {
      return Kind;
    }
  }

  /// <summary>
  /// A node of a Roslyn syntax class that no tree interface stands for: each syntax class gives
  /// the node a runtime class of its own.
  /// </summary>
  public sealed class SyntaxElement<TSyntax> : CompositeElement where TSyntax : SyntaxNode { }

  public sealed class PsiFile : CompositeElement, IFile
  {
    private readonly PsiLanguageType myLanguage;

    internal PsiFile(PsiLanguageType language)
    {
      myLanguage = language;
    }

    public override PsiLanguageType Language => myLanguage;

    /// <summary>
    /// The stand-in's trees are never edited, so the counter stays as it was made.
    /// </summary>
    public int ModificationCounter { get; }

    internal EmptyPsiModule Module { get; set; }
  }

  public sealed class ErrorElement : CompositeElement, IErrorElement { }

  public sealed class DocCommentBlock : CompositeElement, IDocCommentBlock { }

  /// <summary>
  /// Builds the tree of a Roslyn syntax tree. Every token and trivia becomes a leaf (structured
  /// trivia a node); a token's leading trivia move up to stand before the highest node that the
  /// token begins, its trailing trivia after the highest node that it ends, and the file node keeps
  /// what reaches it. A language gives the node class of each Roslyn node and the synthetic nodes
  /// that group runs of a node's children.
  /// </summary>
  internal abstract class RoslynTreeBuilder
  {
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> ourProperties = new ConcurrentDictionary<(Type, string), PropertyInfo>();
    private static readonly ConcurrentDictionary<Type, Type> ourElementTypes = new ConcurrentDictionary<Type, Type>();

    private sealed class Part
    {
      public List<TreeElement> Leading { get; set; } = new List<TreeElement>();
      public TreeElement Node { get; set; }
      public List<TreeElement> Trailing { get; set; } = new List<TreeElement>();
    }

    protected abstract TokenNodeType GetTokenType(int rawKind);

    protected abstract string GetKindName(int rawKind);

    /// <summary>
    /// A new node of the class that stands for the Roslyn node.
    /// </summary>
    protected abstract CompositeElement Create(SyntaxNode node);

    /// <summary>
    /// Runs of the node's children, from First to Last, that a new synthetic node groups.
    /// </summary>
    protected abstract IEnumerable<(SyntaxNodeOrToken First, SyntaxNodeOrToken Last, CompositeElement Node)> Groups(SyntaxNode node);

    /// <summary>
    /// True for a group that keeps the trivia before its first child, from the first that is not
    /// whitespace.
    /// </summary>
    protected virtual bool KeepsLeadingTrivia(CompositeElement group)
    {
      return false;
    }

    /// <summary>
    /// A new node of the class that stands for the Roslyn node's syntax class.
    /// </summary>
    protected static CompositeElement CreateElement(SyntaxNode node)
    {
      return (CompositeElement) Activator.CreateInstance(ourElementTypes.GetOrAdd(node.GetType(), t => typeof(SyntaxElement<>).MakeGenericType(t)));
    }

    public PsiFile Build(SyntaxNode root)
    {
      var part = BuildNode(root, false);
      var file = (PsiFile) part.Node;
      file.SetChildren(part.Leading.Concat(file.Children).Concat(part.Trailing).ToList());
      return file;
    }

    /// <summary>
    /// The run of the node's tokens that its property of that name holds, as a group.
    /// </summary>
    protected static IEnumerable<(SyntaxNodeOrToken, SyntaxNodeOrToken, CompositeElement)> Group<T>(SyntaxNode node, string property, Func<CompositeElement> create)
      where T : SyntaxNode
    {
      var info = ourProperties.GetOrAdd((node.GetType(), property), key => key.Item1.GetProperties().FirstOrDefault(p => p.Name == key.Item2));
      var value = info?.GetValue(node);
      if (value is SyntaxTokenList tokens && tokens.Count > 0)
        yield return (tokens.First(), tokens.Last(), create());
      if (value is SyntaxList<T> nodes && nodes.Count > 0)
        yield return ((SyntaxNode) nodes.First(), (SyntaxNode) nodes.Last(), create());
    }

    private Part BuildNode(SyntaxNode node, bool keepEdges)
    {
      var children = node.ChildNodesAndTokens().ToList();
      var parts = children.Select(c => c.IsToken ? BuildToken(c.AsToken()) : BuildNode(c.AsNode(), false)).ToList();
      var groups = Groups(node)
        .Select(g => (Start: children.IndexOf(g.First), End: children.IndexOf(g.Last), g.Node))
        .Where(g => g.Start >= 0 && g.End >= g.Start)
        .OrderByDescending(g => g.Start);
      foreach (var group in groups)
      {
        var grouped = Compose(group.Node, parts.GetRange(group.Start, group.End - group.Start + 1), false, KeepsLeadingTrivia(group.Node));
        parts.RemoveRange(group.Start, group.End - group.Start + 1);
        parts.Insert(group.Start, grouped);
      }
      var element = Create(node);
      element.Kind = element.Kind ?? GetKindName(node.RawKind);
      return Compose(element, parts, keepEdges, false);
    }

    private Part BuildToken(SyntaxToken token)
    {
      var type = GetTokenType(token.RawKind);
      return new Part
      {
        Leading = token.LeadingTrivia.Select(BuildTrivia).ToList(),
        // The end of file token has no text; the trivia before it stay.
        Node = type.ToString() == "EndOfFileToken" ? null : NewLeaf(type, token.Text),
        Trailing = token.TrailingTrivia.Select(BuildTrivia).ToList()
      };
    }

    private TreeElement BuildTrivia(SyntaxTrivia trivia)
    {
      var element = trivia.HasStructure ? BuildNode(trivia.GetStructure(), true).Node : NewLeaf(GetTokenType(trivia.RawKind), trivia.ToFullString());
      element.IsTrivia = true;
      return element;
    }

    private static TreeElement NewLeaf(TokenNodeType type, string text)
    {
      return type.IsWhitespace ? new Whitespace(type, text) : new TokenElement(type, text);
    }

    /// <summary>
    /// Makes the parts the children of the node, but for the trivia before its first and after
    /// its last text that is not trivia, which the node hands up unless it keeps its edges; one that
    /// keeps its leading trivia hands up only the whitespace before them.
    /// </summary>
    private static Part Compose(CompositeElement node, IEnumerable<Part> parts, bool keepEdges, bool keepLeading)
    {
      var items = new List<TreeElement>();
      foreach (var part in parts)
      {
        items.AddRange(part.Leading);
        if (part.Node != null)
          items.Add(part.Node);
        items.AddRange(part.Trailing);
      }
      var first = items.FindIndex(e => (!e.IsTrivia || keepLeading && !(e is Whitespace)) && e.Length > 0);
      var last = items.FindLastIndex(e => !e.IsTrivia && e.Length > 0);
      var result = new Part { Node = node };
      var children = new List<TreeElement>();
      for (var i = 0; i < items.Count; i++)
      {
        if (keepEdges || !items[i].IsTrivia || (first <= i && i <= last))
          children.Add(items[i]);
        else if (first < 0 || i < first)
          result.Leading.Add(items[i]);
        else
          result.Trailing.Add(items[i]);
      }
      node.SetChildren(children);
      return result;
    }
  }
}
