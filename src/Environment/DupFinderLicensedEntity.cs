/*
 * Environment component that describes the duplicates finder to licensing as both a licensed
 * entity and a zone license checker. Its names are fixed strings, and its version comes from the
 * global major and minor numbers. It offers no signatures, no license-server or account options,
 * and no purchase link or product code. Evaluation and UserLicense are never assigned here, so
 * they stay null.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.LicenseCheck;
using JetBrains.Application.License2;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  [EnvironmentComponent]
  public class DupFinderLicensedEntity : ILicensedEntity, IZoneLicenseChecker
  {
    public IEnumerable<string> Signatures { get; private set; }
    public string TechnicalName
    {
      get { return "dupFinder"; }
    }

    public string PresentableName
    {
      get { return "Duplicates Finder"; }
    }

    public Version EntityVersion
    {
      get { return new Version(GlobalDefines.MajorVersionNumber, GlobalDefines.MinorVersionNumber); }
    }

    public string EntityMarketingVersionString
    {
      get { return GlobalDefines.FullMarketingVersionString; }
    }

    public ISupportsEvaluation Evaluation { get; private set; }
    public ISupportsUserLicense UserLicense { get; private set; }
    public IEnumerable<ISupportsLicenseServer> LicenseServer { get; private set; }
    public IEnumerable<ISupportsJetBrainsAccount> JetBrainsAccount { get; private set; }

    public string PurchaseUrl
    {
      get { return null; }
    }

    public string ProductCode
    {
      get { return null; }
    }

    /// <summary>
    /// The collections are set to empty instances rather than left null, so callers can enumerate
    /// them without null checks.
    /// </summary>
    public DupFinderLicensedEntity()
    {
      Signatures = new string[0];
      LicenseServer = EmptyList<ISupportsLicenseServer>.Instance;
      JetBrainsAccount = EmptyList<ISupportsJetBrainsAccount>.Instance;
    }
  }
}
