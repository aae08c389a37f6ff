// Stand-in for the outside platform: the C# language, its token types, its parser over
// Microsoft.CodeAnalysis.CSharp and the C# tree interfaces with their node classes.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.CSharp.Impl;
using JetBrains.ReSharper.Psi.CSharp.Parsing;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Impl;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Parsing;
using JetBrains.ReSharper.Psi.Resolve;
using JetBrains.ReSharper.Psi.Tree;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.ReSharper.Psi.CSharp
{
  public interface ILanguageCSharpZone : IZone { }

  public sealed class CSharpLanguage : PsiLanguageType
  {
    public static readonly CSharpLanguage Instance = new CSharpLanguage();
    private static readonly LanguageService ourService = new CSharpLanguageService();

    private CSharpLanguage() : base("CSHARP")
    {
    }

    internal override LanguageService Service => ourService;
  }

  internal sealed class CSharpLanguageService : LanguageService
  {
    /// <summary>
    /// The module and source file are ignored, so every file parses at the fixed preview language
    /// level. The real service takes the project's language level through these arguments.
    /// </summary>
    public override IParser CreateParser(CachingLexer lexer, EmptyPsiModule module, object sourceFile)
    {
      return new CSharpParser(lexer);
    }
  }
}

namespace JetBrains.ReSharper.Psi.CSharp.Parsing
{
  public interface ICSharpParser : IParser
  {
    void SetChameleonExpansionMode(bool expand);
  }

  /// <summary>
  /// Token types here are keyed by Roslyn's SyntaxKind and named after it, one shared instance per
  /// kind, unlike the real platform's own token set.
  /// </summary>
  public static class CSharpTokenType
  {
    private static readonly ConcurrentDictionary<int, TokenNodeType> ourTypes = new ConcurrentDictionary<int, TokenNodeType>();

    public static readonly TokenNodeType STATIC_KEYWORD = Of((int) SyntaxKind.StaticKeyword);
    public static readonly TokenNodeType LBRACE = Of((int) SyntaxKind.OpenBraceToken);
    public static readonly TokenNodeType RBRACE = Of((int) SyntaxKind.CloseBraceToken);

    internal static TokenNodeType Of(int rawKind)
    {
      return ourTypes.GetOrAdd(rawKind, kind => new TokenNodeType(((SyntaxKind) kind).ToString()));
    }
  }

  internal sealed class CSharpParser : ICSharpParser
  {
    private static readonly CSharpParseOptions ourOptions = new CSharpParseOptions(LanguageVersion.Preview, DocumentationMode.Parse);
    private readonly CachingLexer myLexer;

    public CSharpParser(CachingLexer lexer)
    {
      myLexer = lexer;
    }

    /// <summary>
    /// Roslyn parses every body at once, so the bodies are always expanded.
    /// </summary>
    public void SetChameleonExpansionMode(bool expand)
    {
    }

    public IFile ParseFile()
    {
      // Only the buffer's text is read. Roslyn reparses the whole text and the lexer's tokens are
      // never consumed, whereas the real parser builds its tree from the lexer's token stream.
      var tree = CSharpSyntaxTree.ParseText(myLexer.Buffer.GetText(), ourOptions);
      return new CSharpTreeBuilder().Build(tree.GetRoot());
    }
  }
}

namespace JetBrains.ReSharper.Psi.CSharp.Tree
{
  public interface IUsingDirective : ITreeNode { }

  public interface IPreprocessor : ITreeNode { }

  public interface IStartRegion : IPreprocessor
  {
    /// <summary>
    /// The text after #region, or null.
    /// </summary>
    ITreeNode Message { get; }
  }

  public interface IEndRegion : IPreprocessor { }

  public interface IBlock : ITreeNode { }

  public interface ICSharpTypeDeclaration : ITreeNode { }

  public interface IClassDeclaration : ICSharpTypeDeclaration
  {
    /// <summary>
    /// The body from { to }, or null when the declaration has none.
    /// </summary>
    ITreeNode Body { get; }
    IEnumerable<IFieldDeclaration> FieldDeclarations { get; }
  }

  public interface IStructDeclaration : ICSharpTypeDeclaration
  {
    IEnumerable<IFieldDeclaration> FieldDeclarations { get; }
  }

  /// <summary>
  /// One declared field variable.
  /// </summary>
  public interface IFieldDeclaration : ITreeNode
  {
    string DeclaredName { get; }
  }

