/*
 * Plans a route for a two-by-two-cell body across a room grid that wraps at its left/right and
 * top/bottom edges, returning only the cells where a movement kind is chosen. FindPath turns pixel
 * positions into cells, moves an unreachable or midair target onto a standable cell, then runs A*
 * whose edges come from GetNeighbors. GetNeighbors builds walk, fall, climb, door-push and jump
 * moves from the footprint tests CanOccupy, IsGrounded and FindLandingRow, which all read terrain
 * through IsSolid, so the optional extra-solid predicate applies everywhere. Each call builds its
 * own search state, so nothing is shared between calls.
 */
using KingsValley.Core.Stages;

namespace KingsValley.Core.Gameplay;

/// <summary>
/// Simple A* pathfinding algorithm for computing a path between two pixel coordinates on the room map.
/// Only provides high-level navigation waypoints (direction changes and action triggers).
/// The player is responsible for computing continuous coordinates within those segments.
/// </summary>
public static class RoomPathfinder
{
    /// <summary>
    /// Attempts to find a path from the start pixel position to the target pixel position.
    /// Both coordinates use the 256x192 screen space (e.g. player.X and player.Y).
    /// Returns a sequence of waypoints including the target cell.
    /// Returns null if no path is found within the search limits.
    /// </summary>
    public static List<NavWaypoint>? FindPath(
        RoomMap map,
        int startPixelX,
        int startPixelY,
        int targetPixelX,
        int targetPixelY,
        bool canJump = true,
        Func<int, int, bool>? isSolidExtra = null,
        IEnumerable<RevolvingDoorPassage>? doors = null)
    {
        // The start is biased by 4 pixels before the floor division while the target is not; both
        // are clamped so that col+1 and row+1, which the footprint checks also read, are at most
        // 31 and 23.
        int startCol = Math.Clamp(RoomMap.FloorDiv(startPixelX + 4), 0, 30);
        int startRow = Math.Clamp(RoomMap.FloorDiv(startPixelY + 4), 0, 22);

        int targetCol = Math.Clamp(RoomMap.FloorDiv(targetPixelX), 0, 30);
        int targetRow = Math.Clamp(RoomMap.FloorDiv(targetPixelY), 0, 22);

        // Compensate for horizontal center targeting ladders
        if (map.Get(targetCol, targetRow) == TerrainKind.Ladder)
        {
            // Ladders are handled as two columns wide: when the left neighbour is also ladder the
            // target moves onto that left column, the same column FindLadderCol picks for climb
            // nodes.
            if (targetCol > 0 && map.Get(targetCol - 1, targetRow) == TerrainKind.Ladder)
            {
                targetCol--;
            }
        }
        else if (targetRow < RoomMap.Rows - 1 && map.Get(targetCol, targetRow + 1) == TerrainKind.Ladder)
        {
            if (targetCol > 0 && map.Get(targetCol - 1, targetRow + 1) == TerrainKind.Ladder)
            {
                targetCol--;
            }

            // Moving a target that stands just above a ladder onto the ladder's top cell lets it
            // coincide with nodes that the climb moves produce.
            targetRow++; // target the ladder cell below
        }

        // If the right half of the body (col+1) hits a solid tile while col and col-1 are free,
        // shift the target one column to the left.
        if (targetCol > 0)
        {
            // Example: with columns 11 and 12 free and 13 solid on the target row, a target at
            // column 12 would put the body's right half in the wall, so it becomes column 11.
            bool hitsSpine = IsSolid(map, targetCol + 1, targetRow, isSolidExtra);
            bool centerTouchesSpine = IsSolid(map, targetCol, targetRow, isSolidExtra);
            bool leftHitsSpine = IsSolid(map, targetCol - 1, targetRow, isSolidExtra);

            if (hitsSpine && !centerTouchesSpine && !leftHitsSpine)
            {
                targetCol--;
            }
        }

        // The start counts as on a ladder when any of its four footprint cells is ladder terrain,
        // which decides whether its first expansion uses the ladder moves or the ground moves.
        bool startLadderBody = IsLadderAtBody(map, startCol, startRow);

        var startKey = new NodeKey(startCol, startRow, startLadderBody);

        // If the target is solid, try to find the closest walkable tile adjacent or above.
        if (IsSolid(map, targetCol, targetRow, isSolidExtra) || IsSolid(map, targetCol + 1, targetRow, isSolidExtra))
        {
            // When this succeeds the column loop below is skipped; if both fail, the solid target
            // is kept and the search can only end through the closest-node rule.
            var walkableTarget = FindClosestWalkableTarget(map, targetCol, targetRow, isSolidExtra);
            if (walkableTarget.HasValue)
            {
                (targetCol, targetRow) = walkableTarget.Value;
            }
            else
            {
                // If no adjacent free tiles, try nearby columns and land from there
                foreach (int dx in new[] { -1, -2, 1, 2 })
                {
                    int checkCol = targetCol + dx;
                    // A candidate column must leave room for the second body column and have both
                    // top cells free on the target row; the first one whose fall finds a landing
                    // replaces the target, trying the left side first.
                    if (checkCol >= 0 && checkCol <= RoomMap.Cols - 2 && 
                        !IsSolid(map, checkCol, targetRow, isSolidExtra) && 
                        !IsSolid(map, checkCol + 1, targetRow, isSolidExtra))
                    {
                        int landingRow = FindLandingRow(map, checkCol, targetRow, isSolidExtra);
                        if (landingRow != -1)
                        {
                            targetCol = checkCol;
                            targetRow = landingRow;
                            break;
                        }
                    }
                }
            }
        }
        else if (!IsLadderAtBody(map, targetCol, targetRow) && !IsGrounded(map, targetCol, targetRow, isSolidExtra))
        {
            // Target is floating in midair. Do a physical fall simulation downward to figure out where we'd end up.
            int physicalRow = FindLandingRow(map, targetCol, targetRow, isSolidExtra);
            // -1 means the fall hit a wall or wrapped without finding floor; nearby columns are
            // then tried as -1, 1, -2, 2, alternating sides unlike the solid-target loop.
            if (physicalRow != -1)
            {
                targetRow = physicalRow;
            }
            else
            {
                // Falling off or bouncing off the edge. Find the closest walkable tile adjacent or above.
                int[] searchOffsets = { -1, 1, -2, 2 };
                bool found = false;
                foreach (int dx in searchOffsets)
                {
                    int checkCol = targetCol + dx;
                    if (checkCol >= 0 && checkCol <= RoomMap.Cols - 2 && 
                        !IsSolid(map, checkCol, targetRow, isSolidExtra) && 
                        !IsSolid(map, checkCol + 1, targetRow, isSolidExtra))
                    {
                        int landingRow = FindLandingRow(map, checkCol, targetRow, isSolidExtra);
                        if (landingRow != -1)
                        {
                            targetCol = checkCol;
                            targetRow = landingRow;
                            found = true;
                            break;
                        }
                    }
                }

                // If this fails too, the target keeps its midair cell.
                if (!found)
                {
                    var closestWalkable = FindClosestWalkableTarget(map, targetCol, targetRow, isSolidExtra);
                    if (closestWalkable.HasValue)
                    {
                        (targetCol, targetRow) = closestWalkable.Value;
                    }
                }
            }
        }

        // Standard A* Search
        var openSet = new PriorityQueue<NodeKey, int>();
        // Keys include the OnLadder flag, so one cell reached on and off a ladder forms two
        // separate nodes with separate costs.
        var gScore = new Dictionary<NodeKey, int>();
        // Holds, for each reached node, the node it was expanded from and the action that entered
        // it; the start never gets an entry because its cost 0 cannot be undercut by positive move
        // costs, which is what ends the backtrack loop.
        var cameFrom = new Dictionary<NodeKey, (NodeKey prev, NavAction action)>();

        gScore[startKey] = 0;
        // The queue is ordered by f = g + weighted heuristic; entries are never updated in place,
        // so a node improved later is enqueued again and older copies are expanded again when
        // dequeued.
        openSet.Enqueue(startKey, Heuristic(startCol, startRow, targetCol, targetRow));

        NodeKey? goalNode = null;
        // These track the best node seen by plain wrapped cell distance, unweighted, and are used
        // only when the goal is never dequeued.
        int closestHeuristic = int.MaxValue;
        NodeKey closestNode = startKey;

        const int MaxIterations = 800;
        int iterations = 0;

        // With the prefix increment at most 799 nodes are dequeued; running out of budget is
        // handled the same as an empty queue.
        while (openSet.Count > 0 && ++iterations < MaxIterations)
        {
            NodeKey current = openSet.Dequeue();

            // Track the node closest to the target
            int dxx = Math.Abs(current.Col - targetCol);
            // Distances wrap on both axes: if RoomMap.Cols is 32, columns 1 and 30 are min(29, 3)
            // = 3 apart.
            int dcx = Math.Min(dxx, RoomMap.Cols - dxx);
            int dyx = Math.Abs(current.Row - targetRow);
            int dry = Math.Min(dyx, RoomMap.Rows - dyx);
            int currentH = dcx + dry;

            if (currentH < closestHeuristic)
            {
                closestHeuristic = currentH;
                closestNode = current;
            }

            bool isTargetLadder = IsLadderAtBody(map, targetCol, targetRow);
            // A node is the goal when it is in the target column and on the target row or, for a
            // non-ladder target, one row above or below; OnLadder is ignored, so either state of
            // the cell matches.
            bool isLadderMatch = current.Col == targetCol &&
                (current.Row == targetRow || (!isTargetLadder && Math.Abs(current.Row - targetRow) <= 1));

            if (isLadderMatch)
            {
                goalNode = current;
                break;
            }

            foreach ((NodeKey neighbor, NavAction action, int dist) in GetNeighbors(map, current, canJump, isSolidExtra, doors))
            {
                int tentativeG = gScore[current] + dist;
                // A neighbour is queued only when reached for the first time or more cheaply than
                // before; an equal-cost route keeps the parent found first.
                if (!gScore.TryGetValue(neighbor, out int neighborG) || tentativeG < neighborG)
                {
                    gScore[neighbor] = tentativeG;
                    cameFrom[neighbor] = (current, action);
                    int f = tentativeG + Heuristic(neighbor.Col, neighbor.Row, targetCol, targetRow);
                    openSet.Enqueue(neighbor, f);
                }
            }
        }

        NodeKey? pathGoal = goalNode;
        if (!pathGoal.HasValue)
        {
            // Example: if the best node ends one column and one row from the target, its distance
            // is 2 and the path to it is returned; at 3 or more the call returns null.
            if (closestHeuristic <= 2)
            {
                pathGoal = closestNode;
            }
            else
            {
                return null;
            }
        }

        // A goal equal to the start, whether the start already matches the target or nothing came
        // closer, gives null just like a failed search.
        if (pathGoal.Value == startKey)
        {
            return null;
        }

        // Backtrack to build the path
        var reverseWaypoints = new List<NavWaypoint>();
        NodeKey step = pathGoal.Value;
        // Following parents from the goal gives goal-first waypoints, each being the cell entered
        // and the action that entered it; the start cell itself is not included.
        while (cameFrom.TryGetValue(step, out (NodeKey prev, NavAction action) pathStep))
        {
            reverseWaypoints.Add(new NavWaypoint(step.Col, step.Row, pathStep.action));
            step = pathStep.prev;
        }

        reverseWaypoints.Reverse();
        return reverseWaypoints;
    }

