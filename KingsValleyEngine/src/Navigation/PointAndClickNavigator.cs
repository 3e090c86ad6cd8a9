/*
 * Turns a clicked pixel into a stream of PlayerInput values that walk the player along a
 * pathfinder route, one waypoint at a time. SetTarget builds the route from the session's map and
 * the player's position, and it must succeed before Update produces any input. Update is then
 * called each tick: it advances the waypoint index once the player is within tolerance, and at the
 * final waypoint it clears the route and fires OnArrival. Cancel resets the route, index, target
 * and callback together, and it runs on every failure and on completion.
 */
using KingsValley.Core.Gameplay;
using KingsValley.Core.Stages;
using System;
using System.Collections.Generic;

namespace KingsValley.Engine.Navigation;

public sealed class PointAndClickNavigator
{
    private List<NavWaypoint>? _waypoints;
    private int _currentWaypointIndex;

    public Microsoft.Xna.Framework.Point? TargetPixel { get; private set; }

    public bool HasPath => _waypoints != null && _currentWaypointIndex < _waypoints.Count;

    public Action<StageSession>? OnArrival { get; set; }

    public void Cancel()
    {
        _waypoints = null;
        _currentWaypointIndex = 0;
        TargetPixel = null;
        OnArrival = null;
    }

    public bool SetTarget(StageSession session, int targetPixelX, int targetPixelY)
    {
        // Only targets inside the 256×192 room area are accepted; anything else also clears the
        // current route.
        if (targetPixelX < 0 || targetPixelX >= 256 || targetPixelY < 0 || targetPixelY >= 192)
        {
            Cancel();
            return false;
        }

        var player = session.Player;
        // Tells the pathfinder whether the player's hands are empty.
        var useHands = player.Holding == ItemKind.None;

        var path = RoomPathfinder.FindPath(
            session.Map,
            player.X, player.Y,
            targetPixelX, targetPixelY,
            useHands,
            null,
            session.GetRevolvingDoorPassages());

        // A null or empty path also cancels, so a failed click removes the previous route rather
        // than leaving it running.
        if (path == null || path.Count == 0)
        {
            Cancel();
            return false;
        }

        _waypoints = path;
        _currentWaypointIndex = 0;
        TargetPixel = new Microsoft.Xna.Framework.Point(targetPixelX, targetPixelY);
        return true;
    }

