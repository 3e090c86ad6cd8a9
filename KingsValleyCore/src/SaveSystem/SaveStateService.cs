/*
 * Stores numbered save-state slots as JSON files, each with an optional PNG thumbnail, in a
 * savestates folder under the same per-user root as the profile. Every path goes through
 * DirectoryFor, which creates folders as needed. It places the original campaign's slots directly
 * in that folder and each other campaign's slots in a subfolder named after the campaign. Load,
 * Save and Delete each catch their own exceptions and only log them, so callers get null or no
 * effect instead of an error.
 */
using System;
using System.IO;
using System.Text.Json;
using KingsValley.Core.Common;
using KingsValley.Core.Stages;

namespace KingsValley.Core.SaveSystem;

/// <summary>
/// Save‑state persistence. Three slots: each slot has a JSON
/// file (all gameplay state) and an optional PNG thumbnail. Writes go
/// to a .tmp file first and are then moved over the target.
/// </summary>
public static class SaveStateService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public const int MaxSlots = 3;

    public static string SaveStatesDirectory
    {
        get
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string overridePath = Environment.GetEnvironmentVariable("KINGSVALLEY_USER_DATA");
            string root = string.IsNullOrWhiteSpace(overridePath)
                ? Path.Combine(home, "GarriTix", "King's Valley II")
                : Path.GetFullPath(overridePath);
            string dir = Path.Combine(root, "savestates");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string DirectoryFor(string campaign)
    {
        // The return value is not used.
        Campaigns.StageCount(campaign);
        string dir = campaign == "original"
            ? SaveStatesDirectory : Path.Combine(SaveStatesDirectory, campaign);
        Directory.CreateDirectory(dir);
        return dir;
    }
    /// <summary>
    /// The slot number goes into the file name unchanged, so slot 2 becomes slot2.json; these
    /// methods do not compare it with MaxSlots.
    /// </summary>
    public static string GetJsonPath(int slot, string campaign = "original") => Path.Combine(DirectoryFor(campaign), $"slot{slot}.json");
    public static string GetPngPath(int slot, string campaign = "original") => Path.Combine(DirectoryFor(campaign), $"slot{slot}.png");

    /// <summary>
    /// Even this check creates the campaign folder, because it builds the path through
    /// DirectoryFor.
    /// </summary>
    public static bool SlotExists(int slot, string campaign = "original") =>
        File.Exists(GetJsonPath(slot, campaign));

    /// <summary>
    /// Returns null both for an empty slot and for an unreadable or corrupt file, so callers must
    /// check for null.
    /// </summary>
    public static SaveStateData Load(int slot, string campaign = "original")
    {
        try
        {
            string path = GetJsonPath(slot, campaign);
            if (!File.Exists(path))
                return null;
            return JsonSerializer.Deserialize<SaveStateData>(File.ReadAllText(path), Options);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[SaveStateService] Failed to load slot {slot}: {e.Message}");
            return null;
        }
    }

    public static void Save(int slot, SaveStateData data, byte[] pngBytes = null,
                            string campaign = "original")
    {
        try
        {
            // JSON
            string jsonPath = GetJsonPath(slot, campaign);
            string tempJson = jsonPath + ".tmp";
            string json = JsonSerializer.Serialize(data, Options);
            File.WriteAllText(tempJson, json);
            // The JSON is replaced before the thumbnail is written, so if the PNG step throws, the
            // new JSON is already in place.
            File.Move(tempJson, jsonPath, overwrite: true);

            // PNG (optional)
            if (pngBytes != null && pngBytes.Length > 0)
            {
                // A null or empty thumbnail leaves any existing PNG for the slot untouched.
                string pngPath = GetPngPath(slot, campaign);
                string tempPng = pngPath + ".tmp";
                File.WriteAllBytes(tempPng, pngBytes);
                File.Move(tempPng, pngPath, overwrite: true);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[SaveStateService] Failed to save slot {slot}: {e.Message}");
        }
    }

    public static void Delete(int slot, string campaign = "original")
    {
        try
        {
            // Both deletions share one try block, so an error while deleting the JSON also skips
            // deleting the PNG.
            string jsonPath = GetJsonPath(slot, campaign);
            if (File.Exists(jsonPath))
                File.Delete(jsonPath);
            string pngPath = GetPngPath(slot, campaign);
            if (File.Exists(pngPath))
                File.Delete(pngPath);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[SaveStateService] Failed to delete slot {slot}: {e.Message}");
        }
    }
}
