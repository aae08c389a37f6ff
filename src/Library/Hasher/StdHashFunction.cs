/*
 * Computes a structural hash of a syntax subtree whose sensitivity is tuned by StdHashSettings, so
 * code differing only in names, literals or types can hash alike. Each node's hash is its own base
 * value plus ChildHashMultiplier times the sum of its children's hashes. Results are memoized per
 * node through HashCache. Settings flags reduce whole node kinds to a fixed value before
 * recursion, so their subtrees add nothing.
 */
using System.Text;

using JetBrains.CommandLine.DupFinder.Library.Hasher;
using JetBrains.CommandLine.DupFinder.Library.Util;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Hasher
{
  public class StdHashSettings
  {
    public const int ANOTHER_HASH_MULTIPLIER = 5;
    public const int DEFAULT_HASH_MULTIPLIER = 31;

    public bool DiscardFieldsName;
    public bool DiscardLiterals;
    public bool DiscardLocalVariablesName;
    public bool DiscardTypes;
    public bool NormalizeTypes; // var, int -> same types
    /// <summary>
    /// Weight applied to the summed child hashes: 31 by default, with 5 available as an alternative
    /// constant.
    /// </summary>
    public int ChildHashMultiplier = DEFAULT_HASH_MULTIPLIER;

    public static StdHashSettings AllFalse
    {
      get
      {
        return new StdHashSettings { NormalizeTypes = false, DiscardLiterals = false, DiscardLocalVariablesName = false, DiscardFieldsName = false,
                            DiscardTypes = false };
      }
    }

    /// <summary>
    /// Only enabled flags are listed, so default settings print as "HashSettings( )".
    /// </summary>
    public override string ToString()
    {
      var builder = new StringBuilder("HashSettings( ");

      if (NormalizeTypes)
        builder.Append("NormTypes ");
      if (DiscardFieldsName)
        builder.Append("DFieldsName ");
      if (DiscardLiterals)
        builder.Append("DLiterals ");
      if (DiscardLocalVariablesName)
        builder.Append("DLocalVars ");
      if (DiscardTypes)
        builder.Append("DTypes ");

      builder.Append(')');
      return builder.ToString();
    }

    public StdHashSettings Clone()
    {
      return new StdHashSettings
      {
        NormalizeTypes = NormalizeTypes,
        DiscardLiterals = DiscardLiterals,
        DiscardLocalVariablesName = DiscardLocalVariablesName,
        DiscardFieldsName = DiscardFieldsName,
        DiscardTypes = DiscardTypes,
        ChildHashMultiplier = ChildHashMultiplier,
      };
    }
  }

  public class StdHashFunction : IHashFunction
  {
    private const int EMPTY_HASH = 0;
    private const int STATIC_MODIFIER_HASH = 1911;

    private readonly HashCache myCache;
    private readonly StdHashSettings mySettings;

    public StdHashFunction(StdHashSettings settings)
    {
      mySettings = settings;
      myCache = new HashCache();
    }

    public int GetHash(IDupLanguageService service, ITreeNode node)
    {
      if (node == null)
        return EMPTY_HASH;

      int result;
      if (myCache.TryGetHash(node, out result))
        return result;

      result = GetHashReal(node, service);
      myCache.PutHash(node, result);
      return result;
    }

    private int GetHashReal(ITreeNode node, IDupLanguageService service)
    {
      if (service.SkipNode(node))
        return EMPTY_HASH;

      // A cast takes the hash of the node returned by GetCastExpressionOp, so the cast itself
      // leaves no trace in the hash.
      if (service.IsCastExpression(node))
        return GetHash(service, service.GetCastExpressionOp(node));

      if (mySettings.DiscardLiterals && service.IsLiteralExpression(node))
        return EMPTY_HASH;
      if (mySettings.DiscardLocalVariablesName && service.IsLocalVariableDeclaration(node))
        return EMPTY_HASH;
      if (mySettings.DiscardLocalVariablesName && service.IsDeclarationStatement(node))
        return EMPTY_HASH;
      // Discarding is checked before normalizing, so with both flags set a type usage hashes to 0
      // rather than to its name.
      if (mySettings.DiscardTypes)
        if (service.IsTypeUsage(node) || service.IsDeclaredTypeUsage(node))
          return EMPTY_HASH;
      if (mySettings.NormalizeTypes && service.IsTypeUsage(node))
        return GetStringHashCode(service.GetTypeNameFromUsage(node));
      if (mySettings.NormalizeTypes && service.IsDeclaredTypeUsage(node))
        return GetStringHashCode(service.GetTypeShortNameFromDeclaredUsage(node));

      // When the body is a separate node, the declaration hashes as that body alone, ignoring
      // every other child of the declaration.
      if (service.IsClassDeclaration(node))
      {
        var classBody = service.GetClassBody(node);
        if (!ReferenceEquals(classBody, node))
          return GetHash(service, classBody);
      }

      // A modifier list contributes only whether static is present, so other modifiers do not
      // change the hash.
      if (service.IsModifiersList(node))
      {
        if (service.HasStaticModifier(node))
          return STATIC_MODIFIER_HASH;
        return EMPTY_HASH;
      }

      if (service.IsAttributeSectionList(node))
        return EMPTY_HASH;

      if (mySettings.DiscardLocalVariablesName && service.IsLocalVariable(node))
        return EMPTY_HASH;
      if (mySettings.DiscardFieldsName && service.IsField(node))
        return EMPTY_HASH;

      // Tokens start from their type and text, and other nodes start from their runtime type.
      var result = node is ITokenNode ? HashTokenNode((ITokenNode) node) : DefaultHash(node);
      ITreeNode cur = node.FirstChild;
      int childrenHashes = 0;

      // Child hashes are summed, so reordering children does not change the result. For example,
      // with base B and children hashing 2 and 3, the result is B + 31 * 5.
      while (cur != null)
      {
        childrenHashes += GetHash(service, cur);
        cur = cur.NextSibling;
      }

      result += mySettings.ChildHashMultiplier*childrenHashes;
      return result;
    }

    private static int HashTokenNode(ITokenNode node)
    {
        // Both the token type's string form and the token text contribute, so the same text under
        // different token types hashes differently.
        return GetStringHashCode(node.GetTokenType().ToString()) + GetStringHashCode(node.GetText());   
    }


    private static int DefaultHash(ITreeNode node)
    {
      return node.GetType().GetHashCode();
    }

    private static unsafe int GetStringHashCode(string data)
    {
      // Hashes the raw UTF-16 bytes of the string, two per char, with MurmurHash3 and the shared
      // seed.
      fixed (char* chars = data)
        return ArrayUtil.MurmurHash3((byte*) chars, data.Length*sizeof (char), ArrayUtil.MurmurHashSeed);
    }
  }
}
