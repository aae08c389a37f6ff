/*
 * Returns a fragment's source text by cutting its range out of the full content of its file.
 */
using JetBrains.CommandLine.DupFinder.Library.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
  public static class PsiFragmentEx
  {
    public static string Text(this Fragment fragment)
    {
      var content = FileContentUtil.GetFileContent(fragment.Source);
      return content.Substring(fragment.Range.StartOffset.Offset, fragment.Range.Length);
    }
  }
}
