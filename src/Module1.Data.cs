internal unsafe partial class Module1
{
	/// <summary>
	/// Gives t a copy of length bytes of source and a terminator, frees the buffer it had and
	/// sets its length.
	/// </summary>
	internal static unsafe void AssignBytes(ByteArray* t, sbyte* source, int length)
	{
		sbyte* buffer = (sbyte*)AllocateMemory((uint)length + 1U);
		for (int i = 0; i < length; i++)
		{
			buffer[i] = source[i];
		}
		buffer[length] = 0;
		FreeByteArray(t);
		*(int*)t = (int)buffer;
		*(int*)((byte*)t + 4) = length;
	}

	/// <summary>
	/// A new non-negative number of length integer and scale fraction digits, all 0. Its digits
	/// follow it in the same block, so freeing the number frees them too.
	/// </summary>
	internal static unsafe bc_struct* NewNumber(MyBCMath* t, int length, int scale)
	{
		int size = 24 + length + scale;
		byte* num = (byte*)AllocateMemory((uint)size);
		for (int i = 0; i < size; i++)
		{
			num[i] = 0;
		}
		*(int*)(num + 4) = length;
		*(int*)(num + 8) = scale;
		*(int*)(num + 20) = (int)(num + 24);
		return (bc_struct*)num;
	}

	/// <summary>
	/// Frees *num, if any, and sets it to null. A number pointer is held in 4 bytes like a
	/// ByteArray's data pointer, which FreeByteArray frees and clears just so.
	/// </summary>
	internal static unsafe void FreeNumber(MyBCMath* t, bc_struct** num)
	{
		FreeByteArray((ByteArray*)num);
	}

	/// <summary>
	/// Frees *num and parses str into it: an optional sign, digits, an optional '.' and fraction
	/// digits, of which at most scale are kept. Leading integer zeros go, but one integer digit
	/// always stays; a zero is never negative, and a text that is no such number gives zero.
	/// </summary>
	internal static unsafe void ParseNumber(MyBCMath* t, bc_struct** num, sbyte* str, int scale)
	{
		FreeNumber(t, num);
		sbyte* ptr = str;
		bool negative = *ptr == '-';
		if (*ptr == '+' || *ptr == '-')
		{
			ptr++;
		}
		sbyte* start = ptr;
		while (*ptr == '0')
		{
			ptr++;
		}
		sbyte* integer = ptr;
		while (isdigit(*ptr) != 0)
		{
			ptr++;
		}
		int length = (int)(ptr - integer);
		bool anyDigit = ptr > start;
		sbyte* fraction = ptr;
		int digits = 0;
		if (*ptr == '.')
		{
			fraction = ++ptr;
			while (isdigit(*ptr) != 0)
			{
				ptr++;
			}
			digits = (int)(ptr - fraction);
		}
		// Anything left over, or no digit at all, is no number.
		if (*ptr != 0 || !anyDigit && digits == 0)
		{
			*(int*)num = (int)NewNumber(t, 1, 0);
			return;
		}
		if (digits > scale)
		{
			digits = scale;
		}
		bc_struct* result = NewNumber(t, length == 0 ? 1 : length, digits);
		sbyte* target = (sbyte*)*(int*)((byte*)result + 20) + (length == 0 ? 1 : 0);
		for (int i = 0; i < length; i++)
		{
			*target++ = (sbyte)(integer[i] - '0');
		}
		for (int i = 0; i < digits; i++)
		{
			*target++ = (sbyte)(fraction[i] - '0');
		}
		if (negative && IsZero(t, result) == 0)
		{
			*(int*)result = 1;
		}
		*(int*)num = (int)result;
	}
}
