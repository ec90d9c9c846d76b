/*
 * Drives the cart along a straight line that starts at its current pose and points along its
 * current heading. The line is drawn in green, added to a geometric controller as a LineTrack, and
 * run by a DriveTask that Get waits on during its first enumeration. After that, the optional
 * release callback runs and Get yields false.
 */
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Tracks;
using ClumsyCore.Pilot;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using System.Collections.Generic;
using ClumsyCore;
using System.Drawing;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using FundamentalLib;
using System;
using System.Numerics;
using CommonUsage;
using CommonUsage.Chassis;

namespace MultiWheelC
{
    public class LineTracking1 : MovementDefinition
    {
        public float LineDistance = 1000;
        public int SrcId = -1;
        public int DstId = -1;
        public ClumsyCore.DTools.Painter painter = UI.GetPainter("Line");
        public Action<int> LeaveSrcFunction = null;
        public override IEnumerable<bool> Get()
        {
            var curpose = DetourInterface.getCartLocation();
            Console.WriteLine($"curpose.th:{curpose.th}");
            Vector2 src = new Vector2((float)curpose.x, (float)curpose.y);
            // The heading th is in degrees and converted to radians. With th = 90 and LineDistance
            // 1000, dst = (x, y + 1000). A negative distance puts dst behind the cart.
            Vector2 dst = new Vector2((float)curpose.x + LineDistance * (float)Math.Cos(curpose.th / 180 * Math.PI), (float)curpose.y + LineDistance * (float)Math.Sin(curpose.th / 180 * Math.PI));
            Console.WriteLine($"src:{src.X} {src.Y}");
            Console.WriteLine($"dst:{dst.X} {dst.Y}");
            painter.DrawLine(Color.Green, src.X, src.Y, dst.X, dst.Y, false, false, 3);

            MultiWheelGeometricController tracker = new ChassisController().Get();
            // A non-positive distance gives the track a CarDirectionBias of 180, so the cart faces
            // away from the travel direction and backs along the line. A zero distance takes that
            // branch with src equal to dst.
            if (LineDistance > 0)
            {
                LineTrack linePath = new LineTrack(src, dst) { CarDirectionBias = 0 };
                tracker.AddTrack(linePath);
            }
            else
            {

                LineTrack linePath = new LineTrack(src, dst) { CarDirectionBias = 180 };
                tracker.AddTrack(linePath);
            }
            var _dt = new DriveTask(tracker.Track());
            

            // Blocks until tracking finishes, so the caller's first MoveNext returns only after
            // the line is done.
            _dt.Wait();
            // The callback fires only when both a source id and a callback are set.
            if (SrcId != -1 && LeaveSrcFunction != null) { LeaveSrcFunction(SrcId); DLog.Log($"释放放车点{SrcId}", "TireFollowing"); }
            yield return false;
        }
    }
}
