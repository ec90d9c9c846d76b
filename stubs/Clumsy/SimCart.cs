// Stand-in for the cart hardware the pilot drives (the Medulla cart, its drives and arms), for Detour (the pose)
// and for the lidars: a simulated cart of four differential steer modules. Steer angles follow the written angle at
// a finite rate, wheel speeds are the written speeds (a drive stops when it gets no command for WatchdogMs, and while
// the drives are disabled), the body pose integrates from the wheel motion, wheel odometry and the arms follow.
// The host's IO exchange copies the pilot's [AsUpperIO] fields to the same-named fields here and these back to its
// [AsLowerIO] fields, as the Clumsy host does with the cart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using CommonUsage.Chassis;

namespace ClumsySim
{
    public class SimScene
    {
        public class Lidar { public string name; public float x, y, th, range = 20000, fov = 270, res = 0.25f; }
        public class Leg { public float x, y, r = 100; }
        public List<Lidar> lidars = new List<Lidar>();
        public List<Leg> legs = new List<Leg>();

        public static SimScene Load(string path) => Newtonsoft.Json.JsonConvert.DeserializeObject<SimScene>(System.IO.File.ReadAllText(path));
    }

    public class SimCart
    {
        public static SimCart Current;
        public static readonly Vector2[] WheelPositions = { new Vector2(500, 350), new Vector2(500, -350), new Vector2(-500, 350), new Vector2(-500, -350) };
        static readonly string[] WheelNames = { "LF", "RF", "LR", "RR" };

        public float SteerRateDegPerSec = 180, WheelDistance = 100, WatchdogMs = 300, ArmMmPerMps = 1000;
        public int TickMs = 10;
        public SimScene Scene = new SimScene();
        public MultiWheelChassis Chassis;
        public object Pilot;
        /// <summary>False: the cart does not answer ResetFromC / DisableFromC.</summary>
        public volatile bool Answering = true;

        // The cart's IO, named as the pilot names it.
        public bool ResetFromC, DisableFromC, WheelAbleState = true;
        public float SpeedLeftArm, SpeedRightArm, ActualPosLeftArm, ActualPosRightArm;
        public float LeftArmLowerPos = 0, LeftArmUpperPos = 200, RightArmLowerPos = 0, RightArmUpperPos = 200;
        public float LFLActualPos, LFRActualPos, RFLActualPos, RFRActualPos, LRLActualPos, LRRActualPos, RRLActualPos, RRRActualPos;
        public int CarNum = 1;

        readonly object _lock = new object();
        readonly float[] _angle = new float[4], _target = new float[4], _left = new float[4], _right = new float[4];
        readonly DateTime[] _written = new DateTime[4];
        double _x, _y, _th;

        public SimCart()
        {
            Chassis = new MultiWheelChassis();
            for (int i = 0; i < 4; i++)
            {
                int k = i;
                Chassis.AddWheel(new DiffSteerWheel(WheelDistance, WheelPositions[k], -135, 135,
                    s => SetSpeed(k, s, s), () => (_left[k] + _right[k]) / 2, a => _target[k] = a, () => _angle[k],
                    l => SetSpeed(k, l, _right[k]), r => SetSpeed(k, _left[k], r)));
            }
            Chassis.Initialize();
            Chassis.GcpThetaPerSecond = 90;  // the cart's control-point headings follow at about half its steer rate
            Current = this;
            DetourInterface.Source = GetLocation;
        }

        void SetSpeed(int k, float l, float r)
        {
            _left[k] = l;
            _right[k] = r;
            _written[k] = DateTime.Now;
        }

        public Location GetLocation()
        {
            lock (_lock) return new Location { x = _x, y = _y, th = _th, l_step = 2, tick = DateTime.Now.Ticks };
        }

        public void SetPose(double x, double y, double th)
        {
            lock (_lock) { _x = x; _y = y; _th = th; }
        }

