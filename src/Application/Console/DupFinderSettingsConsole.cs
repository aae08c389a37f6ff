/*
 * Fills DupFinderSettings from the parsed command-line options when the shell starts, clearing the
 * library's lists and defaults before copying the option values in. When parsing ended in Error or
 * Success, the constructor returns early and leaves the settings untouched, because Main then
 * exits without a search.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Application.Console
{
  [ShellComponent]
  internal class DupFinderSettingsConsole : DupFinderSettings
  {
    public DupFinderSettingsConsole(
      IProductCommandLineArguments<DupFinderSettingsData> settingsData)
    {
      var options = settingsData.SettingsRaw;
      if (settingsData.CommandLineResult == ParseCommandLineResult.Error
          || settingsData.CommandLineResult == ParseCommandLineResult.Success)
        return;

      // Clearing first leaves only the values given on this command line in the two substring
      // lists.
      SkipRegionMessageSubstring.Clear();
      SkipByBeginningCommentSubstring.Clear();
      // The library default is only an interim value; the options overwrite it a few lines below.
      DiscardCost = DEFAULT_DISCARD_COST;
      Hashing = new Library.Hasher.StdHashSettings();

      SkipRegionMessageSubstring.AddRange(options.ExcludeCodeRegionsByNameSubstring);
      SkipByBeginningCommentSubstring.AddRange(options.ExcludeFilesByStartingCommentSubstring);
      DiscardCost = options.DiscardCost;
      Hashing.NormalizeTypes = options.NormalizeTypes;
      Hashing.DiscardLiterals = options.DiscardLiterals;
      Hashing.DiscardFieldsName = options.DiscardFieldsName;
      Hashing.DiscardLocalVariablesName = options.DiscardLocalVariablesName;
      Hashing.DiscardTypes = options.DiscardTypes;

      SolutionFiles = options.InputFiles ?? EmptyArray<string>.Instance;
      ExcludePatterns = options.ExcludeFiles ?? EmptyArray<string>.Instance;
      // Each property is split at its first '=': "a=b=c" gives key "a" with value "b=c", and
      // "flag" gives value "". A repeated name makes ToDictionary throw.
      Properties = options.Properties.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
    }
  }
}
