using KingsValley.Core.Gameplay;

namespace KingsValley.Engine.Input;

/// <summary>
/// Input script schema (tick-indexed):
///   <c><![CDATA[# comment]]></c>   - everything after <c>#</c> is ignored
///   <c><![CDATA[<tick>[-<to>] <keys>]]></c> - hold the given keys for all frames in <c>[tick, to]</c>
///       (single value means a single tick)
///   keys: any combination of <c>L</c>eft, <c>R</c>ight, <c>U</c>p, <c>D</c>own, <c>A</c>ction, or
///       <c>.</c> for none. Untouched ticks are neutral input.
/// Example:
///   <c><![CDATA[0-60 L]]></c>    walk left for ticks 0 to 60
///   <c><![CDATA[90 U]]></c>      tap up at frame 90
///   <c><![CDATA[120-130 La]]></c> hold left + action
/// </summary>
public sealed class InputScript
{
    /// <summary>
    /// Any malformed line throws FormatException, and the message carries path:line. A bad number
    /// such as "5-" also throws from int.Parse.
    /// </summary>
    public static InputScript Load(string path)
    {
        var script = new InputScript();
        var lineNumber = 0;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            lineNumber++;
            // Only the text before the first '#' is kept.
            var line = rawLine.Split('#')[0].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Exactly two tokens are allowed, so the tick range itself must contain no spaces.
            if (parts.Length != 2)
            {
                throw new FormatException($"{path}:{lineNumber}: expected '<from>[-<to>] <keys>'");
            }

            var range = parts[0].Split('-');
            var from = int.Parse(range[0]);
            // A single value gives a one-tick range with from equal to to.
            var to = range.Length > 1 ? int.Parse(range[1]) : from;

            var left = false;
            var right = false;
            var up = false;
            var down = false;
            var act = false;
            // Key letters are case-insensitive, so "La" equals "LA".
            var keys = parts[1].ToUpperInvariant();
            for (var i = 0; i < keys.Length; i++)
            {
                var ch = keys[i];
                switch (ch)
                {
                    case '.':
                        break;
                    case 'L':
                        left = true;
                        break;
                    case 'R':
                        right = true;
                        break;
                    case 'U':
                        up = true;
                        break;
                    case 'D':
                        down = true;
                        break;
                    case 'A':
                        act = true;
                        break;
                    default:
                        throw new FormatException($"{path}:{lineNumber}: unknown key '{ch}'");
                }
            }

            script._steps.Add((from, to, new PlayerInput(left, right, up, down, act)));
        }

        return script;
    }

    /// <summary>
    /// The first step in file order whose inclusive range holds the tick wins. Overlapping ranges
    /// are not merged.
    /// </summary>
    public PlayerInput At(int tick)
    {
        foreach (var (from, to, input) in _steps)
        {
            if (tick >= from && tick <= to)
            {
                return input;
            }
        }

        return PlayerInput.None;
    }

    /// <summary>
    /// This is the largest range end, whatever the file order. An empty script gives 0.
    /// </summary>
    public int LastTick => _steps.Count == 0 ? 0 : _steps.Max(s => s.To);

    private readonly List<(int From, int To, PlayerInput Input)> _steps = new();
}
