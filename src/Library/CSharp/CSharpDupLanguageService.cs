/*
 * C# language service for the duplicate finder. It parses a buffer into a PSI tree and answers
 * questions about nodes: which to skip, which are blocks, casts, literals or type usages, and
 * which names they carry. IsLocalVariable and IsField decide by name only. For each method or type
 * declaration they build a set of declared names once and cache it in that node's user data under
 * a static key. The node-casting helpers assume the caller already passed the matching Is check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Parsing;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Parsing;
using JetBrains.ReSharper.Psi.Resolve;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.DupFinder.Library.CSharp
{
  [Language(typeof(CSharpLanguage))]
  public class CSharpDupLanguageService : IDupLanguageService
  {
    /// <summary>
    /// Static keys under which the per-declaration name sets are cached in node user data.
    /// </summary>
    private static readonly Key<HashSet<string>> ourLocalVariablesKey = 
      new Key<HashSet<string>>("LocalVariablesNameSet");

    private static readonly Key<HashSet<string>> ourFieldsKey = 
      new Key<HashSet<string>>("FieldsNameSet");

    private readonly LanguageService myLanguageService;

    public CSharpDupLanguageService([NotNull] LanguageService languageService)
    {
      if (languageService == null)
        throw new ArgumentNullException(nameof(languageService));
      myLanguageService = languageService;
    }

    public IFile ParseFile(ISolution solution, IBuffer buffer)
    {
      var lexer = myLanguageService.CreateCachingLexer(buffer);
      // Parses against an empty PSI module for the solution. If the created parser is not a C#
      // parser, the method returns null instead of a tree.
      var parser = myLanguageService.CreateParser(lexer, new EmptyPsiModule(solution), null) 
        as ICSharpParser;
      if (parser == null)
        return null;
      parser.SetChameleonExpansionMode(true);
      return parser.ParseFile();
    }

    /// <summary>
    /// Tokens are skipped when filtered. Among other nodes, only preprocessor directives, error
    /// elements, using directives and doc comment blocks are skipped.
    /// </summary>
    public bool SkipNode(ITreeNode node)
    {
      if (node is ITokenNode)
        return node.IsFiltered();
      return node is IPreprocessor || 
        node is IErrorElement  || 
        node is IUsingDirective || 
        node is IDocCommentBlock;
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
      return node is IStartRegion;
    }

    public bool IsEndRegion(ITreeNode node)
    {
      return node is IEndRegion;
    }

    public bool IsCastExpression(ITreeNode node)
    {
      return node is ICastExpression;
    }

    public bool IsDeclarationStatement(ITreeNode node)
    {
      return node is IDeclarationStatement;
    }

    public bool IsLiteralExpression(ITreeNode node)
    {
      return node is ILiteralExpression;
    }

    public bool IsAttributeSectionList(ITreeNode node)
    {
      return node is IAttributeSectionList;
    }

    public bool IsModifiersList(ITreeNode node)
    {
      return node is IModifiersList;
    }

    public bool IsTypeUsage(ITreeNode node)
    {
      return node is ITypeUsage;
    }

    public bool IsDeclaredTypeUsage(ITreeNode node)
    {
      return node is IDeclaredTypeUsage;
    }

    public bool IsLocalVariableDeclaration(ITreeNode node)
    {
      // Parameters count as local variables here, matching GetMethodLocalVariables, which puts
      // parameter names into the same set.
      return node is ILocalVariableDeclaration || node is ICSharpParameterDeclaration;
    }

    /// <summary>
    /// Returns true only for a reference expression inside a method declaration whose name equals a
    /// local or parameter declared anywhere in that method. For example, this.count matches when
    /// the method also declares a local named count. Code in a constructor or property returns
    /// false.
    /// </summary>
    public bool IsLocalVariable(ITreeNode node)
    {
      var referenceExpression = node as IReferenceExpression;
      if (referenceExpression == null)
        return false;

      var methodDeclaration = node.GetContainingNode<IMethodDeclaration>(true);
      if (methodDeclaration == null)
        return false;

      return GetMethodLocalVariables(methodDeclaration)
        .Contains(referenceExpression.Reference.GetName());
    }

    /// <summary>
    /// Works like IsLocalVariable, checking against the field names of the nearest enclosing C#
    /// type declaration, so in a nested class only the inner class's fields count.
    /// </summary>
    public bool IsField(ITreeNode node)
    {
      var referenceExpression = node as IReferenceExpression;
      if (referenceExpression == null)
        return false;
      
      var typeDeclaration = node.GetContainingNode<ICSharpTypeDeclaration>(true);
      if (typeDeclaration == null)
        return false;

      return GetFields(typeDeclaration)
        .Contains(referenceExpression.Reference.GetName());
    }

    /// <summary>
    /// This and the next two helpers cast directly, so a node of the wrong kind throws
    /// InvalidCastException.
    /// </summary>
    public ITreeNode GetCastExpressionOp(ITreeNode node)
    {
      return ((ICastExpression) node).Op;
    }

    public bool HasStaticModifier(ITreeNode node)
    {
      return ((IModifiersList) node).HasModifier(CSharpTokenType.STATIC_KEYWORD);
    }

    public ITreeNode GetClassBody(ITreeNode node)
    {
      return ((IClassDeclaration) node).Body;
    }

    /// <summary>
    /// Predefined types give their keyword token type as text, dynamic gives "dynamic", and user
    /// types give the short name. Any other node gives an empty string.
    /// </summary>
    public string GetTypeShortNameFromDeclaredUsage(ITreeNode node)
    {
      var predefinedDeclaredTypeUsage = node as IPredefinedDeclaredTypeUsage;
      if (predefinedDeclaredTypeUsage != null)
        return predefinedDeclaredTypeUsage.PredefinedTypeName.TypeKeyword.GetTokenType().ToString();

      var dynamicDeclaredTypeUsage = node as IDynamicDeclaredTypeUsage;
      if (dynamicDeclaredTypeUsage != null)
        return "dynamic";

      var userDeclaredTypeUsage = node as IUserDeclaredTypeUsage;
      if (userDeclaredTypeUsage != null)
        return userDeclaredTypeUsage.TypeName.ShortName;

      return string.Empty;
    }

    /// <summary>
    /// Same mapping as GetTypeShortNameFromDeclaredUsage for non-declared usages, read through the
    /// scalar type name.
    /// </summary>
    public string GetTypeNameFromUsage(ITreeNode node)
    {
      var predefinedTypeUsage = node as IPredefinedTypeUsage;
      if (predefinedTypeUsage != null)
        return predefinedTypeUsage.ScalarPredefinedTypeName.TypeKeyword.GetTokenType().ToString();

      var dynamicTypeUsage = node as IDynamicTypeUsage;
      if (dynamicTypeUsage != null)
        return "dynamic";

      var userTypeUsage = node as IUserTypeUsage;
      if (userTypeUsage != null)
        return userTypeUsage.ScalarTypeName.ShortName;

      return string.Empty;
    }

    /// <summary>
    /// Returns an empty string when the node is not a start region or the region has no message.
    /// </summary>
    public string GetStartRegionMessage(ITreeNode node)
    {
      if (node is IStartRegion)
      {
        var startRegion = (IStartRegion) node;
        if (startRegion.Message != null)
          return startRegion.Message.GetText();
      }
      return "";
    }

    public bool IsBrace(ITreeNode node)
    {
      var token = node as ITokenNode;
      if (token == null)
        return false;
      TokenNodeType tokenType = token.GetTokenType();
      return tokenType == CSharpTokenType.LBRACE || tokenType == CSharpTokenType.RBRACE;
    }

    /// <summary>
    /// The comments before the file's first code, one a line, skipping whitespace between them.
    /// </summary>
    public string PeekBeginningComment(IFile file)
    {
      var comment = new StringBuilder();
      // The loop stops at the end of the children, at the first child that is not a token, or at a
      // token that is neither comment nor whitespace.
      for (var node = file.FirstChild; node is ITokenNode token; node = node.NextSibling)
      {
        if (token.GetTokenType().IsComment)
          comment.AppendLine(node.GetText());
        else if (!token.GetTokenType().IsWhitespace)
          break;
      }
      // TrimEnd removes the line break that AppendLine adds after the last comment; with no
      // comments the result is empty.
      return comment.ToString().TrimEnd();
    }

    /// <summary>
    /// Computes the set on first use and stores it on the method node; later calls return that same
    /// instance. It collects every local variable declaration in the method's subtree, including
    /// nested blocks, and then adds the parameter names.
    /// </summary>
    [NotNull]
    private static HashSet<string> GetMethodLocalVariables([NotNull] IMethodDeclaration method)
    {
      var result = method.UserData.GetData(ourLocalVariablesKey);
      if (result == null)
      {
        result = new HashSet<string>();
        new RecursiveElementProcessor<ILocalVariableDeclaration>(x => result.Add(x.DeclaredName)).Process(method);
        method.ParameterDeclarations.ForEach(x => result.Add(x.DeclaredName));
        method.UserData.PutData(ourLocalVariablesKey, result);
      }
      return result;
    }

    /// <summary>
    /// Cached the same way as the method set. Only struct and class declarations contribute field
    /// names, so any other declaration kind gets an empty set, which is still cached.
    /// </summary>
    [NotNull]
    private static HashSet<string> GetFields([NotNull] ICSharpTypeDeclaration node)
    {
      var result = node.UserData.GetData(ourFieldsKey);
      if (result == null)
      {
        result = new HashSet<string>();
        if (node is IStructDeclaration)
          result.AddRange(((IStructDeclaration) node).FieldDeclarations.Select(x => x.DeclaredName));
        if (node is IClassDeclaration)
          result.AddRange(((IClassDeclaration) node).FieldDeclarations.Select(x => x.DeclaredName));
        node.UserData.PutData(ourFieldsKey, result);
      }
      return result;
    }
  }
}
