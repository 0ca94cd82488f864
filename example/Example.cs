using System;

// A host program's part: loading the library starts its module, and the module shuts down at exit.
internal static class Example
{
    private static void Main()
    {
        new SelneTec.Selmenex();
        Console.WriteLine("Created SelneTec.Selmenex.");
    }
}
