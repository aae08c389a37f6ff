/*
 * Names the product for hosting and display; ProductHostShortName matches the name that
 * DupFinderProgram passes when it starts.
 */
namespace JetBrains.CommandLine.DupFinder.Library
{
  public static class DupFinderConstants
  {
    public const string ProductHostShortName = "dupFinder";
    public const string ProductName = "Duplicates Finder";

    public const string ProductDetails = "Duplicates Finder";
    /// <summary>
    /// ProductUrl and ProductUrlEvaluate hold the same address.
    /// </summary>
    public const string ProductUrl = "http://www.vendor.example/features/command-line.html";
    public const string ProductUrlEvaluate = "http://www.vendor.example/features/command-line.html";
  }
}
