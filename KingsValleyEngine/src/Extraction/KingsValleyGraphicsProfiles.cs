/*
 * Derives, per cartridge variant, the screen, sprite and mechanism names that a complete
 * extraction must contain, and the profile revision that a manifest must carry. The manifest
 * verifier consumes these sequences, so adding or removing a name here changes what counts as a
 * valid output.
 */
namespace KingsValley.Engine.Extraction;

/// <summary>Version-checked screen inventory for localized MSX1 patches plus unified MSX screens.</summary>
public static class KingsValleyGraphicsProfiles
{
    public static readonly string[] Screens = ["title", "title_en", "start_select", "pyramid",
        "world_map", "world_vick", "intro_msg", "intro_vick", "konami", "sound_select",
        "sound_select_cursor", "puzzle", "puzzle_bg", "puzzle_tiles"];

    /// <summary>
    /// msx1 requires all 14 screens, msx2-contest uses its own list, and every other variant needs
    /// the 13 screens other than title_en.
    /// </summary>
    public static IEnumerable<string> RequiredScreens(string variant) => variant switch
    {
        "msx2-contest" => ContestScreens(),
        "msx1" => Screens,
        _ => Screens.Where(n => n != "title_en")
    };

    /// <summary>
    /// Yields 34 names: 4 fixed screens, then for each of 4 pages one publication screen and 5
    /// author screens, then 6 theme screens.
    /// </summary>
    private static IEnumerable<string> ContestScreens()
    {
        foreach (string name in new[] { "konami", "title", "start_select", "contest_clear" })
            yield return name;
        for (int page = 0; page < 4; ++page)
        {
            yield return $"contest_publication_{page}";
            for (int entry = 0; entry < 5; ++entry) yield return $"contest_author_{page}_{entry}";
        }
        for (int page = 1; page <= 6; ++page) yield return $"contest_theme_{page}";
    }

    public static int Revision(string variant) => variant == "msx1" ? 4 : 3;

    /// <summary>
    /// For example, on a non-msx1 variant pyramid 2 maps mechanism_t4.bin to
    /// Mechanisms/p2/mechanism_t4.bin, while msx1 keeps the bare file name.
    /// </summary>
    public static string MechanismPath(string variant, int pyramid, string file) =>
        variant == "msx1" ? file : $"Mechanisms/p{pyramid}/{file}";

    // Required uniquely named sprite frames in deterministic selector order.
    public static IEnumerable<string> RequiredSprites(string variant = "msx2")
    {
        // Set 0 has 10 poses and sets 1 to 6 have 14 each, giving 94 vick frames.
        for (int set = 0; set < 7; ++set) for (int pose = 0; pose < 14; ++pose)
            if (set != 0 || pose < 10) yield return $"vick_s{set}_{pose:00}";
        for (int set = 0; set < 7; ++set) yield return $"vick_x_{set:00}";
        for (int set = 0; set < 8; ++set) yield return $"vick_d_{set:00}";
        // msx1 needs 4 enemy sets of 26 poses (104 frames), while other variants need 6 sets of
        // 25, skipping pose 23 (150 frames).
        for (int set = 1; set <= (variant == "msx1" ? 4 : 6); ++set)
            for (int pose = 0; pose < 26; ++pose)
                if (variant == "msx1" || pose != 23) yield return $"enemy_t{set}_{pose:00}";
        foreach (string name in new[] { "knife", "boomerang", "shovel", "pickaxe", "hammer", "drill" })
            yield return "item_" + name;
        foreach (int pose in new[] { 4, 6, 8, 10, 12, 14 })
            yield return $"proj_{pose:00}";
        // Each pyramid yields 36 names on msx1 and 51 elsewhere, for totals of 480 sprites on msx1
        // and 617 on msx2.
        for (int pyramid = 1; pyramid <= 6; ++pyramid)
        {
            if (variant == "msx1") yield return $"movable_block_p{pyramid}";
            foreach (string prefix in new[] { "soulstone", "coffin", "coffin_ajar", "coffin_open",
                "door_f0", "door_f1", "door_f2", "door_stud", "ladder" })
                yield return $"{prefix}_p{pyramid}";
            for (int pose = 0; pose < 4; ++pose) { yield return $"wall_p{pyramid}_{pose}"; yield return $"soft_p{pyramid}_{pose}"; }
            if (variant != "msx1") for (int pose = 0; pose < 16; ++pose) yield return $"door_clean_{pose}_p{pyramid}";
            for (int pose = 6; pose < 24; ++pose) yield return $"crumble_{pose}_p{pyramid}";
        }
        foreach (char letter in "ABCDEFGHIJKLMNOPQRSTUVWXYZ") yield return $"font_{letter}";
        for (int d = 0; d < 10; ++d) yield return "digit_" + d;
        if (variant == "msx2-contest") for (int d = 0; d < 10; ++d) yield return "hud_digit_" + d;
        if (variant != "msx1") yield return "hud_strip";
        foreach (string name in variant == "msx2-contest"
            ? new[] { "font_excl" } : new[] { "font_excl", "arrow", "title_cursor" })
            yield return name;
    }
}
