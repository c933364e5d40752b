/*
 * Keeps one timing session per name in a static dictionary: GlobalStart creates the session and
 * pushes its root, and Start and Stop are routed by name to that session. Each Start pushes the
 * timer for its description onto a stack, so timers started while another runs become its
 * children. Stop adds the elapsed time to that timer and pops the stack. GlobalEnd prints the tree
 * with times, counts and percentages, clears it and removes the session. Calls for a name without
 * an active session find nothing and do nothing.
 */
using System.Text;
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Api.Util.Performance
{
    /// <summary>
    /// Named hierarchical timers held in static state. Start calls nest under whatever timer is on
    /// top of the stack, and GlobalEnd prints the tree and discards the session.
    /// </summary>
    public class PerformanceTime
    {
        private const string DefaultName = "";

        /// <summary>
        /// Holds one PerformanceTimeInner per active session name; GlobalEnd removes the entry, so
        /// the same name can be started again afterwards.
        /// </summary>
        private static readonly Dictionary<string, PerformanceTimeInner> PerformanceTimeInnerHashMap = new();
        /// <summary>
        /// This always stays at -1, so the fps output in Print is never produced; the public Frames
        /// field is not read here.
        /// </summary>
        private static readonly int _frames = -1;
        public static int Frames;

        private sealed class PerformanceTimeInner
        {
            private readonly Dictionary<string, PerformanceType?> _ptHashMap;
            /// <summary>
            /// Holds the start timestamp until GlobalEndInner, which replaces it with the elapsed
            /// milliseconds that Print then uses for totals and percentages.
            /// </summary>
            private long _globalTime;
            /// <summary>
            /// Unnamed placeholder whose children are the top-level timers. It is never stored in
            /// _ptHashMap, so its TotalTime stays 0 and top-level rows get no parent-relative
            /// percentage.
            /// </summary>
            private readonly PerformanceType _root;
            /// <summary>
            /// Its last element is the parent that newly created timers attach to; after
            /// GlobalStartInner the root is at the bottom.
            /// </summary>
            private readonly LinkedList<PerformanceType?> _stack;
            private readonly string? _name;

            public PerformanceTimeInner(string name)
            {
                _ptHashMap = new Dictionary<string, PerformanceType?>();
                _root = new PerformanceType();
                _stack = new LinkedList<PerformanceType?>();
                _name = name;
            }

            public void GlobalStartInner()
            {
                _globalTime = DateTimeHelper.CurrentUnixTimeMillis();
                // The root has to be on the stack before any StartInner, because that method adds
                // new timers to the children of the last stack entry.
                _stack.AddLast(_root);
            }

            public void GlobalEndInner()
            {
                // The elapsed time must be computed before Print, and the tree is cleared only
                // afterwards because Print reads it.
                _globalTime = DateTimeHelper.CurrentUnixTimeMillis() - _globalTime;
                Print();
                _ptHashMap.Clear();
                _stack.Clear();
                _root.Children.Clear();
            }

            public void StartInner(string description)
            {
                // A description is created once per session under the parent active at its first
                // Start. Later starts reuse that entry and add to its count and total.
                _ptHashMap.TryGetValue(description, out var pt);

                if (pt == null)
                {
                    pt = new PerformanceType
                    {
                        Description = description
                    };
                    _ptHashMap[description] = pt;
                    _stack.Last!.Value!.Children.Add(pt);
                }

                // Time is overwritten on every start, while Times counts starts. For example,
                // three start/stop pairs of 10, 20 and 30 ms give Times 3 and TotalTime 60.
                pt.Time = DateTimeHelper.CurrentUnixTimeMillis();
                pt.Times++;
                _stack.AddLast(pt);
            }

            public void StopInner(string description)
            {
                _ptHashMap.TryGetValue(description, out var current);

                if (current != null)
                {
                    // Only the latest Start time is kept, so overlapping starts of the same
                    // description lose the earlier interval.
                    current.TotalTime += (DateTimeHelper.CurrentUnixTimeMillis() - current.Time);
                }

                // If the stack is already empty, RemoveLast throws InvalidOperationException,
                // which is caught here. In that case d stays null, so the mismatch message below
                // is printed too whenever current was found.
                PerformanceType? d = null;
                try
                {
                    d = _stack.Last?.Value;
                    _stack.RemoveLast();
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("stack empty - could not remove last timer: " + current);
                }

                // Stops are expected in LIFO order; a mismatch is reported but the stack is still
                // popped.
                if (d != current)
                {
                    Console.Error.WriteLine(new StringBuilder("stopped timer with description %s - but top timer on stack was %s. will probably fail\n"));
                }
            }

            private void Print()
            {
                Console.WriteLine(new StringBuilder("Performance Result")
                    .Append(_name is {Length: > 0} ? " - " + _name : ""));

                Console.Write(new StringBuilder("Total time = ")
                    .Append(_globalTime)
                    .Append(" msek"));

                // Only runs when _frames is non-negative and some time has elapsed.
                if (_frames >= 0 && _globalTime > 0)
                {
                    Console.Write(new StringBuilder("\tFps = ")
                        .Append(((float)_frames / _globalTime * 1000).ToString("N4")));
                }

                Console.WriteLine(new StringBuilder("-----------------------------------------"));

                // The root itself is not printed, only its subtree, starting at indent 0.
                Print(_root, 0);

                Console.WriteLine(new StringBuilder());
            }

            /// <summary>
            /// Writes each child on its own line, indented by one space per depth level, and then
            /// recurses into that child before moving to the next one, giving a depth-first
            /// listing.
            /// </summary>
            private void Print(PerformanceType type, int deepth)
            {
                // Children are sorted by total time, largest first.
                type.Children.Sort(new PerformanceTypeComparer());

                foreach (var child in type.Children)
                {
                    var sb = new StringBuilder();
                    for (var j = 0; j < deepth; j++)
                    {
                        sb.Append(' ');
                    }

                    sb.Append(" - ");
                    sb.Append(child.Description);
                    // This pads the description plus indent to column 50 so the time columns line
                    // up.
                    for (var j = child.Description?.Length + deepth; j < 50; j++)
                    {
                        sb.Append(' ');
                    }

                    sb.Append("time =\t");
                    sb.Append(child.TotalTime);
                    sb.Append("\t\tnumber =\t");
                    sb.Append(child.Times);
                    sb.Append("\tpercent =\t");
                    // This is the share of the whole session. For example, 250 ms of a 1000 ms
                    // session prints 25.0000%.
                    sb.Append(((double)child.TotalTime / _globalTime * 100).ToString("N4"));
                    sb.Append('%');
                    // The parent-relative share is only added when the parent has a recorded time,
                    // which is never the case for the root's direct children.
                    if (type.TotalTime > 0)
                    {
                        sb.Append(" (");
                        sb.Append(((double)child.TotalTime / type.TotalTime * 100).ToString("N4"));
                        sb.Append("%)");
                    }

                    if (_frames >= 0)
                    {
                        sb.Append("\tfps =\t");
                        if (child.TotalTime > 0)
                        {
                            sb.Append(((float)_frames / child.TotalTime * 1000).ToString("N4"));
                        }
                    }

                    Console.WriteLine(sb.ToString());

                    Print(child, deepth + 1);
                }
            }

            private class PerformanceType
            {
                internal readonly List<PerformanceType> Children = new();
                internal string? Description;
                internal long Time;
                internal int Times;
                internal long TotalTime;

                public override string? ToString()
                {
                    return Description;
                }
            }

            private class PerformanceTypeComparer : IComparer<PerformanceType?>
            {
                public int Compare(PerformanceType? o1, PerformanceType? o2)
                {
                    if (o1 == null || o2 == null)
                    {
                        return 0;
                    }

                    // Comparing o2 against o1 reverses the natural order, so larger totals come
                    // first. Null entries compare as equal.
                    return o2.TotalTime.CompareTo(o1.TotalTime);
                }
            }
        }

        /// <summary>
        /// A name can have only one session at a time, and a second GlobalStart is ignored until
        /// GlobalEnd.
        /// </summary>
        public static void GlobalStart(string? name = DefaultName)
        {
            PerformanceTimeInnerHashMap.TryGetValue(name, out var pti);
            if (pti != null)
            {
                Console.WriteLine("Performance Time with name '" + name + "' already exists, skipping globalStart");
                return;
            }

            // The chained assignment stores the new session and keeps a reference so it can be
            // started right away.
            PerformanceTimeInnerHashMap[name] = pti = new PerformanceTimeInner(name);
            pti.GlobalStartInner();
        }

        public static void GlobalEnd(string? name = DefaultName)
        {
            // An unknown name does nothing. The session prints its report before it is removed
            // from the dictionary.
            var pti = GetPerformanceTime(name);
            if (pti != null)
            {
                pti.GlobalEndInner();
                PerformanceTimeInnerHashMap.Remove(name);
            }
        }

        public static void Start(string description)
        {
            Start(DefaultName, description);
        }

        public static void Start(string? name, string description)
        {
            // If no session exists under this name, the null-conditional call skips the start
            // entirely.
            GetPerformanceTime(name)?.StartInner(description);
        }

        public static void Stop(string description)
        {
            Stop(DefaultName, description);
        }

        public static void Stop(string? name, string description)
        {
            GetPerformanceTime(name)?.StopInner(description);
        }

        /// <summary>
        /// Every public entry point resolves sessions here or through the same lookup. The name
        /// must be non-null, because Dictionary lookups throw ArgumentNullException for a null key.
        /// </summary>
        private static PerformanceTimeInner? GetPerformanceTime(string? name)
        {
            PerformanceTimeInnerHashMap.TryGetValue(name, out var pti);
            return pti;
        }
    }
}