  public interface IMethodDeclaration : ITreeNode
  {
    IEnumerable<ICSharpParameterDeclaration> ParameterDeclarations { get; }
  }

  public interface ICastExpression : ITreeNode
  {
    ITreeNode Op { get; }
  }

  public interface ILiteralExpression : ITreeNode { }

  public interface IDeclarationStatement : ITreeNode { }

  public interface ILocalVariableDeclaration : ITreeNode
  {
    string DeclaredName { get; }
  }

  public interface ICSharpParameterDeclaration : ITreeNode
  {
    string DeclaredName { get; }
  }

  public interface IReferenceExpression : ITreeNode
  {
    IReference Reference { get; }
  }

  public interface IAttributeSectionList : ITreeNode { }

  public interface IModifiersList : ITreeNode
  {
    bool HasModifier(TokenNodeType modifier);
  }

  public interface ITypeUsage : ITreeNode { }

  public interface IDeclaredTypeUsage : ITreeNode { }

  public interface IPredefinedTypeName
  {
    ITokenNode TypeKeyword { get; }
  }

  public interface IReferenceName
  {
    /// <summary>
    /// The rightmost identifier of the name.
    /// </summary>
    string ShortName { get; }
  }

  public interface IPredefinedDeclaredTypeUsage : IDeclaredTypeUsage
  {
    IPredefinedTypeName PredefinedTypeName { get; }
  }

  public interface IDynamicDeclaredTypeUsage : IDeclaredTypeUsage { }

  public interface IUserDeclaredTypeUsage : IDeclaredTypeUsage
  {
    IReferenceName TypeName { get; }
  }

  public interface IPredefinedTypeUsage : ITypeUsage
  {
    IPredefinedTypeName ScalarPredefinedTypeName { get; }
  }

  public interface IDynamicTypeUsage : ITypeUsage { }

  public interface IUserTypeUsage : ITypeUsage
  {
    IReferenceName ScalarTypeName { get; }
  }
}

namespace JetBrains.ReSharper.Psi.CSharp.Impl
{
  public sealed class UsingDirective : CompositeElement, IUsingDirective { }

  public sealed class Preprocessor : CompositeElement, IPreprocessor { }

  public sealed class StartRegion : CompositeElement, IStartRegion
  {
    public ITreeNode Message => Children.FirstOrDefault(c => c is ITokenNode t && t.GetTokenType().ToString() == "PreprocessingMessageTrivia");
  }

  public sealed class EndRegion : CompositeElement, IEndRegion { }

  public sealed class Block : CompositeElement, IBlock { }

  public sealed class ClassDeclaration : CompositeElement, IClassDeclaration
  {
    public ITreeNode Body => Children.FirstOrDefault(c => c is CompositeElement e && e.Kind == CSharpTreeBuilder.ClassBody);
    public IEnumerable<IFieldDeclaration> FieldDeclarations => this.Fields();
  }

  public sealed class StructDeclaration : CompositeElement, IStructDeclaration
  {
    public IEnumerable<IFieldDeclaration> FieldDeclarations => this.Fields();
  }

  /// <summary>
  /// Interfaces, enums and records.
  /// </summary>
  public sealed class TypeDeclaration : CompositeElement, ICSharpTypeDeclaration { }

  public sealed class MethodDeclaration : CompositeElement, IMethodDeclaration
  {
    public IEnumerable<ICSharpParameterDeclaration> ParameterDeclarations =>
      Children.OfType<CompositeElement>().Where(c => c.Kind == "ParameterList").SelectMany(c => c.Children).OfType<ICSharpParameterDeclaration>();
  }

  public sealed class CastExpression : CompositeElement, ICastExpression
  {
    public ITreeNode Op => Significant.LastOrDefault();
  }

  public sealed class LiteralExpression : CompositeElement, ILiteralExpression { }

  public sealed class DeclarationStatement : CompositeElement, IDeclarationStatement { }

  public sealed class LocalVariableDeclaration : CompositeElement, ILocalVariableDeclaration
  {
    public string DeclaredName { get; internal set; }
  }

  public sealed class FieldDeclaration : CompositeElement, IFieldDeclaration
  {
    public string DeclaredName { get; internal set; }
  }

  public sealed class ParameterDeclaration : CompositeElement, ICSharpParameterDeclaration
  {
    public string DeclaredName { get; internal set; }
  }

