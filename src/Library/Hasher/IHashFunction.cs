/*
 * Declares how an integer hash is computed for a syntax tree node.
 */
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public interface IHashFunction
  {
    int GetHash(IDupLanguageService languageService, ITreeNode node);
  }
}
