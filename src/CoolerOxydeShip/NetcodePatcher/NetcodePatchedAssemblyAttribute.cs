/*
 * Adds an empty module-level marker attribute and skips access checks into Assembly-CSharp.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace CoolerOxydeShip.NetcodePatcher
{
    [System.AttributeUsage(System.AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : System.Attribute { }
}
