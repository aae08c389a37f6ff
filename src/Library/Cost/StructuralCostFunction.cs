/*
 * Measures the size of a syntax subtree by counting nodes. Each node adds 1 plus its children's
 * costs, skipped nodes and attribute lists cost 0, and a class declaration is measured by its body
 * alone. GetCost returns GetHash, so results are cached per node in HashCache until the containing
 * file's modification counter changes.
 */
using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.DupFinder.Library.Cost
{
  public class StructuralCostFunction : ICostFunction, IHashFunction
  {
    public static readonly ICostFunction Instance = new StructuralCostFunction();
    private readonly HashCache myCache;

    private StructuralCostFunction()
    {
      myCache = new HashCache();
    }

    public int GetCost(IDupLanguageService service, ITreeNode node)
    {
      return GetHash(service, node);
    }


    public int GetHash(IDupLanguageService service, ITreeNode node)
    {
      if (node == null)
        return 0;

      int result;
      if (myCache.TryGetHash(node, out result))
        return result;

      result = GetHashReal(service, node);
      
      // A negative total is logged and replaced with 1, so a cached cost is never below zero.
      if (result < 0)
      {
        Logger.LogError("Negative cost of node {0}", node.GetText());
        result = 1;
      }

      myCache.PutHash(node, result);
      return result;
    }

    private int GetHashReal(IDupLanguageService service, ITreeNode node)
    {
      if (service.SkipNode(node))
        return 0;

      if (service.IsClassDeclaration(node))
      {
        var classBody = service.GetClassBody(node);
        if (!ReferenceEquals(classBody, node))
          return GetHash(service, classBody);
      }

      if (service.IsAttributeSectionList(node))
        return 0;

      // For example, a node with two leaf children, neither skipped, costs 1 + 1 + 1 = 3.
      var cost = 1; // Current node as 1
      ITreeNode cur = node.FirstChild;
      while (cur != null)
      {
        cost += GetHash(service, cur);
        cur = cur.NextSibling;
      }

      return cost;
    }
  }
}
