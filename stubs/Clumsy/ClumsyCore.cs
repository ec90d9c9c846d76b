// Stand-in for the Clumsy host framework's ClumsyCore (closed, not available): DriveTask, UI, Painter,
// the IO attributes, MovementTest/MovementDefinition, DetourInterface (answered by the simulated cart), WebAPI.
// Called members only, written from their callers in 001_PilotTest.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading;
using ClumsyCore.DTools;

namespace ClumsyCore
{
    /// <summary>Runs a routine on its own thread, one step per tick, until it yields false or ends.</summary>
    public class DriveTask : IEnumerable<bool>
    {
        public static int TickMs = 20;
        [ThreadStatic] static DriveTask _current;
        readonly IEnumerator<bool> _it;
        readonly Thread _thread;
        readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        readonly List<DriveTask> _children = new List<DriveTask>();
        volatile bool _stop;
        Exception _error;

        public DriveTask(IEnumerable<bool> it, object owner = null, bool background = false)
        {
            _it = it.GetEnumerator();
            var parent = _current;
            if (parent != null) lock (parent._children) parent._children.Add(this);
            _thread = new Thread(Run) { IsBackground = true, Name = "DriveTask" };
            _thread.Start();
        }

        void Run()
        {
            _current = this;
            try
            {
                while (!_stop && _it.MoveNext() && _it.Current && !_stop) Thread.Sleep(TickMs);
            }
            catch (Exception ex) { _error = ex; }
            finally
            {
                try { _it.Dispose(); } catch (Exception ex) { _error ??= ex; }
                _done.Set();
            }
        }

        public bool Finished => _done.IsSet;

        public void Wait()
        {
            _done.Wait();
            if (_error != null) ExceptionDispatchInfo.Capture(_error).Throw();
        }

        /// <summary>Ends the routine (and the tasks it started) after its current step; its finally blocks run.</summary>
        public void Stop()
        {
            _stop = true;
            DriveTask[] children;
            lock (_children) children = _children.ToArray();
            foreach (var c in children) c.Stop();
            if (Thread.CurrentThread != _thread) _done.Wait();
        }

        public IEnumerator<bool> GetEnumerator()
        {
            while (!_done.Wait(TickMs)) yield return true;
            if (_error != null) ExceptionDispatchInfo.Capture(_error).Throw();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ClumsyWindowType { Map, Camera }

    /// <summary>The operator's UI: prompts are answered by the host's next typed line; painters (no screen) keep and show what they drew.</summary>
    public static class UI
    {
        static readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        static readonly ConcurrentDictionary<string, Painter> _painters = new ConcurrentDictionary<string, Painter>();
        public static volatile string Prompt;
        /// <summary>How many prompts have been asked so far.</summary>
        public static int Asked;
        public static Action<string> Output = Console.WriteLine;

        public static void Answer(string line) => _answers.Add(line);

        public static string GetInput(string prompt, string defaultValue)
        {
            Prompt = prompt;
            Interlocked.Increment(ref Asked);
            Output?.Invoke($"? {prompt}");
            string s = _answers.Take();
            Prompt = null;
            return string.IsNullOrWhiteSpace(s) ? defaultValue : s.Trim();
        }

        /// <summary>A map point in world mm, typed as "x y" or "x,y".</summary>
        public static Vector2 GetPoint(string prompt, ClumsyWindowType window = default)
        {
            var parts = GetInput(prompt + " (x y, mm)", "0 0").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new Vector2(float.Parse(parts[0]), float.Parse(parts[1]));
        }

        public static Painter GetPainter(string name) => _painters.GetOrAdd(name, n => new Painter { Name = n });
    }

    public class ClumsyConfiguration
    {
        public float basicSpeed = 0.3f;
    }

    public static class Configuration
    {
        public static ClumsyConfiguration conf = new ClumsyConfiguration();
    }

    // IO attributes: the host exchanges these fields by name with the cart (LowerIO = from the cart, UpperIO = to it).
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FieldMemberAttribute : Attribute { public string desc; }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AsLowerIOAttribute : Attribute { public string desc; }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AsUpperIOAttribute : Attribute { public string desc; public bool timeOutReset; }
}

namespace ClumsyCore.DTools
{
    /// <summary>A named drawing layer. There is no screen here: it keeps the last line and text drawn, and shows a
    /// changed text on the host's output (at most twice a second).</summary>
    public class Painter
    {
        public string Name;
        public Vector2[] LastLine;
        public string LastText;
        string _shownText;
        DateTime _shown;
        public void Clear() { }
        public void Clear(int ms) { }
        public void DrawLine(Color c, float x1, float y1, float x2, float y2, bool startArrow = false, bool endArrow = false, int width = 1, bool dashed = false) { }
        public void DrawLine(Color c, Vector2 p1, Vector2 p2, bool startArrow = false, bool endArrow = false, int width = 1) => LastLine = new[] { p1, p2 };
        public void DrawCircle(Color c, float x, float y, float r, int segments) { }
        public void DrawDot(Color c, Vector2 p, int width) { }
        public void DrawText(Color c, string text, float x, float y)
        {
            LastText = text;
            if (text == _shownText || (DateTime.Now - _shown).TotalMilliseconds < 500) return;
            _shownText = text;
            _shown = DateTime.Now;
            UI.Output?.Invoke($"[{Name}] {text}");
        }
        public void DrawText(Color c, string text, ClumsyCore.Utilities.Vector pos) { }
    }
}

namespace ClumsyCore.Utilities
{
    public struct Vector
    {
        public float X, Y;
        public Vector(float x, float y) { X = x; Y = y; }
        public static explicit operator Vector(Vector2 v) => new Vector(v.X, v.Y);
    }

    public enum CoordinateSystem { World, Car, ClumsyGlobalDelta }
}

namespace ClumsyCore.Interfaces
{
    /// <summary>A Detour (SLAM) pose: mm, degrees.</summary>
    public class Location
    {
        public double x, y, th;
        public int l_step;
        public long tick;
    }

    /// <summary>Detour localisation: here it answers the simulated cart's pose.</summary>
    public static class DetourInterface
    {
        public static Func<Location> Source = () => new Location { x = double.NaN, y = double.NaN, th = double.NaN };
        public static Location getCartLocation() => Source();
    }

    public static class WebAPI
    {
        public static int port = 8008;
    }
}

namespace ClumsyCore.Pilot
{
    public abstract class MovementDefinition
    {
        public abstract IEnumerable<bool> Get();
    }

    public abstract class MovementDefinition<T>
    {
        public abstract T Get();
    }

    /// <summary>An operator command; the host lists it by its attribute's name, runs Test() on a worker thread, TestStop() from the UI.</summary>
    public abstract class MovementTest
    {
        public abstract void Test();
        public abstract void TestStop();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MovementTestAttribute : Attribute { public string name; }
}
