// Stand-in for the outside platform: the Visual Basic language, its token types, its parser over
// Microsoft.CodeAnalysis.VisualBasic and the VB tree interfaces with their node classes.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.Impl;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Parsing;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.VB.Impl;
using JetBrains.ReSharper.Psi.VB.Parsing;
using JetBrains.ReSharper.Psi.VB.Tree;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace JetBrains.ReSharper.Psi.VB
{
  public interface ILanguageVBZone : IZone { }

  public sealed class VBLanguage : PsiLanguageType
  {
    public static readonly VBLanguage Instance = new VBLanguage();
    private static readonly LanguageService ourService = new VBLanguageService();

    private VBLanguage() : base("VBASIC")
    {
    }

    internal override LanguageService Service => ourService;
  }

  internal sealed class VBLanguageService : LanguageService
  {
    /// <summary>
    /// The module and source file are ignored, so every file parses at the latest language version,
    /// whatever the project sets.
    /// </summary>
    public override IParser CreateParser(CachingLexer lexer, EmptyPsiModule module, object sourceFile)
    {
      return new VBParser(lexer);
    }
  }
}

namespace JetBrains.ReSharper.Psi.VB.Parsing
{
  public interface IVBParser : IParser
  {
    /// <summary>
    /// The strategy that opens every lazily parsed body.
    /// </summary>
    object OpenChameleonStrategy { get; }

    IFile ParseFile(object chameleonStrategy);
  }

  public static class VBTokenType
  {
    private static readonly ConcurrentDictionary<int, TokenNodeType> ourTypes = new ConcurrentDictionary<int, TokenNodeType>();

    public static readonly TokenNodeType STATIC_KEYWORD = Of((int) SyntaxKind.StaticKeyword);
    public static readonly TokenNodeType SHARED_KEYWORD = Of((int) SyntaxKind.SharedKeyword);
    public static readonly TokenNodeType LBRACE = Of((int) SyntaxKind.OpenBraceToken);
    public static readonly TokenNodeType RBRACE = Of((int) SyntaxKind.CloseBraceToken);

    internal static TokenNodeType Of(int rawKind)
    {
      return ourTypes.GetOrAdd(rawKind, kind => new TokenNodeType(((SyntaxKind) kind).ToString()));
    }
  }

  internal sealed class VBParser : IVBParser
  {
    private static readonly VisualBasicParseOptions ourOptions = new VisualBasicParseOptions(LanguageVersion.Latest, DocumentationMode.Parse);
    private readonly CachingLexer myLexer;

    public VBParser(CachingLexer lexer)
    {
      myLexer = lexer;
    }

    /// <summary>
    /// Roslyn parses every body at once, so there is only the one strategy.
    /// </summary>
    public object OpenChameleonStrategy => this;

    public IFile ParseFile(object chameleonStrategy)
    {
      return ParseFile();
    }

    public IFile ParseFile()
    {
      // Only the buffer's text is read. Roslyn reparses the whole text and the lexer's tokens are
      // never consumed, unlike the real parser, which reads the lexer's token stream.
      var tree = VisualBasicSyntaxTree.ParseText(myLexer.Buffer.GetText(), ourOptions);
      return new VBTreeBuilder().Build(tree.GetRoot());
    }
  }
}

namespace JetBrains.ReSharper.Psi.VB.Tree
{
  public interface IPreprocessorDirective : ITreeNode { }

  public interface IRegionPreprocessorDirective : IPreprocessorDirective
  {
    /// <summary>
    /// The region's name, a string literal token, or null.
    /// </summary>
    ITreeNode RegionWord { get; }
  }

  public interface IEndRegionPreprocessorDirective : IPreprocessorDirective { }

  public interface IImportDirective : ITreeNode { }

  public interface IImportClause : ITreeNode { }

  public interface IImportAliasClause : ITreeNode { }

  /// <summary>
  /// Roslyn has no node for the run of a file's Imports statements, so no node is one.
  /// </summary>
  public interface IImportDirectivesSection : ITreeNode { }

  public interface IModifiersList : ITreeNode
  {
    bool HasModifier(TokenNodeType modifier);
  }

  public interface IImplementsClause : ITreeNode { }

  public interface IClassBaseClause : ITreeNode { }

  public interface IBlock : ITreeNode { }

  public interface IClassDeclaration : ITreeNode { }

  public interface ICastExpression : ITreeNode
  {
    ITreeNode Expression { get; }
  }

  public interface ILocalDeclarationStatement : ITreeNode { }

  public interface ILocalVariableDeclaration : ITreeNode { }

  public interface IVBParameterDeclaration : ITreeNode { }

  public interface IVBLiteralExpression : ITreeNode { }

  public interface IAttributeList : ITreeNode { }

  public interface IReferenceName
  {
    /// <summary>
    /// The dotted name as written.
    /// </summary>
    string QualifiedName { get; }
  }

  public interface IUserDeclaredTypeUsage : ITreeNode
  {
    IReferenceName TypeName { get; }
  }

  public interface IUserTypeUsage : ITreeNode
  {
    IReferenceName TypeName { get; }
  }
}

namespace JetBrains.ReSharper.Psi.VB.Impl
{
  public sealed class PreprocessorDirective : CompositeElement, IPreprocessorDirective { }

  public sealed class RegionPreprocessorDirective : CompositeElement, IRegionPreprocessorDirective
  {
    public ITreeNode RegionWord => Children.FirstOrDefault(c => c is ITokenNode t && t.GetTokenType().ToString() == "StringLiteralToken");
  }