  /// <summary>
  /// A simple name in an expression; the node is its own reference.
  /// </summary>
  public sealed class ReferenceExpression : CompositeElement, IReferenceExpression, IReference
  {
    internal string Name { get; set; }

    public IReference Reference => this;

    public string GetName()
    {
      return Name;
    }
  }

  public sealed class AttributeSectionList : CompositeElement, IAttributeSectionList { }

  public sealed class ModifiersList : CompositeElement, IModifiersList
  {
    public bool HasModifier(TokenNodeType modifier)
    {
      return Children.Any(c => c is ITokenNode t && t.GetTokenType() == modifier);
    }
  }

  public sealed class PredefinedDeclaredTypeUsage : CompositeElement, IPredefinedDeclaredTypeUsage, IPredefinedTypeName
  {
    public IPredefinedTypeName PredefinedTypeName => this;
    public ITokenNode TypeKeyword => Significant.OfType<ITokenNode>().FirstOrDefault();
  }

  public sealed class DynamicDeclaredTypeUsage : CompositeElement, IDynamicDeclaredTypeUsage { }

  public sealed class UserDeclaredTypeUsage : CompositeElement, IUserDeclaredTypeUsage, IReferenceName
  {
    public IReferenceName TypeName => this;
    public string ShortName { get; internal set; }
  }

  /// <summary>
  /// Array, nullable, tuple and other composed types of declarations.
  /// </summary>
  public sealed class DeclaredTypeUsage : CompositeElement, IDeclaredTypeUsage { }

  public sealed class PredefinedTypeUsage : CompositeElement, IPredefinedTypeUsage, IPredefinedTypeName
  {
    public IPredefinedTypeName ScalarPredefinedTypeName => this;
    public ITokenNode TypeKeyword => Significant.OfType<ITokenNode>().FirstOrDefault();
  }

  public sealed class DynamicTypeUsage : CompositeElement, IDynamicTypeUsage { }

  public sealed class UserTypeUsage : CompositeElement, IUserTypeUsage, IReferenceName
  {
    public IReferenceName ScalarTypeName => this;
    public string ShortName { get; internal set; }
  }

  public sealed class TypeUsage : CompositeElement, ITypeUsage { }

  internal static class CSharpTreeEx
  {
    /// <summary>
    /// The fields that the type declares itself, not those of nested types.
    /// </summary>
    public static IEnumerable<IFieldDeclaration> Fields(this CompositeElement type)
    {
      return type.Find<IFieldDeclaration>(e => !(e is ICSharpTypeDeclaration) && !(e is IBlock));
    }
  }

  internal sealed class CSharpTreeBuilder : RoslynTreeBuilder
  {
    internal const string ClassBody = "ClassBody";

    protected override TokenNodeType GetTokenType(int rawKind)
    {
      return CSharpTokenType.Of(rawKind);
    }

    protected override string GetKindName(int rawKind)
    {
      return ((SyntaxKind) rawKind).ToString();
    }

    protected override IEnumerable<(SyntaxNodeOrToken First, SyntaxNodeOrToken Last, CompositeElement Node)> Groups(SyntaxNode node)
    {
      var groups = Group<SyntaxNode>(node, "Modifiers", () => new ModifiersList { Kind = "ModifiersList" });
      if (node is BaseTypeDeclarationSyntax type && !type.OpenBraceToken.IsKind(SyntaxKind.None))
        groups = groups.Append((type.OpenBraceToken, type.CloseBraceToken, new CompositeElement { Kind = ClassBody }));
      // The foreach and catch variables are tokens of their statement.
      var local = node switch { ForEachStatementSyntax f => f.Identifier, CatchDeclarationSyntax c => c.Identifier, _ => default };
      if (!local.IsKind(SyntaxKind.None))
        groups = groups.Append((local, local, new LocalVariableDeclaration { Kind = "LocalVariableDeclaration", DeclaredName = local.ValueText }));
      return groups;
    }

