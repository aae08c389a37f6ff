/*
 * Visual Basic language service for the duplicate finder, answering the same node questions as the
 * C# one. It parses using the parser's open-chameleon strategy and skips more node kinds than C#.
 * IsLocalVariable and IsField return false for every node, so no VB reference is treated as a
 * local or field. Type names come back qualified rather than short.
 */
using System;
using System.Text;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Parsing;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.VB;
using JetBrains.ReSharper.Psi.VB.Parsing;
using JetBrains.ReSharper.Psi.VB.Tree;
using JetBrains.Text;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.DupFinder.Library.VB
{
  [Language(typeof(VBLanguage))]
  public class VbDupLanguageService : IDupLanguageService
  {
    private readonly LanguageService myLanguageService;

    public VbDupLanguageService([NotNull] LanguageService languageService)
    {
      if (languageService == null)
        throw new ArgumentNullException(nameof(languageService));
      myLanguageService = languageService;
    }

    public IFile ParseFile(ISolution solution, IBuffer buffer)
    {
      if (myLanguageService == null)
        return null;
      var cachingLexer = myLanguageService.CreateCachingLexer(buffer);
      var parser = myLanguageService.CreateParser(cachingLexer, new EmptyPsiModule(solution), null) 
        as IVBParser;
      // A parser that is not a VB parser yields null instead of a tree.
      return parser?.ParseFile(parser.OpenChameleonStrategy);
    }

    public bool SkipNode(ITreeNode node)
    {
      if (node is ITokenNode)
      {
        if (myLanguageService == null)
          return false;
        return node.IsFiltered();
      }
      // Besides error elements, doc comments and preprocessor directives, all import-related
      // nodes, modifier lists, implements clauses and base-class clauses are skipped.
      return node is IErrorElement ||
        node is IDocCommentBlock ||
        node is IPreprocessorDirective ||
        node is IImportAliasClause ||
        node is IImportClause ||
        node is IImportDirective ||
        node is IImportDirectivesSection ||
        node is IModifiersList ||
        node is IImplementsClause ||
        node is IClassBaseClause;
    }

    public bool IsCodeBlock(ITreeNode node)
    {
      return node is IBlock;
    }

    public bool IsClassDeclaration(ITreeNode node)
    {
      return node is IClassDeclaration;
    }

    public bool IsStartRegion(ITreeNode node)
    {
      // VB regions are preprocessor directives, so region starts and ends are matched by directive
      // type.
      return node is IRegionPreprocessorDirective;
    }

    public bool IsEndRegion(ITreeNode node)
    {
      return node is IEndRegionPreprocessorDirective;
    }

    public bool IsCastExpression(ITreeNode node)
    {
      return node is ICastExpression;
    }

    public bool IsDeclarationStatement(ITreeNode node)
    {
      return node is ILocalDeclarationStatement;
    }

    public bool IsLiteralExpression(ITreeNode node)
    {
      return node is IVBLiteralExpression;
    }

    public bool IsAttributeSectionList(ITreeNode node)
    {
      return node is IAttributeList;
    }

    public bool IsModifiersList(ITreeNode node)
    {
      return node is IModifiersList;
    }

    public bool IsTypeUsage(ITreeNode node)
    {
      // Only user-defined type usages are recognised. The name getters below cast to these same
      // types, so they must follow a true result here.
      return node is IUserTypeUsage;
    }

    public bool IsDeclaredTypeUsage(ITreeNode node)
    {
      return node is IUserDeclaredTypeUsage;
    }

    public bool IsLocalVariableDeclaration(ITreeNode node)
    {
      return node is ILocalVariableDeclaration || node is IVBParameterDeclaration;
    }

    public bool IsLocalVariable(ITreeNode node)
    {
      return false;
    }

    public bool IsField(ITreeNode node)
    {
      return false;
    }

    public ITreeNode GetCastExpressionOp(ITreeNode node)
    {
      var castExpression = (ICastExpression) node;
      return castExpression.Expression;
    }

    public bool HasStaticModifier(ITreeNode node)
    {
      var modifiers = (IModifiersList) node;
      // Both Shared and Static count as static: Shared marks a type-level member, and Static marks
      // a local that keeps its value between calls.
      return modifiers.HasModifier(VBTokenType.SHARED_KEYWORD) || modifiers.HasModifier(VBTokenType.STATIC_KEYWORD);
    }

    public ITreeNode GetClassBody(ITreeNode node)
    {
      // Returns the class declaration node itself in place of a body.
      return node;
    }

    public string GetTypeShortNameFromDeclaredUsage(ITreeNode node)
    {
      // Returns the qualified name, whereas the C# service returns the short one, so the same type
      // can yield different text in the two languages.
      return ((IUserDeclaredTypeUsage) node).TypeName.QualifiedName;
    }

    public string GetTypeNameFromUsage(ITreeNode node)
    {
      return ((IUserTypeUsage) node).TypeName.QualifiedName;
    }

    public string GetStartRegionMessage(ITreeNode node)
    {
      // Returns the RegionWord text, or an empty string when the node is not a region directive or
      // that element is missing.
      if (node is IRegionPreprocessorDirective)
      {
        var startRegion = (IRegionPreprocessorDirective) node;
        if (startRegion.RegionWord != null)
          return startRegion.RegionWord.GetText();
      }
      return "";
    }

    public bool IsBrace(ITreeNode node)
    {
      var token = node as ITokenNode;
      if (token == null)
        return false;
      TokenNodeType tokenType = token.GetTokenType();
      return tokenType == VBTokenType.LBRACE || tokenType == VBTokenType.RBRACE;
    }

    /// <summary>
    /// The comments before the file's first code, one a line, skipping whitespace between them.
    /// </summary>
    public string PeekBeginningComment(IFile file)
    {
      var comment = new StringBuilder();
      // Same walk as the C# version, testing whitespace through IsWhitespace.
      for (var node = file.FirstChild; node is ITokenNode token; node = node.NextSibling)
      {
        if (token.GetTokenType().IsComment)
          comment.AppendLine(node.GetText());
        else if (!IsWhitespace(node))
          break;
      }
      return comment.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns false for non-token nodes.
    /// </summary>
    private static bool IsWhitespace(ITreeNode node)
    {
      var token = node as ITokenNode;
      return token != null && token.GetTokenType().IsWhitespace;
    }
  }
}