        /// <summary>Steps every TickMs by the time measured since the last step (a busy machine sleeps longer than asked).</summary>
        public void Start() => new Thread(() =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                Thread.Sleep(TickMs);
                double now = clock.Elapsed.TotalSeconds;
                Step(Math.Min(now - last, 0.2));
                last = now;
            }
        }) { IsBackground = true, Name = "SimCart" }.Start();

        public void Step(double dt)
        {
            ExchangeIO(true);
            if (Answering && ResetFromC) WheelAbleState = true;  // as the cart's MCU routine: reset, then disable
            if (Answering && DisableFromC) WheelAbleState = false;
            var v = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                if (!WheelAbleState || (DateTime.Now - _written[i]).TotalMilliseconds > WatchdogMs) _left[i] = _right[i] = 0;
                float step = (float)(SteerRateDegPerSec * dt);
                if (WheelAbleState) _angle[i] += Math.Clamp(_target[i] - _angle[i], -step, step);
                float speed = (_left[i] + _right[i]) / 2;
                double a = _angle[i] * Math.PI / 180;
                v[i] = speed * new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
            }
            // Rigid-body twist (m/s, rad/s) that best fits the four wheel velocities.
            Vector2 c = WheelPositions.Aggregate(Vector2.Zero, (s, p) => s + p) / 4000, vc = v.Aggregate(Vector2.Zero, (s, p) => s + p) / 4;
            float num = 0, den = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector2 r = WheelPositions[i] / 1000 - c;
                num += r.X * v[i].Y - r.Y * v[i].X;
                den += r.LengthSquared();
            }
            float w = num / den, vx = vc.X + w * c.Y, vy = vc.Y - w * c.X;
            lock (_lock)
            {
                double th = _th * Math.PI / 180;
                _x += (vx * Math.Cos(th) - vy * Math.Sin(th)) * dt * 1000;
                _y += (vx * Math.Sin(th) + vy * Math.Cos(th)) * dt * 1000;
                _th = CommonUsage.Mathematics.CommonMath.RoundTh(_th + w * dt * 180 / Math.PI);
            }
            float Odo(float prev, float s) => prev + (float)(s * dt * 1000);
            LFLActualPos = Odo(LFLActualPos, _left[0]); LFRActualPos = Odo(LFRActualPos, _right[0]);
            RFLActualPos = Odo(RFLActualPos, _left[1]); RFRActualPos = Odo(RFRActualPos, _right[1]);
            LRLActualPos = Odo(LRLActualPos, _left[2]); LRRActualPos = Odo(LRRActualPos, _right[2]);
            RRLActualPos = Odo(RRLActualPos, _left[3]); RRRActualPos = Odo(RRRActualPos, _right[3]);
            ActualPosLeftArm = Math.Clamp(ActualPosLeftArm + SpeedLeftArm * ArmMmPerMps * (float)dt, LeftArmLowerPos, LeftArmUpperPos);
            ActualPosRightArm = Math.Clamp(ActualPosRightArm + SpeedRightArm * ArmMmPerMps * (float)dt, RightArmLowerPos, RightArmUpperPos);
            ExchangeIO(false);
        }

        /// <summary>Copies the pilot's [AsUpperIO] fields here (toCart) or the same-named fields here to its [AsLowerIO] fields.</summary>
        void ExchangeIO(bool toCart)
        {
            if (Pilot == null) return;
            foreach (var f in Pilot.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var mine = GetType().GetField(f.Name);
                if (mine == null) continue;
                if (toCart && f.IsDefined(typeof(AsUpperIOAttribute))) mine.SetValue(this, Convert.ChangeType(f.GetValue(Pilot), mine.FieldType));
                if (!toCart && f.IsDefined(typeof(AsLowerIOAttribute))) f.SetValue(Pilot, Convert.ChangeType(mine.GetValue(this), f.FieldType));
            }
        }

        /// <summary>The points the named lidars (comma list) see of the scene's legs, in the car frame (mm): one beam
        /// every res degrees over the lidar's fov, each ending on the nearest leg it hits within range.</summary>
        public List<Vector2> ScanCar(string lidarNames)
        {
            var loc = GetLocation();
            var pos = new Vector2((float)loc.x, (float)loc.y);
            var pts = new List<Vector2>();
            foreach (var name in lidarNames.Split(',').Select(n => n.Trim()))
            {
                var lidar = Scene.lidars.FirstOrDefault(l => l.name == name);
                if (lidar == null) continue;
                Vector2 origin = CommonUsage.Mathematics.CommonMath.Transform2D(pos, (float)loc.th, new Vector2(lidar.x, lidar.y));
                for (float a = -lidar.fov / 2; a <= lidar.fov / 2; a += lidar.res)
                {
                    double beam = ((float)loc.th + lidar.th + a) * Math.PI / 180;
                    var d = new Vector2((float)Math.Cos(beam), (float)Math.Sin(beam));
                    float hit = lidar.range;
                    foreach (var leg in Scene.legs)
                    {
                        Vector2 oc = origin - new Vector2(leg.x, leg.y);
                        float b = Vector2.Dot(d, oc), disc = b * b - oc.LengthSquared() + leg.r * leg.r;
                        if (disc < 0) continue;
                        float t = -b - (float)Math.Sqrt(disc);
                        if (t > 0 && t < hit) hit = t;
                    }
                    if (hit < lidar.range)
                        pts.Add(CommonUsage.Mathematics.CommonMath.Transform2D(Vector2.Zero, -(float)loc.th, origin + d * hit - pos));
                }
            }
            return pts;
        }
    }
}
