/*
 * Exercises the module's byte arrays, decimal numbers and native-text helpers by calling Module1
 * directly on stack and pinned buffers; Number parses zero-terminated ASCII into a number, and
 * Text reads native text back into a string.
 */
using System.Reflection;
using System.Text;
using Xunit;

public unsafe class DataTests
{
    private static string Text(sbyte* source)
    {
        return Module1.ToManagedString(source);
    }

    private static bc_struct* Number(string text)
    {
        MyBCMath math = default;
        // num is a four-byte slot, the size a number pointer is held in; StringToNumber writes the
        // new number's address into it.
        int num = 0;
        fixed (byte* bytes = Encoding.ASCII.GetBytes(text + "\0"))
        {
            Module1.StringToNumber(&math, (bc_struct**)&num, (sbyte*)bytes);
        }
        return (bc_struct*)num;
    }

    private static int Compare(string left, string right)
    {
        // Results are -1, 0 or 1 by numeric value, so extra leading integer zeros or trailing
        // fraction zeros change nothing.
        return Module1.CompareNumbers(null, Number(left), Number(right));
    }

    [Fact]
    public void ByteArrays()
    {
        ByteArray text = default, copy = default;
        fixed (byte* bytes = Encoding.ASCII.GetBytes("abc\0"))
        {
            Module1.AssignByteArray(&text, (sbyte*)bytes);
        }
        Assert.Equal(3, Module1.GetLength(&text));
        Assert.Equal("abc", Text(Module1.GetConstBuffer(&text)));

        Module1.AssignByteArray(&copy, &text);
        Assert.Equal("abc", Text(Module1.GetBuffer(&copy)));
        Assert.True(Module1.GetBuffer(&copy) != Module1.GetBuffer(&text));
        sbyte* buffer = Module1.GetBuffer(&text);
        Module1.AssignByteArray(&text, &text);
        Assert.True(Module1.GetBuffer(&text) == buffer);
        Assert.Equal((sbyte)'c', *Module1.ElementAt(&text, 2));
        // Index 3, one past the length of 3, is expected to give the first byte.
        Assert.Equal((sbyte)'a', *Module1.ElementAt(&text, 3));

        Module1.AssignByteArray(&copy, (sbyte*)null);
        Assert.True(Module1.IsEmpty(&copy));
        Assert.Equal("", Text(Module1.GetBuffer(&copy)));

        // Freeing or releasing twice is expected to be harmless, and both buffers then read as
        // null.
        Module1.FreeByteArray(&text);
        Module1.FreeByteArray(&text);
        copy.Release();
        copy.Release();
        Assert.True(Module1.GetBuffer(&text) == null && Module1.GetBuffer(&copy) == null);
    }

    [Fact]
    public void DecimalNumbers()
    {
        MyBCMath math = default;
        Assert.Equal(0, Compare("12.50", "12.5"));
        Assert.Equal(0, Compare("007", "7"));
        Assert.Equal(-1, Compare("-5", "3"));
        Assert.Equal(1, Compare("100", "99.99"));
        Assert.Equal(-1, Compare("-100", "-99"));
        Assert.Equal(1, Compare("1.25", "1.2"));

        bc_struct* product = null;
        // 12 times 34 is 408; the digits are read through the pointer at offset 20, and five are
        // expected, 408 behind two zeros.
        Module1.SimpleMultiply(&math, Number("12"), 2, Number("34"), 2, &product, 0);
        sbyte* digits = (sbyte*)*(int*)((byte*)product + 20);
        Assert.Equal(new sbyte[] { 0, 0, 4, 0, 8 }, new[] { digits[0], digits[1], digits[2], digits[3], digits[4] });

        Assert.Equal(1, Module1.IsZero(&math, Number("-0.000")));
        Assert.Equal(0, *(int*)Number("-0.000"));
        Assert.Equal(0, Module1.IsZero(&math, Number("0.001")));
        Assert.Equal(1, Module1.IsZero(&math, Number("12x")));
        // The fraction is dropped, and a value past int.MaxValue is expected to give 0.
        Assert.Equal(-2147483647, Module1.NumberToLong(&math, Number("-2147483647.9")));
        Assert.Equal(0, Module1.NumberToLong(&math, Number("2147483648")));

        RSABCMath rsa = default;
        // The three number pointers sit at offsets 0, 4 and 8; slot 4 stays zero, and destroying
        // must clear all three.
        int* numbers = (int*)&rsa;
        numbers[0] = (int)Number("1");
        numbers[2] = (int)Number("3");
        Module1.DestroyRsaMath(&rsa);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { numbers[0], numbers[1], numbers[2] });
    }

    [Fact]
    public void TextOutOfNativeMemory()
    {
        // Each byte is expected to become the character with the same code, high bytes included.
        fixed (byte* bytes = new byte[] { 0x41, 0x80, 0xFF, 0 })
        {
            Assert.Equal("A\u0080\u00FF", Text((sbyte*)bytes));
        }

        std.logic_error error = default;
        byte[] message = Encoding.ASCII.GetBytes("bad index\0");
        for (int i = 0; i < message.Length; i++)
        {
            // Nine characters and a terminator fit the 16-byte inline buffer, so the text lives in
            // it rather than behind a pointer.
            error.message.buffer[i] = (sbyte)message[i];
        }
        error.message.size = 9u;
        error.message.capacity = 15u;
        Assert.Equal("bad index", Text(Module1.GetLogicErrorMessage(&error)));
    }

    [Fact]
    public void ResolveFunctionPointerGivesTheEntryPoint()
    {
        // A metadata token is passed as the function pointer; the resolved address must equal the
        // method's entry point.
        MethodInfo method = typeof(Module1).GetMethod("HasPerProcessInitializers", BindingFlags.Static | BindingFlags.NonPublic);
        delegate*<void*> token = (delegate*<void*>)method.MetadataToken;
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (System.IntPtr)Module1.ResolveFunctionPointer(token));
    }
}
