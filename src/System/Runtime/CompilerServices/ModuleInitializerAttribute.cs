namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks it; the compiler needs only its name to run a method when the module loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
