/*
 * Gives each cart test a started host runner with the cart plug-in. Init params go in through set
 * commands before Start, and fields come back as text from get commands, parsed with the invariant
 * culture. Scan and ScanUntil step MCURoutine by hand. Hold and Until step nothing themselves and
 * only poll against a wall-clock deadline, so they suit rigs built with scan: true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using MedullaAdapter;
using MedullaHost;

namespace Tests.Cart
{
    // The Medulla host stand-in's runner with the cart plug-in, driven by typed commands.
    // scan: false leaves MCURoutine to Scan(), one call per 20 ms as the host would make it.
    sealed class CartRig : IDisposable
    {
        public readonly MedullaHostRunner Host = new MedullaHostRunner();
        /// <summary>
        /// Iteration number passed to MCURoutine.Operation. It only grows; a stalled scan passes
        /// the last value again.
        /// </summary>
        int _iteration;

        public CartRig(bool scan, params string[] initParams)
        {
            // Each param is a "FIELD VALUE" pair, e.g. "MCUPort COM9". They are set before Start,
            // so the start already sees them.
            foreach (var param in initParams) Host.Execute("set " + param);
            Host.Start(false, scan);
        }

        public string Do(string command) => Host.Execute(command);

        /// <summary>
        /// The invariant culture keeps "0.2" parsing the same under any machine locale. A field
        /// whose text is not a number, such as "True", makes float.Parse throw.
        /// </summary>
        public float Num(string field) => float.Parse(Host.Execute("get " + field), CultureInfo.InvariantCulture);

        public void Scan(int count = 1, bool stall = false)
        {
            var mcu = Host.Routines.OfType<MCURoutine>().Single();
            for (int i = 0; i < count; i++)
            {
                // With stall the routine sees the same number repeatedly, e.g. 5, 5, 5.
                // McuRoutineTests expects no alarm after 14 repeats and an alarm after 16.
                mcu.Operation(stall ? _iteration : ++_iteration);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// done is checked only after a scan, so at least one scan always runs. False means
        /// maxScans scans went by without done, which is at least 2 s at the default 100.
        /// </summary>
        public bool ScanUntil(Func<bool> done, int maxScans = 100)
        {
            for (int i = 0; i < maxScans; i++)
            {
                Scan();
                if (done()) return true;
            }
            return false;
        }

        // Drives enabled and sending speed frames.
        public bool ScanUntilEnabled() => ScanUntil(() => Num("LeftFrontLeftStateCode") == 0x27 && Num("RightRearRightStateCode") == 0x27);

        // The transmitter sends `frame` every 50 ms until done (checked after each frame).
        public bool Hold(string frame, Func<bool> done, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Host.Execute(frame);
                if (done()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Sends no frame; it only waits, checking every 20 ms, for state that the host's own
        /// scanning changes.
        /// </summary>
        public bool Until(Func<bool> done, int ms = 3000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Order is LeftFront, RightFront, LeftRear, RightRear, and tests index both arrays by it,
        /// e.g. th[0] is the left front module.
        /// </summary>
        public float[] ModuleSpeeds() => new[] { "LeftFront", "RightFront", "LeftRear", "RightRear" }.Select(m => Num("ActualSpeed" + m)).ToArray();

        public float[] SteerAngles() => new[] { "LeftFront", "RightFront", "LeftRear", "RightRear" }.Select(m => Num("ActualTh" + m)).ToArray();

        public void Dispose() => Host.Stop();
    }
}
