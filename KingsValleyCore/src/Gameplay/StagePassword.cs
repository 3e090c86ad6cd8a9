using KingsValley.Core.Common;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// Eight-letter stage passwords (A-Z). Stage and rest make one number, (stage - 1) * 100 + rest,
/// written as three base-26 digits behind five check digits taken from a hash of that number.
/// Each letter is then shifted by the letter before it and by a per-position key, so one changed
/// value alters the whole word and a mistyped letter fails the check.
/// </summary>
public static class StagePassword
{
    public const int Length = 8;
    private const int CheckDigits = 5, MaximumRest = 99;
    private static readonly int[] Key = [7, 19, 2, 23, 11, 5, 16, 9];

    public static string Encode(int stage, int rest)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stage, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(stage, GameConstants.TotalStages);
        ArgumentOutOfRangeException.ThrowIfNegative(rest);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rest, MaximumRest);
        int value = (stage - 1) * (MaximumRest + 1) + rest;
        var digits = new int[Length];
        Digits(Check(value), digits, 0, CheckDigits);
        Digits(value, digits, CheckDigits, Length - CheckDigits);
        var letters = new char[Length];
        int previous = 0;
        for (int i = 0; i < Length; i++)
        {
            previous = (digits[i] + previous + Key[i]) % 26;
            letters[i] = (char)('A' + previous);
        }
        return new string(letters);
    }

    /// <summary>
    /// Case is ignored. Anything but eight letters whose check digits match a valid stage and
    /// rest is refused.
    /// </summary>
    public static bool TryDecode(string password, out int stage, out int rest)
    {
        stage = 0; rest = 0;
        if (password is not { Length: Length }) return false;
        var digits = new int[Length];
        int previous = 0;
        for (int i = 0; i < Length; i++)
        {
            int letter = char.ToUpperInvariant(password[i]) - 'A';
            if (letter is < 0 or >= 26) return false;
            digits[i] = ((letter - previous - Key[i]) % 26 + 52) % 26;
            previous = letter;
        }
        int value = Number(digits, CheckDigits, Length - CheckDigits);
        if (value >= GameConstants.TotalStages * (MaximumRest + 1) || Number(digits, 0, CheckDigits) != Check(value)) return false;
        stage = value / (MaximumRest + 1) + 1;
        rest = value % (MaximumRest + 1);
        return true;
    }

    /// <summary>A mixing hash of the value, cut to five base-26 digits.</summary>
    private static int Check(int value)
    {
        uint x = (uint)value * 0x9E3779B1u;
        x ^= x >> 15; x *= 0x85EBCA77u; x ^= x >> 13;
        return (int)(x % (26u * 26 * 26 * 26 * 26));
    }

    /// <summary>Most significant digit first.</summary>
    private static void Digits(int value, int[] digits, int start, int count)
    {
        for (int i = start + count - 1; i >= start; i--) { digits[i] = value % 26; value /= 26; }
    }

    private static int Number(int[] digits, int start, int count)
    {
        int value = 0;
        for (int i = start; i < start + count; i++) value = value * 26 + digits[i];
        return value;
    }
}
