namespace SelneTec
{
    /// <summary>
    /// Public entry class for host programs; it holds no state.
    /// </summary>
    public class Selmenex
    {
        public Selmenex()
        {
        }
    }
}