  public sealed class EndRegionPreprocessorDirective : CompositeElement, IEndRegionPreprocessorDirective { }

  public sealed class ImportDirective : CompositeElement, IImportDirective { }

  public sealed class ImportClause : CompositeElement, IImportClause { }

  public sealed class ImportAliasClause : CompositeElement, IImportAliasClause { }

  public sealed class ModifiersList : CompositeElement, IModifiersList
  {
    public bool HasModifier(TokenNodeType modifier)
    {
      return Children.Any(c => c is ITokenNode t && t.GetTokenType() == modifier);
    }
  }

  public sealed class ImplementsClause : CompositeElement, IImplementsClause { }

  public sealed class ClassBaseClause : CompositeElement, IClassBaseClause { }

  public sealed class Block : CompositeElement, IBlock { }

  public sealed class ClassDeclaration : CompositeElement, IClassDeclaration { }

  /// <summary>
  /// CType, DirectCast, TryCast and the predefined casts: the expression is the third part, after
  /// the keyword and the parenthesis.
  /// </summary>
  public sealed class CastExpression : CompositeElement, ICastExpression
  {
    public ITreeNode Expression => Significant.ElementAtOrDefault(2);
  }

  public sealed class LocalDeclarationStatement : CompositeElement, ILocalDeclarationStatement { }

  public sealed class LocalVariableDeclaration : CompositeElement, ILocalVariableDeclaration { }

  public sealed class VBParameterDeclaration : CompositeElement, IVBParameterDeclaration { }

  public sealed class VBLiteralExpression : CompositeElement, IVBLiteralExpression { }

  public sealed class AttributeList : CompositeElement, IAttributeList { }

  public sealed class UserDeclaredTypeUsage : CompositeElement, IUserDeclaredTypeUsage, IReferenceName
  {
    public IReferenceName TypeName => this;
    public string QualifiedName { get; internal set; }
  }

  public sealed class UserTypeUsage : CompositeElement, IUserTypeUsage, IReferenceName
  {
    public IReferenceName TypeName => this;
    public string QualifiedName { get; internal set; }
  }

  internal sealed class VBTreeBuilder : RoslynTreeBuilder
  {
    protected override TokenNodeType GetTokenType(int rawKind)
    {
      return VBTokenType.Of(rawKind);
    }

    protected override string GetKindName(int rawKind)
    {
      return ((SyntaxKind) rawKind).ToString();
    }

    /// <summary>
    /// The modifiers of a declaration, and the statements of each block construct.
    /// </summary>
    protected override IEnumerable<(SyntaxNodeOrToken First, SyntaxNodeOrToken Last, CompositeElement Node)> Groups(SyntaxNode node)
    {
      return Group<SyntaxNode>(node, "Modifiers", () => new ModifiersList { Kind = "ModifiersList" })
        .Concat(Group<StatementSyntax>(node, "Statements", () => new Block { Kind = "Block" }));
    }

    /// <summary>
    /// The trivia before a block's first statement, a #Region among them, belong inside it.
    /// </summary>
    protected override bool KeepsLeadingTrivia(CompositeElement group)
    {
      return group is Block;
    }

    protected override CompositeElement Create(SyntaxNode node)
    {
      switch (node)
      {
        case CompilationUnitSyntax _: return new PsiFile(VBLanguage.Instance);
        case DocumentationCommentTriviaSyntax _: return new DocCommentBlock();
        case RegionDirectiveTriviaSyntax _: return new RegionPreprocessorDirective();
        case EndRegionDirectiveTriviaSyntax _: return new EndRegionPreprocessorDirective();
        case DirectiveTriviaSyntax _: return new PreprocessorDirective();
        case SkippedTokensTriviaSyntax _: return new ErrorElement();
        case ImportsStatementSyntax _: return new ImportDirective();
        case SimpleImportsClauseSyntax c when c.Alias != null: return new ImportAliasClause();
        case ImportsClauseSyntax _: return new ImportClause();
        case ImplementsClauseSyntax _: return new ImplementsClause();
        case InheritsOrImplementsStatementSyntax _: return new ClassBaseClause();
        case ClassBlockSyntax _: return new ClassDeclaration();
        case CastExpressionSyntax _: return new CastExpression();
        case PredefinedCastExpressionSyntax _: return new CastExpression();
        case LocalDeclarationStatementSyntax _: return new LocalDeclarationStatement();
        case ModifiedIdentifierSyntax m
          when m.Parent?.Parent is LocalDeclarationStatementSyntax or UsingStatementSyntax or ForStatementSyntax or ForEachStatementSyntax:
          return new LocalVariableDeclaration();
        case IdentifierNameSyntax i when i.Parent is CatchStatementSyntax c && c.IdentifierName == i: return new LocalVariableDeclaration();
        case ParameterSyntax _: return new VBParameterDeclaration();
        case LiteralExpressionSyntax _: return new VBLiteralExpression();
        case AttributeListSyntax _: return new AttributeList();
        case NameSyntax n when !(n.Parent is QualifiedNameSyntax) && SyntaxFacts.IsInTypeOnlyContext(n):
          return n.Parent is SimpleAsClauseSyntax
            ? new UserDeclaredTypeUsage { QualifiedName = n.ToString() }
            : (CompositeElement) new UserTypeUsage { QualifiedName = n.ToString() };
        default: return CreateElement(node);
      }
    }
  }
}
