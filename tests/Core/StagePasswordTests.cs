/*
 * Checks that StagePassword round-trips every stage from 1 to 60 with every rest count from 0 to
 * 99 through eight capital letters. It also checks that changed or malformed passwords fail to
 * decode.
 */
using KingsValley.Core.Gameplay;

namespace KingsValley.Tests.Core;

public class StagePasswordTests
{
    [Fact]
    public void EveryStageAndRestReadsBack()
    {
        for (int stage = 1; stage <= 60; stage++)
            for (int rest = 0; rest <= 99; rest++)
            {
                string password = StagePassword.Encode(stage, rest);
                Assert.Matches("^[A-Z]{8}$", password);
                Assert.True(StagePassword.TryDecode(password, out int decodedStage, out int decodedRest));
                Assert.Equal((stage, rest), (decodedStage, decodedRest));
            }
        // Decoding accepts lower case, and the run made by GameRun.New(0, 12, 0) encodes stage 12
        // with rest 1.
        Assert.True(StagePassword.TryDecode(GameRun.New(0, 12, 0).Password.ToLowerInvariant(), out int s, out int r));
        Assert.Equal((12, 1), (s, r));
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        string password = StagePassword.Encode(23, 5);
        // Each of the 8 positions is tried with all 25 other letters, and each adjacent pair of
        // different letters is swapped.
        for (int i = 0; i < password.Length; i++)
        {
            for (char letter = 'A'; letter <= 'Z'; letter++)
                if (letter != password[i])
                    Assert.False(StagePassword.TryDecode(password[..i] + letter + password[(i + 1)..], out _, out _));
            if (i + 1 < password.Length && password[i] != password[i + 1])
                Assert.False(StagePassword.TryDecode(password[..i] + password[i + 1] + password[i] + password[(i + 2)..], out _, out _));
        }
        // Covers other words, one letter repeated, seven and nine letters, and a digit in place of
        // a letter.
        foreach (string wrong in new[] { "FESTIVAL", "TRYAGAIN", "AAAAAAAA", password[..7], password + "A", password[..7] + "1" })
            Assert.False(StagePassword.TryDecode(wrong, out _, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => StagePassword.Encode(61, 1));
    }
}
