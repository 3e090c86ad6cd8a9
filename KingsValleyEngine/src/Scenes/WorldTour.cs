using System;

namespace KingsValley.Engine.Scenes;

/// <summary>The five world map routes: each route's start position and
/// per-step direction changes (0 up, 1 down, 2 left, 3 right), advancing
/// one pixel per step.</summary>
public static class WorldTour
{
    private static readonly (int X, int Y)[] Start =
        { (78, 43), (46, 59), (48, 99), (83, 102), (94, 83) };

    /// <summary>
    /// Step count per route; the map dot stops after this many steps.
    /// </summary>
    private static readonly int[] Length = { 88, 184, 136, 142, 149 };

    /// <summary>Step -> direction changes per route.</summary>
    private static readonly (int Step, int Direction)[][] Paths =
    {
        new[] { (0, 2), (3, 1), (6, 2), (11, 0), (25, 2), (31, 1), (39, 2),
            (44, 1), (47, 3), (52, 1), (57, 3), (60, 1), (63, 2), (71, 1),
            (76, 3), (79, 1), (82, 2) },
        new[] { (0, 2), (3, 1), (6, 2), (11, 1), (16, 3), (21, 1), (24, 3),
            (29, 0), (32, 3), (46, 1), (54, 2), (60, 0), (63, 2), (68, 1),
            (76, 2), (84, 0), (89, 2), (94, 1), (97, 2), (103, 1), (108, 3),
            (111, 1), (114, 3), (119, 0), (122, 3), (125, 1), (130, 3),
            (135, 0), (140, 3), (148, 0), (151, 3), (154, 1), (160, 2),
            (165, 1), (170, 2), (181, 1) },
        new[] { (0, 3), (3, 1), (11, 2), (29, 1), (33, 3), (57, 0), (63, 3),
            (66, 1), (69, 3), (74, 0), (82, 2), (87, 0), (95, 3), (100, 0),
            (103, 3), (106, 1), (117, 3), (125, 1), (133, 3) },
        new[] { (0, 0), (8, 3), (16, 1), (32, 3), (48, 0), (62, 2), (70, 0),
            (75, 3), (86, 0), (115, 2), (121, 1), (126, 2), (131, 1) },
        new[] { (0, 2), (8, 1), (11, 2), (17, 0), (31, 3), (34, 0), (39, 3),
            (47, 0), (55, 2), (63, 0), (68, 3), (87, 0), (93, 2), (104, 1),
            (107, 2), (123, 1), (131, 2), (134, 1), (139, 2), (141, 1) },
    };

    /// <summary>
    /// Out-of-range world numbers clamp: 0 uses route 1 and 9 uses route 5.
    /// </summary>
    public static int StepsOf(int world) =>
        Length[Math.Clamp(world, 1, Length.Length) - 1];

    /// <summary>The map dot's screen position after a number of
    /// steps (0 is the route's origin).</summary>
    public static (int X, int Y) PositionAt(int world, int step)
    {
        (int x, int y, _) = StateAt(world, step);
        return (x, y);
    }

    /// <summary>The dot's screen position and the direction it faces
    /// after a number of steps.</summary>
    public static (int X, int Y, int Pose) StateAt(int world, int step)
    {
        int index = Math.Clamp(world, 1, Start.Length) - 1;
        (int x, int y) = Start[index];
        (int entryStep, int direction)[] changes = Paths[index];
        // Direction is 0 (up) until the first change applies.
        int direction_ = 0;
        // Replays the route from its start on every call, so the cost grows with step times the
        // number of changes. Route 1 after 5 steps: left 3 to (75,43), then down 2 to (75,45).
        for (int s = 0; s < step; s++)
        {
            foreach ((int entryStep, int entryDirection) in changes)
            {
                // Changes must be in ascending step order; the scan stops at the first one not yet
                // reached.
                if (entryStep > s) break;
                direction_ = entryDirection;
            }
            switch (direction_)
            {
                case 0: y -= 1; break; // up
                case 1: y += 1; break; // down
                case 2: x -= 1; break; // left
                // Any other direction value leaves the dot where it is.
                case 3: x += 1; break; // right
            }
        }
        // Applies a change that falls exactly on the final step, so the returned pose is the
        // direction for the next step.
        foreach ((int entryStep, int entryDirection) in changes)
        {
            if (entryStep > step) break;
            direction_ = entryDirection;
        }
        return (x, y, direction_);
    }
}