    /// <summary>
    /// Weighted wrapped distance: each column counts 4, as a walk step does, and each row counts 2,
    /// below the climb cost of 8. Example: 3 columns and 2 rows away gives 3*4 + 2*2 = 16.
    /// </summary>
    private static int Heuristic(int c1, int r1, int c2, int r2)
    {
        int dx = Math.Abs(c1 - c2);
        int dc = Math.Min(dx, RoomMap.Cols - dx);
        int dy = Math.Abs(r1 - r2);
        int dr = Math.Min(dy, RoomMap.Rows - dy);
        return dc * 4 + dr * 2;
    }

    /// <summary>
    /// Yields the moves out of one node, split by whether it is on a ladder. Costs: walks and
    /// ladder dismounts 4, ladder climbs 8, entering a ladder from the ground 12, door pushes 20,
    /// jumps 25 up or across and 26 down; falls add twice the rows fallen to a base of 6 from
    /// walking off, 8 from a ladder or 20 through a door. As an iterator, it runs its checks only
    /// as the caller's foreach asks for the next move.
    /// </summary>
    private static IEnumerable<(NodeKey neighbor, NavAction action, int cost)> GetNeighbors(
        RoomMap map,
        NodeKey node,
        bool canJump,
        Func<int, int, bool>? isSolidExtra,
        IEnumerable<RevolvingDoorPassage>? doors)
    {
        int c = node.Col;
        int r = node.Row;

        // Ladder nodes move vertically along ladder cells and leave the ladder sideways only where
        // the body stands on a floor row.
        if (node.OnLadder)
        {
            // 1. Climb Up
            if (r > 0 && !IsHeadBlocked(map, c, r - 1, isSolidExtra))
            {
                // If the cell above continues the ladder
                if (IsLadderAtBody(map, c, r - 1))
                {
                    yield return (new NodeKey(c, r - 1, true), NavAction.Climb, 8);
                }
                // If the cell above is free body space, we can climb out of the ladder
                else if (CanOccupy(map, c, r - 1, isSolidExtra))
                {
                    yield return (new NodeKey(c, r - 1, false), NavAction.Climb, 8);
                }
            }
            else if (r <= 1 && IsLadderAtBody(map, c, 0))
            {
                // Wrap-around vertical climb above row 0!
                int targetRow = RoomMap.Rows - 2;
                // Reached only when the normal upward move fails on row 0 or 1 with ladder at the
                // top; the climb re-enters at Rows - 2, the lowest row where the body still fits.
                if (IsLadderAtBody(map, c, targetRow))
                {
                    yield return (new NodeKey(c, targetRow, true), NavAction.Climb, 8);
                }
            }

            // 2. Climb Down
            if (r < RoomMap.Rows - 1)
            {
                if (IsLadderAtBody(map, c, r + 1))
                {
                    yield return (new NodeKey(c, r + 1, true), NavAction.Climb, 8);
                }
                else if (CanOccupy(map, c, r + 1, isSolidExtra) && IsGrounded(map, c, r + 1, isSolidExtra))
                {
                    // Dismount onto solid floor at the bottom of the ladder
                    yield return (new NodeKey(c, r + 1, false), NavAction.Climb, 8);
                }
                else
                {
                    // Falling off the ladder!
                    int landingRow = FindLandingRow(map, c, r + 1, isSolidExtra);
                    if (landingRow != -1)
                    {
                        // Example: from row 10 to a landing on row 14 costs 8 + 4*2 = 16.
                        yield return (new NodeKey(c, landingRow, false), NavAction.Fall, 8 + FallDistance(r, landingRow) * 2);
                    }
                }
            }

            // Wrap-around downward climb across the bottom boundary
            if (r >= RoomMap.Rows - 3 && IsLadderAtBody(map, c, 0))
            {
                // In one of the bottom three rows, ladder in row 0 links straight to the top,
                // mirroring the upward wrap.
                yield return (new NodeKey(c, 0, true), NavAction.Climb, 8);
            }

            // The check uses the node's own row, so the row two below its top row must be floor or
            // a ladder top.
            bool groundedAtOffset = IsGrounded(map, c, r, isSolidExtra);
            if (groundedAtOffset)
            {
                // Dismount horizontally left
                if (c > 0 && CanOccupy(map, c - 1, r, isSolidExtra))
                {
                    yield return (new NodeKey(c - 1, r, false), NavAction.Walk, 4);
                }
                else if (c == 0 && CanOccupy(map, 30, r, isSolidExtra))
                {
                    // Column 30 is the same rightmost body column used in the start and target
                    // clamps.
                    yield return (new NodeKey(30, r, false), NavAction.Walk, 4);
                }

                // Dismount horizontally right
                if (c < RoomMap.Cols - 2 && CanOccupy(map, c + 1, r, isSolidExtra))
                {
                    yield return (new NodeKey(c + 1, r, false), NavAction.Walk, 4);
                }
                else if (c == RoomMap.Cols - 2 && CanOccupy(map, 0, r, isSolidExtra))
                {
                    yield return (new NodeKey(0, r, false), NavAction.Walk, 4);
                }
            }
        }
        else
        {
            // On ground / body space
            // 1. Doors
            if (doors != null)
            {
                foreach (var door in doors)
                {
                    // A door can be used from its row or one row above or below, but the move
                    // targets the door's Row.
                    if (Math.Abs(r - door.Row) <= 1)
                    {
                        // Pushing Right: from LeftCol or LeftCol+1 to RightCol
                        if (door.CanPushRight && (c == door.LeftCol || c == door.LeftCol + 1))
                        {
                            // The far side must fit the whole body; without floor there, the push
                            // ends in a fall from the door row, and with no landing no move is
                            // produced.
                            if (CanOccupy(map, door.RightCol, door.Row, isSolidExtra))
                            {
                                if (IsGrounded(map, door.RightCol, door.Row, isSolidExtra))
                                {
                                    yield return (new NodeKey(door.RightCol, door.Row, false), NavAction.Walk, 20);
                                }
                                else
                                {
                                    int landingRow = FindLandingRow(map, door.RightCol, door.Row, isSolidExtra);
                                    if (landingRow != -1)
                                    {
                                        yield return (new NodeKey(door.RightCol, landingRow, false), NavAction.Fall, 20 + FallDistance(door.Row, landingRow) * 2);
                                    }
                                }
                            }
                        }

                        // Pushing Left: from RightCol or RightCol-1 to LeftCol
                        if (door.CanPushLeft && (c == door.RightCol || c == door.RightCol - 1))
                        {
                            if (CanOccupy(map, door.LeftCol, door.Row, isSolidExtra))
                            {
                                if (IsGrounded(map, door.LeftCol, door.Row, isSolidExtra))
                                {
                                    yield return (new NodeKey(door.LeftCol, door.Row, false), NavAction.Walk, 20);
                                }
                                else
                                {
                                    int landingRow = FindLandingRow(map, door.LeftCol, door.Row, isSolidExtra);
                                    if (landingRow != -1)
                                    {
                                        yield return (new NodeKey(door.LeftCol, landingRow, false), NavAction.Fall, 20 + FallDistance(door.Row, landingRow) * 2);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 2. Standard horizontal walk and falls
            if (c > 0 && !IsSideBlocked(map, c - 1, r, isSolidExtra))
            {
                // A sideways step needs only the four body cells at the new column to be free;
                // floor under that column then decides between a walk and a fall.
                if (IsGrounded(map, c - 1, r, isSolidExtra))
                {
                    yield return (new NodeKey(c - 1, r, false), NavAction.Walk, 4);
                }
                else
                {
                    int landingRow = FindLandingRow(map, c - 1, r, isSolidExtra);
                    if (landingRow != -1)
                    {
                        // Walking off a ledge costs 6 plus 2 per row: from row 4 to row 9 gives 6
                        // + 5*2 = 16, more than a walk but less than a jump.
                        yield return (new NodeKey(c - 1, landingRow, false), NavAction.Fall, 6 + FallDistance(r, landingRow) * 2);
                    }
                }
            }
            else if (c == 0 && !IsSideBlocked(map, RoomMap.Cols - 2, r, isSolidExtra))
            {
                // Wrap around left screen edge
                int targetCol = RoomMap.Cols - 2;
                // From column 0 the left step wraps to Cols - 2, the rightmost body column, with
                // the same walk-or-fall choice.
                if (IsGrounded(map, targetCol, r, isSolidExtra))
                {
                    yield return (new NodeKey(targetCol, r, false), NavAction.Walk, 4);
                }
                else
                {
                    int landingRow = FindLandingRow(map, targetCol, r, isSolidExtra);
                    if (landingRow != -1)
                    {
                        yield return (new NodeKey(targetCol, landingRow, false), NavAction.Fall, 6 + FallDistance(r, landingRow) * 2);
                    }
                }
            }

            if (c < RoomMap.Cols - 2 && !IsSideBlocked(map, c + 1, r, isSolidExtra))
            {
                if (IsGrounded(map, c + 1, r, isSolidExtra))
                {
                    yield return (new NodeKey(c + 1, r, false), NavAction.Walk, 4);
                }
                else
                {
                    int landingRow = FindLandingRow(map, c + 1, r, isSolidExtra);
                    if (landingRow != -1)
                    {
                        yield return (new NodeKey(c + 1, landingRow, false), NavAction.Fall, 6 + FallDistance(r, landingRow) * 2);
                    }
                }
            }
            else if (c == RoomMap.Cols - 2 && !IsSideBlocked(map, 0, r, isSolidExtra))
            {
                // Wrap around right screen edge
                if (IsGrounded(map, 0, r, isSolidExtra))
                {
                    yield return (new NodeKey(0, r, false), NavAction.Walk, 4);
                }
                else
                {
                    int landingRow = FindLandingRow(map, 0, r, isSolidExtra);
                    if (landingRow != -1)
                    {
                        yield return (new NodeKey(0, landingRow, false), NavAction.Fall, 6 + FallDistance(r, landingRow) * 2);
                    }
                }
            }

            // 3. Climb UP into a ladder cell at foot column
            int ladderCol = FindLadderCol(map, c, r);
            // FindLadderCol looks on the body's top row at the node's column, one right, then one
            // left; the climb needs ladder touching the body one row up and both top cells there
            // free.
            if (ladderCol != -1 && IsLadderAtBody(map, ladderCol, r - 1) && !IsHeadBlocked(map, ladderCol, r - 1, isSolidExtra))
            {
                yield return (new NodeKey(ladderCol, r - 1, true), NavAction.Climb, 12);
            }

            // 4. Climb DOWN onto ladder cell at or up to 1 row directly below body space
            int ladderColBelow = FindLadderCol(map, c, r + 2);
            // Row r + 2 is the floor row under the body, so ladder there starts right beneath the
            // feet; the move enters it one row down and makes no free-space check for that
            // position.
            if (ladderColBelow != -1)
            {
                yield return (new NodeKey(ladderColBelow, r + 1, true), NavAction.Climb, 12);
            }

            // 5. Jump up to adjacent landings
            if (canJump && r > 1 && !IsHeadBlocked(map, c, r - 1, isSolidExtra))
            {
                // Row offsets of -2 and -1, with horizontal steps of 1 to 3 columns
                foreach (int rowOffset in new[] { -2, -1 })
                {
                    int targetRow = r + rowOffset;
                    // Target rows start at 1, and with -2 tried before -1 the higher landing of
                    // each pair is produced first.
                    if (targetRow >= 1)
                    {
                        foreach (int dx in new[] { -1, -2, -3 })
                        {
                            int targetCol = c + dx;
                            if (targetCol < 0)
                            {
                                // Negative columns wrap: column 1 minus 3 gives -2, then Cols - 2,
                                // which passes the range test, while -1 becomes Cols - 1 and is
                                // rejected.
                                targetCol += RoomMap.Cols;
                            }

                            if (targetCol >= 0 && targetCol <= RoomMap.Cols - 2 && 
                                CanOccupy(map, targetCol, targetRow, isSolidExtra) &&
                                IsGrounded(map, targetCol, targetRow, isSolidExtra))
                            {
                                yield return (new NodeKey(targetCol, targetRow, false), NavAction.Jump, 25);
                                // Only the nearest fitting landing per direction and row offset is
                                // yielded, so one node gives at most four upward jumps.
                                break; // take the smallest horizontal step
                            }
                        }

                        foreach (int dx in new[] { 1, 2, 3 })
                        {
                            int targetCol = c + dx;
                            if (targetCol > RoomMap.Cols - 2)
                            {
                                // Columns past Cols - 2 wrap by subtracting Cols; Cols - 1 becomes
                                // -1 and fails the >= 0 test.
                                targetCol -= RoomMap.Cols;
                            }

                            if (targetCol >= 0 && targetCol <= RoomMap.Cols - 2 && 
                                CanOccupy(map, targetCol, targetRow, isSolidExtra) &&
                                IsGrounded(map, targetCol, targetRow, isSolidExtra))
                            {
                                yield return (new NodeKey(targetCol, targetRow, false), NavAction.Jump, 25);
                                break;
                            }
                        }
                    }
                }

                // Same-row jumps two columns away
                int horizontalTargetLeft = c - 2;
                if (horizontalTargetLeft < 0)
                {
                    horizontalTargetLeft += RoomMap.Cols;
                }

                // After wrapping, c = 1 gives Cols - 1, which this bound rejects, while c = 0
                // gives Cols - 2, which is allowed.
                if (horizontalTargetLeft <= RoomMap.Cols - 2 && 
                    CanOccupy(map, horizontalTargetLeft, r, isSolidExtra) &&
                    IsGrounded(map, horizontalTargetLeft, r, isSolidExtra))
                {
                    yield return (new NodeKey(horizontalTargetLeft, r, false), NavAction.Jump, 25);
                }

                int horizontalTargetRight = c + 2;
                if (horizontalTargetRight > RoomMap.Cols - 2)
                {
                    horizontalTargetRight -= RoomMap.Cols;
                }

                // Likewise c = Cols - 3 wraps to -1 and is rejected, and c = Cols - 2 wraps to 0.
                if (horizontalTargetRight >= 0 && 
                    CanOccupy(map, horizontalTargetRight, r, isSolidExtra) &&
                    IsGrounded(map, horizontalTargetRight, r, isSolidExtra))
                {
                    yield return (new NodeKey(horizontalTargetRight, r, false), NavAction.Jump, 25);
                }

                // 6. Jump down to adjacent landings below
                foreach (int rowOffset in new[] { 1, 2 })
                {
                    int targetRow = r + rowOffset;
                    // Downward jumps sit inside the canJump and head-clearance block, so they
                    // vanish when jumping is off; unlike upward jumps, their columns do not wrap
                    // and the row is capped at 21.
                    if (targetRow < 22)
                    {
                        // left edge jumps
                        foreach (int dx in new[] { -2, -3 })
                        {
                            int targetCol = c + dx;
                            // The first of two or three columns out that fits and has floor is
                            // taken; one column out is left to the walk-and-fall moves.
                            if (targetCol >= 0 && CanOccupy(map, targetCol, targetRow, isSolidExtra) && IsGrounded(map, targetCol, targetRow, isSolidExtra))
                            {
                                yield return (new NodeKey(targetCol, targetRow, false), NavAction.Jump, 26);
                                break;
                            }
                        }

                        // right edge jumps
                        foreach (int dx in new[] { 2, 3 })
                        {
                            int targetCol = c + dx;
                            if (targetCol <= RoomMap.Cols - 2 && CanOccupy(map, targetCol, targetRow, isSolidExtra) && IsGrounded(map, targetCol, targetRow, isSolidExtra))
                            {
                                yield return (new NodeKey(targetCol, targetRow, false), NavAction.Jump, 26);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// True when all four cells of the body with top-left (c, r) are free; cells outside the grid
    /// count as solid, so the body must lie fully inside.
    /// </summary>
    private static bool CanOccupy(RoomMap map, int c, int r, Func<int, int, bool>? isSolidExtra)
    {
        return !IsSolid(map, c, r, isSolidExtra) &&
               !IsSolid(map, c + 1, r, isSolidExtra) &&
               !IsSolid(map, c, r + 1, isSolidExtra) &&
               !IsSolid(map, c + 1, r + 1, isSolidExtra);
    }

    /// <summary>
    /// Checks only the top row of a body placed at (c, r), the two cells the head would occupy.
    /// </summary>
    private static bool IsHeadBlocked(RoomMap map, int c, int r, Func<int, int, bool>? isSolidExtra)
    {
        return IsSolid(map, c, r, isSolidExtra) || IsSolid(map, c + 1, r, isSolidExtra);
    }

    /// <summary>
    /// Tests the same four cells as CanOccupy and is its exact negation.
    /// </summary>
    private static bool IsSideBlocked(RoomMap map, int c, int r, Func<int, int, bool>? isSolidExtra)
    {
        return IsSolid(map, c, r, isSolidExtra) ||
               IsSolid(map, c + 1, r, isSolidExtra) ||
               IsSolid(map, c, r + 1, isSolidExtra) ||
               IsSolid(map, c + 1, r + 1, isSolidExtra);
    }

    /// <summary>
    /// Tests the row directly beneath the two-row body. Returns false when that row is beyond the
    /// grid, even though IsSolid would call it solid, so the bottom edge is never a floor; ladder
    /// tops count as floor.
    /// </summary>
    public static bool IsGrounded(RoomMap map, int c, int r, Func<int, int, bool>? isSolidExtra)
    {
        int floorRow = r + 2;
        if (floorRow >= RoomMap.Rows)
        {
            return false;
        }

        if (IsSolid(map, c, floorRow, isSolidExtra) || IsSolid(map, c + 1, floorRow, isSolidExtra))
        {
            return true;
        }

        return map.IsLadderTop(c * 8, floorRow * 8) || map.IsLadderTop((c + 1) * 8, floorRow * 8);
    }

    /// <summary>
    /// Reads terrain directly rather than through IsSolid, so the extra-solid predicate has no
    /// effect on ladder detection.
    /// </summary>
    private static bool IsLadderAtBody(RoomMap map, int c, int r)
    {
        return map.Get(c, r) == TerrainKind.Ladder ||
               map.Get(c + 1, r) == TerrainKind.Ladder ||
               map.Get(c, r + 1) == TerrainKind.Ladder ||
               map.Get(c + 1, r + 1) == TerrainKind.Ladder;
    }

    /// <summary>
    /// Tries column c, then c + 1, then c - 1 on row r and returns the first ladder found, moved
    /// one left when its left neighbour is ladder too. Example: ladder in columns 6 and 7 with c =
    /// 5 finds 6, whose left neighbour is not ladder, so 6; with c = 7 it finds 7, whose left
    /// neighbour is ladder, so 6 again. Returns -1 when none of the three is ladder.
    /// </summary>
    private static int FindLadderCol(RoomMap map, int c, int r)
    {
        foreach (int dx in new[] { c, c + 1, c - 1 })
        {
            if (dx >= 0 && dx < 32 && map.Get(dx, r) == TerrainKind.Ladder)
            {
                return map.Get(dx - 1, r) == TerrainKind.Ladder ? dx - 1 : dx;
            }
        }
        return -1;
    }

    /// <summary>
    /// Rows fallen, counting a wrap through the bottom edge: row 5 to row 9 is 4, while a landing
    /// at or above the start means the fall wrapped, so start 20 and landing 2 give (Rows - 20) +
    /// 2.
    /// </summary>
    private static int FallDistance(int startR, int landingR)
    {
        return landingR <= startR ? (RoomMap.Rows - startR) + landingR : landingR - startR;
    }

    /// <summary>
    /// Simulates a straight fall of the body in column c and returns the first row where it stands,
    /// or -1. Rows below startRow are tried down to Rows - 2; the fall then wraps, needing free top
    /// cells in the bottom row and row 0, and continues from row 0 down to startRow. Any row where
    /// the body does not fit ends the search with -1.
    /// </summary>
    private static int FindLandingRow(RoomMap map, int c, int startRow, Func<int, int, bool>? isSolidExtra)
    {
        // Phase 1: check downward
        for (int r = startRow + 1; r <= RoomMap.Rows - 2; r++)
        {
            if (IsSideBlocked(map, c, r, isSolidExtra))
            {
                return -1; // vertical travel blocked by wall
            }

            if (IsGrounded(map, c, r, isSolidExtra))
            {
                return r;
            }
        }

        // Phase 2: check the very bottom edge wrapped row (row 23)
        if (IsHeadBlocked(map, c, RoomMap.Rows - 1, isSolidExtra))
        {
            return -1; // blocked
        }

        // Phase 3: check wrap-around top boundary (row 0)
        if (IsHeadBlocked(map, c, 0, isSolidExtra))
        {
            return -1; // blocked
        }

        // The start row itself is checked only here, after the wrap, so it is the last possible
        // landing.
        for (int r = 0; r <= startRow; r++)
        {
            if (IsSideBlocked(map, c, r, isSolidExtra))
            {
                return -1;
            }

            if (IsGrounded(map, c, r, isSolidExtra))
            {
                return r;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tests run in this order: outside the grid, then the caller's predicate, then the terrain
    /// kind, so the predicate is only called for in-grid cells.
    /// </summary>
    private static bool IsSolid(RoomMap map, int c, int r, Func<int, int, bool>? isSolidExtra)
    {
        if (c < 0 || c >= RoomMap.Cols || r < 0 || r >= RoomMap.Rows)
        {
            return true;
        }

        if (isSolidExtra?.Invoke(c, r) == true)
        {
            return true;
        }

        return map.Get(c, r).IsSolid();
    }

    /// <summary>
    /// Scans rows 0, -1, +1, -2, +2 around the target and, within each, columns 0, -1, +1, -2, +2,
    /// -3, +3, returning the first spot where the body fits and either stands on floor or touches a
    /// ladder. With rows as the outer loop, a spot three columns away on the same row wins over one
    /// directly above. Returns null when none of the 35 spots qualifies.
    /// </summary>
    private static (int col, int row)? FindClosestWalkableTarget(RoomMap map, int targetCol, int targetRow, Func<int, int, bool>? isSolidExtra)
    {
        // Check distance 1 and 2 offsets
        int[] colOffsets = { 0, -1, 1, -2, 2, -3, 3 };
        foreach (int dr in new[] { 0, -1, 1, -2, 2 })
        {
            foreach (int dx in colOffsets)
            {
                int checkCol = targetCol + dx;
                int checkRow = targetRow + dr;

                if (checkCol >= 0 && checkCol <= RoomMap.Cols - 2 && checkRow >= 0 && checkRow <= RoomMap.Rows - 2 && CanOccupy(map, checkCol, checkRow, isSolidExtra))
                {
                    if (IsGrounded(map, checkCol, checkRow, isSolidExtra) || IsLadderAtBody(map, checkCol, checkRow))
                    {
                        return (checkCol, checkRow);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Search state: the top-left body cell plus whether the body is on a ladder; as a record
    /// struct it compares by value, which the dictionaries and the start-goal comparison rely on.
    /// </summary>
    private readonly record struct NodeKey(int Col, int Row, bool OnLadder);
}
