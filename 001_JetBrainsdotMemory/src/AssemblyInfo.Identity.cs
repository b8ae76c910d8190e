/*
 * Sets the assembly's metadata and signs it with a key file. It also opens its internals to the
 * listed test assemblies, each named together with the PublicKey constant below, so those
 * assemblies must be signed with the matching key.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("dotMemory")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyProduct("dotMemory")]
[assembly: AssemblyCopyright("Copyright © 2014")]
[assembly: ComVisible(false)]

// Sign this assembly.
[assembly: AssemblyKeyFile(@"..\..\idea.snk")]
[assembly: InternalsVisibleTo("dotMemory.UnitTests, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("dotMemory.NegativeUnitTests, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("dotMemory.IntegrationTests, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("dotMemory.AnalysisUnitTests, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("dotMemory.GUI.UnitTests, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("dotMemory.Shell.UnitTests, PublicKey=" + AssemblyInfo.PublicKey)]

/// <summary>
/// Holds only the public key string that the InternalsVisibleTo attributes above append to each
/// test assembly name.
/// </summary>
internal class AssemblyInfo
{
  public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010087F63BA6A789C30E210E7EC987234AD9FE33BAF7367993BAB1B312D6F72CA296B91ED5C658964FFB9E7570EB184A527C68C6BDBA41CFE67D8CFD3F888234206BF39205A3652D3AF3445BB6F715FDAC532E289FEA41229BAC37762B67EB16F58FEE717D2465FCA9EE17F08ED16772A1FC52C1C17022E1F0D9BDD004524A663ACA";
}