    protected override CompositeElement Create(SyntaxNode node)
    {
      switch (node)
      {
        case CompilationUnitSyntax _: return new PsiFile(CSharpLanguage.Instance);
        case UsingDirectiveSyntax _: return new UsingDirective();
        case DocumentationCommentTriviaSyntax _: return new DocCommentBlock();
        case RegionDirectiveTriviaSyntax _: return new StartRegion();
        case EndRegionDirectiveTriviaSyntax _: return new EndRegion();
        case DirectiveTriviaSyntax _: return new Preprocessor();
        case SkippedTokensTriviaSyntax _: return new ErrorElement();
        case BlockSyntax _: return new Block();
        case ClassDeclarationSyntax _: return new ClassDeclaration();
        case StructDeclarationSyntax _: return new StructDeclaration();
        case BaseTypeDeclarationSyntax _: return new TypeDeclaration();
        case MethodDeclarationSyntax _: return new MethodDeclaration();
        case CastExpressionSyntax _: return new CastExpression();
        case LiteralExpressionSyntax _: return new LiteralExpression();
        case LocalDeclarationStatementSyntax _: return new DeclarationStatement();
        // Each declarator becomes its own field node. Declarators of event fields fall to the
        // default case and get a plain element, where the real tree has event declaration nodes.
        case VariableDeclaratorSyntax v when v.Parent?.Parent is FieldDeclarationSyntax:
          return new FieldDeclaration { DeclaredName = v.Identifier.ValueText };
        case VariableDeclaratorSyntax v when !(v.Parent?.Parent is EventFieldDeclarationSyntax):
          return new LocalVariableDeclaration { DeclaredName = v.Identifier.ValueText };
        case SingleVariableDesignationSyntax d: return new LocalVariableDeclaration { DeclaredName = d.Identifier.ValueText };
        case ParameterSyntax p: return new ParameterDeclaration { DeclaredName = p.Identifier.ValueText };
        case AttributeListSyntax _: return new AttributeSectionList();
        case TypeSyntax t when IsTypeUsage(t): return CreateTypeUsage(t, IsDeclared(t));
        // Only simple names become reference expressions. In a member access such as a.b, the
        // whole expression gets a generic node and just b is a reference, whereas in the real tree
        // a.b is itself a reference expression with a as its qualifier.
        case SimpleNameSyntax s when IsReference(s): return new ReferenceExpression { Name = s.Identifier.ValueText };
        default: return CreateElement(node);
      }
    }

    /// <summary>
    /// Type syntax that is not part of a qualified name; a name only where a type must stand.
    /// </summary>
    private static bool IsTypeUsage(TypeSyntax type)
    {
      if (type.Parent is QualifiedNameSyntax || type.Parent is AliasQualifiedNameSyntax)
        return false;
      return !(type is NameSyntax) || SyntaxFacts.IsInTypeOnlyContext(type);
    }

    /// <summary>
    /// A simple name that is neither a namespace or type, nor a name being declared or given.
    /// </summary>
    private static bool IsReference(SimpleNameSyntax name)
    {
      return !SyntaxFacts.IsInNamespaceOrTypeContext(name) && !(name.Parent is NameEqualsSyntax || name.Parent is NameColonSyntax ||
        name.Parent is BaseNamespaceDeclarationSyntax || name.Parent is TypeParameterConstraintClauseSyntax);
    }

    /// <summary>
    /// The type of a local, field, parameter, method or property.
    /// </summary>
    private static bool IsDeclared(TypeSyntax type)
    {
      switch (type.Parent)
      {
        case VariableDeclarationSyntax v: return v.Type == type;
        case ParameterSyntax p: return p.Type == type;
        case MethodDeclarationSyntax m: return m.ReturnType == type;
        case LocalFunctionStatementSyntax l: return l.ReturnType == type;
        case BasePropertyDeclarationSyntax b: return b.Type == type;
        default: return false;
      }
    }

    private static CompositeElement CreateTypeUsage(TypeSyntax type, bool declared)
    {
      if (type is PredefinedTypeSyntax)
        return declared ? new PredefinedDeclaredTypeUsage() : (CompositeElement) new PredefinedTypeUsage();
      var name = type is SimpleNameSyntax s ? s.Identifier.ValueText
        : type is QualifiedNameSyntax q ? q.Right.Identifier.ValueText
        : (type as AliasQualifiedNameSyntax)?.Name.Identifier.ValueText;
      if (name == "dynamic" && type is IdentifierNameSyntax)
        return declared ? new DynamicDeclaredTypeUsage() : (CompositeElement) new DynamicTypeUsage();
      if (name != null)
        return declared ? new UserDeclaredTypeUsage { ShortName = name } : (CompositeElement) new UserTypeUsage { ShortName = name };
      return declared ? new DeclaredTypeUsage() : (CompositeElement) new TypeUsage();
    }
  }
}
