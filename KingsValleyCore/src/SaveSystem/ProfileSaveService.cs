/*
 * Keeps one cached profile record in memory and stores it as indented JSON in a per-user folder.
 * Load reads the file once and then returns the same cached instance. UpdateHiScore and
 * CompleteLevel change that instance in place and pass it to Save, which replaces the cache and
 * rewrites the file. SaveGameData also serves as the original campaign's progress record, and the
 * contest campaign's progress is nested inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using KingsValley.Core.Common;

namespace KingsValley.Core.SaveSystem;

/// <summary>
/// Local profile progress. JSON in the per-user application-data directory
/// (overridable with KINGSVALLEY_USER_DATA). A missing or corrupt file
/// yields the defaults.
/// </summary>
public static class ProfileSaveService
{
    private static readonly JsonSerializerOptions Options = new()
    { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Null until the first Load or Save; after that, Load returns this instance without reading
    /// the disk.
    /// </summary>
    private static SaveGameData _cached;

    public static string SaveFilePath
    {
        // Recomputed on every read. A non-blank override variable is made absolute, so a relative
        // value resolves against the current directory. Otherwise a fixed subfolder of the
        // application-data folder is used. The folder is created when it does not exist.
        get
        {
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string overridePath = System.Environment.GetEnvironmentVariable("KINGSVALLEY_USER_DATA");
            string root = string.IsNullOrWhiteSpace(overridePath)
                ? Path.Combine(home, "GarriTix", "King's Valley II")
                : Path.GetFullPath(overridePath);
            Directory.CreateDirectory(root);
            return Path.Combine(root, "save.json");
        }
    }

    public static SaveGameData Load()
    {
        if (_cached != null) return _cached;
        try
        {
            string path = SaveFilePath;
            _cached = File.Exists(path)
                ? JsonSerializer.Deserialize<SaveGameData>(File.ReadAllText(path), Options) ?? new SaveGameData()
                : new SaveGameData();
        }
        catch (System.Exception e)
        {
            System.Console.WriteLine("[Save] Failed to load (" + e.Message + "); using defaults.");
            _cached = new SaveGameData();
        }
        return _cached;
    }

    public static void Save(SaveGameData data)
    {
        // The cache is updated before the write, so if the write fails, later Loads in this run
        // still see the new data.
        _cached = data;
        try
        {
            string path = SaveFilePath;
            string tempPath = path + ".tmp";
            // The text is written to a side file that is then moved over save.json, so the old
            // file is replaced only once the new text is fully written.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(data, Options));
            File.Move(tempPath, path, true);
        }
        catch (System.Exception e) { System.Console.WriteLine("[Save] Failed to write (" + e.Message + ")."); }
    }

    public static void UpdateHiScore(int score, string campaign = "original")
    {
        var data = Load();
        var progress = data.ProgressFor(campaign);
        // Only a strictly higher score is stored; an equal score causes no write.
        if (score <= progress.HiScore) return;
        progress.HiScore = score;
        Save(data);
    }

    public static void CompleteLevel(int number, int score, string campaign = "original")
    {
        var data = Load();
        var progress = data.ProgressFor(campaign);
        // A repeated completion does not add the level number twice, but its score is still added
        // to the total again.
        if (!progress.CompletedLevels.Contains(number)) progress.CompletedLevels.Add(number);
        progress.TotalScore += score;
        // Unlocks the next level, capped at the campaign's stage count and never lowered. For
        // example, completing level 3 with HighestLevel 2 gives 4, unless the campaign has fewer
        // than 4 stages.
        progress.HighestLevel = System.Math.Max(progress.HighestLevel,
            System.Math.Min(number + 1, Campaigns.StageCount(campaign)));
        Save(data);
    }
}

/// <summary>Profile settings plus per-campaign progress. The original
/// campaign's progress is stored on the object itself; the contest campaign
/// has its own child object.</summary>
public sealed class SaveGameData : CampaignProgress
{
    public int Version { get; set; } = 1;
    public bool FullScreen { get; set; }
    public string GameLanguage { get; set; } = string.Empty;
    public bool CustomCursor { get; set; } = true;
    public string GfxRom { get; set; } = "msx2";
    public bool Msx1OpaqueBackdrop { get; set; } = true;
    public string TitleLanguage { get; set; } = "jp";
    public string AudioProfile { get; set; } = "original";
    public bool MusicEnabled { get; set; } = true;
    public bool SfxEnabled { get; set; } = true;
    public string OriginalGfxRom { get; set; } = "msx2";
    public CampaignProgress ContestProgress { get; set; } = new();

    /// <summary>Returns the progress record for a campaign identifier.</summary>
    public CampaignProgress ProgressFor(string campaign) => campaign switch
    {
        "original" => this,
        "contest" => ContestProgress,
        _ => throw new ArgumentException("Unknown campaign.", nameof(campaign)),
    };
}

/// <summary>Per-campaign progress record.</summary>
public class CampaignProgress
{
    public int TotalScore { get; set; }
    public int HiScore { get; set; }
    public int HighestLevel { get; set; } = 1;
    public List<int> CompletedLevels { get; set; } = new();
}