    public PlayerInput Update(StageSession session)
    {
        if (_waypoints == null || _currentWaypointIndex >= _waypoints.Count)
        {
            Cancel();
            return PlayerInput.None;
        }

        var player = session.Player;
        // While the player is in any of these states, the navigator returns no input and keeps its
        // waypoint, then resumes once the state ends.
        if (player.State == PlayerState.Lasered ||
            player.State == PlayerState.Falling ||
            player.State == PlayerState.RevolvingDoorLift ||
            player.State == PlayerState.RevolvingDoorSpin ||
            player.State == PlayerState.RevolvingDoorDrop ||
            player.State == PlayerState.RevolvingDoorLand)
        {
            return PlayerInput.None;
        }

        var waypoint = _waypoints[_currentWaypointIndex];
        var targetX = waypoint.PixelX;
        var targetY = waypoint.PixelY;

        // Distance calculations with wrap-around checks
        int dx = targetX - player.X;
        // Offsets are folded into the shortest wrapped distance across a room 256 wide and 192
        // high. For example, player X 250 with target X 6 gives dx = -244, which is corrected to
        // +12.
        if (dx > 128) dx -= 256;
        else if (dx < -128) dx += 256;

        int dy = targetY - player.Y;
        if (dy > 96) dy -= 192;
        else if (dy < -96) dy += 192;

        // These flags mark a target on the opposite edge, within 32 pixels of each side. While a
        // flag is set, that axis never counts as arrived, even if the folded distance is small.
        bool wrapX = (player.X > 224 && targetX < 32) || (player.X < 32 && targetX > 224);
        bool wrapY = (player.Y > 160 && targetY < 32) || (player.Y < 32 && targetY > 160);

        bool horizontalArrived;
        bool verticalArrived;

        // Inside the vertical elevator, only an ExitElevator waypoint can be reached, and only by
        // a vertical distance of 2 pixels or less; horizontal distance is ignored.
        if (player.State == PlayerState.VerticalElevator)
        {
            if (waypoint.Action != NavAction.ExitElevator)
            {
                horizontalArrived = false;
                verticalArrived = false;
            }
            else
            {
                horizontalArrived = true;
                verticalArrived = !wrapY && Math.Abs(dy) <= 2;
            }
        }
        else
        {
            // Map navigation actions to arrival tolerances.
            if (waypoint.Action == NavAction.GoThrough || waypoint.Action == NavAction.Fall)
            {
                // GoThrough and Fall accept 8 pixels of error on each axis; every other action
                // needs 2 or less.
                horizontalArrived = !wrapX && Math.Abs(dx) <= 8;
                verticalArrived = !wrapY && Math.Abs(dy) <= 8;
            }
            else
            {
                horizontalArrived = !wrapX && Math.Abs(dx) <= 2;
                verticalArrived = !wrapY && Math.Abs(dy) <= 2;
            }
        }

        if (horizontalArrived && verticalArrived)
        {
            _currentWaypointIndex++;
            if (_currentWaypointIndex >= _waypoints.Count)
            {
                // The callback is copied before Cancel because Cancel clears OnArrival. It runs
                // after the state is reset, so it can set a new target.
                var cb = OnArrival;
                Cancel();
                cb?.Invoke(session);
                return PlayerInput.None;
            }
            waypoint = _waypoints[_currentWaypointIndex];
            targetX = waypoint.PixelX;
            targetY = waypoint.PixelY;
            // Distances are refreshed so the input below already steers toward the new waypoint in
            // this same tick.
            dx = targetX - player.X;
            dy = targetY - player.Y;
        }

        bool left = false;
        bool right = false;
        bool up = false;
        bool down = false;
        bool action = false;

        if (player.State == PlayerState.VerticalElevator)
        {
            // In the elevator, a GoThrough waypoint steers sideways and presses down once
            // horizontally aligned.
            if (waypoint.Action == NavAction.GoThrough)
            {
                if (dx < 0) left = true;
                else if (dx > 0) right = true;
                else down = true;
            }
            else if (player.Y > 160 && targetY < 32)
            {
                down = true;
            }
            else if (player.Y < 32 && targetY > 160)
            {
                up = true;
            }
            else if (dy < 0)
            {
                up = true;
            }
            else if (dy > 0)
            {
                down = true;
            }
            else if (dx < 0)
            {
                left = true;
            }
            else if (dx > 0)
            {
                right = true;
            }
        }
        else if (waypoint.Action == NavAction.ExitElevator)
        {
            // Horizontal correction stops within 1 pixel and vertical input starts within 4, so
            // when |dx| is 2 to 4 both are pressed together. A dy of 0 presses down.
            if (Math.Abs(dx) > 1)
            {
                if (dx < 0) left = true;
                else if (dx > 0) right = true;
            }
            
            if (Math.Abs(dx) <= 4)
            {
                if (dy < 0) up = true;
                else down = true;
            }
        }
        else if (waypoint.Action == NavAction.Fall)
        {
            // Fall holds action together with the horizontal direction toward the waypoint.
            action = true;
            if (dx < 0) left = true;
            else if (dx > 0) right = true;
        }
        else
        {
            // Horizontal priority
            if (dx < 0)
            {
                left = true;
            }
            else if (dx > 0)
            {
                right = true;
            }
            else
            {
                // With dx at 0, a GoThrough waypoint keeps pressing toward the facing direction.
                // Other actions at dx 0 give no input and leave the vertical distance to the
                // tolerance check.
                if (waypoint.Action == NavAction.GoThrough)
                {
                    if (player.Facing == Facing.Left)
                    {
                        left = true;
                    }
                    else
                    {
                        right = true;
                    }
                }
            }
        }

        return new PlayerInput(left, right, up, down, action);
    }
}
