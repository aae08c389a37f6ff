using System.Reflection;
using JetBrains.Application;

[assembly: RequiredComponentFramework(ComponentFramework.Application)]

[assembly: AssemblyTitle("ReSharper console dupfinder tool")]
[assembly: AssemblyDescription("ReSharper console dupfinder tool")]
[assembly: AssemblyProduct("JetBrains.CommandLine.Tools.DupFinder")]

[assembly: AssemblyDelaySign(true)]

[assembly: ThreadStackSize(1048576)]

[assembly: AssemblyVersion("8.2.1000.4527")]

[assembly: AssemblyInformationalVersion("8.2.1000.4527")]

internal class AssemblyInfo
{
    public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010087F63BA6A789C30E210E7EC987234AD9FE33BAF7367993BAB1B312D6F72CA296B91ED5C658964FFB9E7570EB184A527C68C6BDBA41CFE67D8CFD3F888234206BF39205A3652D3AF3445BB6F715FDAC532E289FEA41229BAC37762B67EB16F58FEE717D2465FCA9EE17F08ED16772A1FC52C1C17022E1F0D9BDD004524A663ACA";
}
