using System.Runtime.CompilerServices;

namespace SelneTec
{
    /// <summary>
    /// Public entry class for host programs; it holds no state.
    /// </summary>
    public class Selmenex
    {
        // Mono starts a module when it compiles one of the module's methods, and an inlined
        // constructor is not compiled as one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Selmenex()
        {
        }
    }
}
