/*
 * Records one tracking run. After Start, a System.Threading.Timer calls Sample every SampleMs.
 * Each sample pairs the cart pose read from DetourInterface with the latest command set by
 * UpdateCommand or UpdateBodyCommand. StopAndSave disposes the timer, takes a final sample and
 * marks the recorder saved, then writes a '#' parameter line, a column header and one CSV row per
 * sample under logs/tracking. The private lock is shared by the timer thread and callers, and
 * guards Samples, the command snapshot and the saved flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore.Interfaces;

namespace MultiWheelC
{
    /// <summary>
    /// 跟踪实验记录：按 sampleMs 采样 Detour 位姿与当前指令，StopAndSave 写出 CSV（logs/tracking）。
    /// </summary>
    public sealed class TrackingExperimentRecorder
    {
        public readonly string Controller, Trajectory;
        public readonly int Trial, SampleMs;
        public readonly Vector2 Source, Reference;
        public readonly float ReferenceSpeed, ReferenceOmegaRadPerSec, MotionFrameYawDeg;
        /// <summary>
        /// Appended only by Sample under the private lock, from thread-pool timer threads, until
        /// StopAndSave sets the saved flag.
        /// </summary>
        public readonly List<TrackingSample> Samples = new List<TrackingSample>();
        public string SavedPath { get; private set; }

        private readonly object _lock = new object();
        /// <summary>
        /// Replaced as a whole rather than edited, so Sample always copies a matching set of speed,
        /// vx, vy and omega.
        /// </summary>
        private TrackingSample _command = new TrackingSample();
        private Timer _timer;
        private DateTime _start;
        private bool _saved;

        public TrackingExperimentRecorder(string controller, string trajectory, int trial, Vector2 source, Vector2 reference,
            float referenceSpeed, float referenceOmegaRadPerSec, int sampleMs = 50, float motionFrameYawDeg = 0f)
        {
            Controller = controller; Trajectory = trajectory; Trial = trial; Source = source; Reference = reference;
            ReferenceSpeed = referenceSpeed; ReferenceOmegaRadPerSec = referenceOmegaRadPerSec;
            // A zero or negative sampleMs becomes a 1 ms period.
            SampleMs = Math.Max(1, sampleMs); MotionFrameYawDeg = motionFrameYawDeg;
        }

        public void Start()
        {
            _start = DateTime.Now;
            // A due time of 0 takes the first sample at once. _start is set before this line, so
            // ElapsedSeconds is never negative.
            _timer = new Timer(_ => Sample(), null, 0, SampleMs);
        }

        public void UpdateCommand(float speed, float omegaRadPerSec)
        {
            // Wheel-frame command: the speed goes to both CommandSpeed and CommandVx, and
            // CommandVy stays 0.
            lock (_lock) _command = new TrackingSample { CommandSpeed = speed, CommandVx = speed, CommandAngularSpeed = omegaRadPerSec };
        }

        public void UpdateBodyCommand(float vx, float vy, float omegaRadPerSec)
        {
            // CommandSpeed is the magnitude of the body velocity, e.g. vx 0.3 and vy 0.4 give 0.5.
            lock (_lock) _command = new TrackingSample { CommandSpeed = (float)Math.Sqrt(vx * vx + vy * vy), CommandVx = vx, CommandVy = vy, CommandAngularSpeed = omegaRadPerSec };
        }

        private void Sample()
        {
            // The pose is read before taking the lock, so a slow location call does not hold up
            // UpdateCommand.
            Location loc = DetourInterface.getCartLocation();
            lock (_lock)
            {
                // Timer.Dispose does not wait for callbacks already running, so a late callback
                // returns here and leaves Samples unchanged after saving.
                if (_saved) return;
                Samples.Add(new TrackingSample
                {
                    ElapsedSeconds = (DateTime.Now - _start).TotalSeconds,
                    DetourX = loc.x, DetourY = loc.y, DetourTheta = loc.th,
                    CommandSpeed = _command.CommandSpeed, CommandVx = _command.CommandVx,
                    CommandVy = _command.CommandVy, CommandAngularSpeed = _command.CommandAngularSpeed
                });
            }
        }

        /// <summary>停止采样并保存（可重复调用，只保存一次）。</summary>
        public void StopAndSave()
        {
            _timer?.Dispose();
            lock (_lock)
            {
                // A second call returns here, so the file is written once and SavedPath keeps the
                // first path.
                if (_saved) return;
                // Sample's own lock re-enters because C# locks are reentrant. It must run before
                // _saved is set, or it would return without adding the last pose.
                Sample();  // the last pose
                _saved = true;
            }
            string dir = Path.Combine("logs", "tracking");
            Directory.CreateDirectory(dir);
            // The name ends with the local time to the millisecond, e.g. controller "pp",
            // trajectory "line", trial 3 gives pp_line_trial3_<time>.csv.
            SavedPath = Path.Combine(dir, $"{Controller}_{Trajectory}_trial{Trial}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.csv");
            // Invariant culture keeps '.' as the decimal mark, so numbers never clash with the
            // comma separator.
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>
            {
                string.Format(inv, "# controller={0} trajectory={1} trial={2} source=({3},{4}) reference=({5},{6}) refSpeed={7} refOmega={8} motionFrameYaw={9}",
                    Controller, Trajectory, Trial, Source.X, Source.Y, Reference.X, Reference.Y, ReferenceSpeed, ReferenceOmegaRadPerSec, MotionFrameYawDeg),
                "t,x,y,th,speed,vx,vy,omega"
            };
            lock (_lock)
                lines.AddRange(Samples.Select(s => string.Format(inv, "{0:0.000},{1:0.0},{2:0.0},{3:0.00},{4:0.000},{5:0.000},{6:0.000},{7:0.0000}",
                    s.ElapsedSeconds, s.DetourX, s.DetourY, s.DetourTheta, s.CommandSpeed, s.CommandVx, s.CommandVy, s.CommandAngularSpeed)));
            File.WriteAllLines(SavedPath, lines);
        }
    }
}
