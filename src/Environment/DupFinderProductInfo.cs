/*
 * Supplies the product identity of the command-line duplicates finder: fixed names, company names,
 * web addresses and version data. Every member is virtual, so a derived product info can override
 * single values.
 */
using System;
using System.Drawing;
using JetBrains.Application.BuildScript;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  public class DupFinderProductInfo : ICommandLineProductInfo, IProductInfo
  {
    public virtual string ProductTechnicalName
    {
      get { return "dupFinder"; }
    }

    public virtual string ProductPresentableName
    {
      get { return "Duplicates Finder"; }
    }

    public virtual string CompanyNameLegal
    {
      get { return "Example Software, Inc"; }
    }

    public virtual string CompanyName
    {
      get { return "Example Software"; }
    }

    public virtual JetSemanticVersion Version
    {
      // GetType() gives the runtime type, so a subclass declared in another assembly parses that
      // assembly's semantic version property, not this one's.
      get { return JetSemanticVersion.Parse(GetType().Assembly.GetAssemblyCustomBuildProperty_SemanticVersion()); }
    }

    public virtual string VersionMarketingString
    {
      get { return GlobalDefines.FullMarketingVersionString; }
    }

    public virtual string ProductUrl
    {
      get { return "http://www.vendor.example/resharper/features/command-line.html"; }
    }

    public virtual string ProductTwitterUrl
    {
      get { return null; }
    }

    public virtual string ProductUrlEvaluate
    {
      get { return "http://www.vendor.example/resharper/features/command-line.html"; }
    }

    public virtual Icon ProductIcon
    {
      get { return null; }
    }

    public virtual DateTime BuildDate
    {
      // Reports the time of each read, so two reads can differ.
      get { return DateTime.Now; }
    }

    public virtual DateTime SubscriptionCheckDate
    {
      get { return UltimateLicensingConstants.ProductBuiltDateUsedForSubscriptionCheck; }
    }
  }
}
