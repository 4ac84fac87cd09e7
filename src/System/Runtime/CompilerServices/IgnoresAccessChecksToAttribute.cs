namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared locally so the assembly-level attribute compiles; AllowMultiple lets one attribute
    /// be given per assembly name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IgnoresAccessChecksToAttribute"/> class.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to which access checks are being suppressed.</param>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
