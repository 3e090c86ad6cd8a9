/*
 * Holds one play session's stage, spare lives, score and high score as an immutable record. Each
 * change, such as scoring, clearing a stage, gaining or losing a life, returns a modified copy
 * built with `with`. Stage values are capped at the campaign's stage count from Campaigns, and
 * lives saturate at 99. Passwords are built from the stage and lives through StagePassword.Encode.
 */
using KingsValley.Core.Common;
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

public sealed record GameRun(
    int Stage,
    int Rest,
    int Score,
    int HiScore,
    Boolean Invincible = false,
    Boolean ContinueEnabled = false,
    string CampaignId = "original")
{
    public int ContestPyramid { get; init; } = 1;

    /// <summary>
    /// Clamps the start stage to 1..StageCount and lives to 0..99, with the score starting at zero.
    /// For example, stage 0 becomes 1 and rest 150 becomes 99.
    /// </summary>
    public static GameRun New(
        int hiScore,
        int stage = 1,
        int rest = 0,
        Boolean invincible = false,
        bool continueEnabled = false,
        string campaignId = "original")
        => new(
            Math.Clamp(stage, 1, Campaigns.StageCount(campaignId)),
            Math.Clamp(rest, 0, 99),
            0,
            hiScore,
            invincible,
            continueEnabled,
            campaignId);

    public static GameRun Cheat(
        int hiScore,
        Boolean invincible = false,
        bool continueEnabled = false,
        string campaignId = "original")
        => new(1, 1, 0, hiScore, invincible, continueEnabled, campaignId);

    // 0 extra left means the next death is game over.
    public Boolean IsGameOver => Rest < 0;
    public Boolean IsLastStage => Stage >= Campaigns.StageCount(CampaignId);
    /// <summary>
    /// Lives encode as at least 1, so Rest 0 encodes as 1. The clear-screen form first adds the
    /// life that StageCleared grants, so Rest 3 encodes as 4.
    /// </summary>
    public string Password => StagePassword.Encode(Stage, Math.Clamp(Rest, 1, 99));
    public string ClearScreenPassword => StagePassword.Encode(Stage, Math.Clamp(Rest + 1, 1, 99));

    public GameRun AddScore(int points)
    {
        var score = Score + points;
        return this with { Score = score, HiScore = Math.Max(HiScore, score) };
    }

    /// <summary>
    /// On the last stage Stage stays put, while Rest still gains one.
    /// </summary>
    public GameRun StageCleared() => this with
    {
        Stage = Math.Min(Stage + 1, Campaigns.StageCount(CampaignId)),
        Rest = Math.Min(Rest + 1, 99)
    };

    // The binary computes this in decimal and saturates at BCD `99`.
    public GameRun GainLife() => this with { Rest = Math.Min(Rest + 1, 99) };

    // 09C9-09D3: extra life -> retry same stage; no life -> end/hi-score state.
    public GameRun Died() => this with { Rest = Rest - 1 };
}
