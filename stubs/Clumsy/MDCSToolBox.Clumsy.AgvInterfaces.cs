// Stand-in for the maker's MDCSToolBox.Clumsy.AgvInterfaces (closed, not available): the base of the dispatcher's
// per-car interface (AGV): controller getters, the dispatcher's point locks, an ordered action queue, and the
// track built from the dispatcher's track-type info. Also the magnet trackers the getters hand out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using MDCSToolBox.Clumsy.Tracks;

namespace MDCSToolBox.Clumsy.MotionControllers
{
    public class MultiWheelMagTracker { }
    public class NaiveMagnetController { }
}

namespace MDCSToolBox.Clumsy.AgvInterfaces
{
    using MDCSToolBox.Clumsy.MotionControllers;

    public abstract class MultiWheelInterface
    {
        /// <summary>The dispatcher's lock table: point id → the interface holding it.</summary>
        public static readonly Dictionary<int, MultiWheelInterface> Locks = new Dictionary<int, MultiWheelInterface>();
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        protected MultiWheelInterface()
        {
            new Thread(() =>
            {
                foreach (var a in _queue.GetConsumingEnumerable())
                {
                    try { a(); }
                    catch (Exception ex) { Console.WriteLine($"AGV queue: {ex.GetType().Name}: {ex.Message}"); }  // the host lives on
                }
            }) { IsBackground = true, Name = "AgvQueue" }.Start();
        }

        public abstract AbstractGeometricController GetController();
        public abstract MultiWheelMagTracker GetMagController();
        public abstract NaiveMagnetController GetNaiveMagnetController();

        /// <summary>Takes the point if it is free or already ours; never blocks.</summary>
        public bool TryLock(int pointId)
        {
            lock (Locks)
            {
                if (Locks.TryGetValue(pointId, out var holder) && holder != this) return false;
                Locks[pointId] = this;
                return true;
            }
        }

        public void Leave(int pointId)
        {
            lock (Locks)
                if (Locks.TryGetValue(pointId, out var holder) && holder == this) Locks.Remove(pointId);
        }

        /// <summary>Runs the action on this interface's queue thread, after those queued before it.</summary>
        public void Queue(Action action) => _queue.Add(action);

        /// <summary>trackTypeInfo: [0] type (2 = Bezier), [1] N, then N (x, y) control points between src and dst.
        /// Other types: the straight line.</summary>
        public AbstractTrack ProcessTrackTypeInfo(float srcX, float srcY, float dstX, float dstY, float[] trackTypeInfo)
        {
            var src = new Vector2(srcX, srcY);
            var dst = new Vector2(dstX, dstY);
            if (trackTypeInfo == null || trackTypeInfo.Length < 2 || (int)trackTypeInfo[0] != 2) return new LineTrack(src, dst);
            var pts = new List<Vector2> { src };
            for (int i = 0; i < (int)trackTypeInfo[1]; i++) pts.Add(new Vector2(trackTypeInfo[2 + 2 * i], trackTypeInfo[3 + 2 * i]));
            pts.Add(dst);
            return new BezierTrack(pts);
        }
    }
}
