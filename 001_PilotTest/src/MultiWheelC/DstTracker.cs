/*
 * Drives the chassis along one straight segment from Src to Dst. It draws the segment, builds a
 * LineTrack capped at MaxSpeed with the given heading bias, and hands it to a new chassis
 * controller. The controller's tracking sequence runs in a DriveTask, and Wait blocks until it
 * finishes. A zero XY/θ speed is then sent. Because of the blocking wait, the whole drive happens
 * before the first and only yield, which returns false.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using System.Numerics;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.Tracks;
using ClumsyCore.Interfaces;
using CommonUsage.Mathematics;
using MDCSToolBox.Clumsy.MotionControllers;
using FundamentalLib;
using MDCSToolBox.Commons.Controllers;
using CommonUsage.Chassis;
using Newtonsoft.Json.Linq;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using Newtonsoft.Json;


namespace MultiWheelC
{
    /// <summary>
    /// DstTracker
    /// </summary>
    public class DstTracker : MovementDefinition
    {
        public Vector2 Src;
        public Vector2 Dst;
        public float CarDirectionBias = 0f;
        public Painter Painter = UI.GetPainter("DstTracker");
        public float InitialSendSpeed = 0f;
        /// <summary>
        /// Read from configuration when the instance is constructed, so later configuration changes
        /// do not reach an existing instance.
        /// </summary>
        public float MaxSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.DstTrackerMaxSpeed;

        public override IEnumerable<bool> Get()
        {
            Console.WriteLine($"DstTracker src:({Src.X:F2}, {Src.Y:F2}) dst:({Dst.X:F2}, {Dst.Y:F2})");
            Painter.DrawLine(System.Drawing.Color.Cyan, Src.X, Src.Y, Dst.X, Dst.Y, false, false, 3);
            var tracker = new ChassisController().Get();
            // Only a non-zero InitialSendSpeed touches the tracker: it sets SkipInitialRotate and
            // passes the speed on. Zero leaves the tracker's own settings.
            if (InitialSendSpeed != 0)
            {
                tracker.SkipInitialRotate = true;
                tracker.InitialSendSpeed = InitialSendSpeed;
            }
            var linePath = new LineTrack(Src, Dst)
            {
                CarDirectionBias = CarDirectionBias,
                Speed = MaxSpeed
            };
            tracker.AddTrack(linePath);
            var task = new DriveTask(tracker.Track());
            task.Wait();
            var chassis = (MultiWheelChassis)BasicPilotBase.Chassis;
            // The explicit zero command means the last tracked speed is not left as the chassis
            // command.
            chassis.SendXYThSpeed(0, 0, 0);
            yield return false;
        }
    }
}
