/*
 * Declares how an integer cost is computed for a syntax tree node.
 */
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.CommandLine.DupFinder.Library.Cost
{
  public interface ICostFunction
  {
    int GetCost(IDupLanguageService service, ITreeNode node);
  }
}
