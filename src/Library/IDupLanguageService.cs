/*
 * Declares the language-specific queries over syntax trees: parsing a buffer into a file,
 * classifying nodes such as code blocks, regions, casts, declarations, literals, type usages,
 * modifiers and braces, and extracting related nodes or names from them. Cost and hash functions
 * take an instance alongside each node they evaluate.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Text;

namespace JetBrains.CommandLine.DupFinder.Library
{
    public interface IDupLanguageService
    {
        /// <summary>
        /// Parsing may yield no file, so callers must handle a null result.
        /// </summary>
        [CanBeNull]
        IFile ParseFile(ISolution solution, IBuffer buffer);
        bool SkipNode(ITreeNode node);
        bool IsCodeBlock(ITreeNode node);
        bool IsClassDeclaration(ITreeNode node);
        bool IsStartRegion(ITreeNode node);
        bool IsEndRegion(ITreeNode node);
        bool IsCastExpression(ITreeNode node);
        bool IsDeclarationStatement(ITreeNode node);

        bool IsLiteralExpression(ITreeNode node);
        bool IsAttributeSectionList(ITreeNode node);
        bool IsModifiersList(ITreeNode node);
        bool IsTypeUsage(ITreeNode node);
        bool IsDeclaredTypeUsage(ITreeNode node);

        bool IsLocalVariableDeclaration(ITreeNode node);
        bool IsLocalVariable(ITreeNode node);
        bool IsField(ITreeNode node);
        ITreeNode GetCastExpressionOp(ITreeNode node);
        bool HasStaticModifier(ITreeNode node);
        ITreeNode GetClassBody(ITreeNode node);
        /// <summary>
        /// Each name getter is annotated non-null, so implementations must return a string even
        /// when there is no name to give.
        /// </summary>
        [NotNull]
        string GetTypeShortNameFromDeclaredUsage(ITreeNode node);
        [NotNull]
        string GetTypeNameFromUsage(ITreeNode node);
        [NotNull]
        string GetStartRegionMessage(ITreeNode node);

        [NotNull]
        string PeekBeginningComment(IFile file);

        bool IsBrace(ITreeNode node);
    }
}
