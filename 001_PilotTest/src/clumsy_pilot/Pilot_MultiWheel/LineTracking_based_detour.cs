/*
 * Tracks a straight line of LineDistance mm from the current Detour pose along its current
 * heading. The line is drawn, then driven by a geometric tracker, and the drive blocks until the
 * tracker finishes. After the drive, a source-release callback runs if one was given, and then a
 * single false is yielded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Tracks;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using CommonUsage.Chassis;
using FundamentalLib;

namespace MultiWheelC
{ 
    public class LineTracking_based_detour:MovementDefinition 
    { 
        public float LineDistance = 1000;
        public int SrcId = -1;
        public int DstId = -1;
        public Action<int> LeaveSrcFunction = null;
        public Painter painter = UI.GetPainter("Line");

        public override IEnumerable<bool> Get()
        {
            ClumsyCore.Interfaces.Location curpose = ClumsyCore.Interfaces.DetourInterface.getCartLocation();
            Console.WriteLine(string.Format("curpose.th:{0}",curpose.th));
            Vector2 src = new Vector2((float)curpose.x, (float)curpose.y);
            double headingRadians = curpose.th * Math.PI / 180.0;
            // The heading is in degrees and converted to radians. A negative LineDistance puts the
            // destination behind the robot.
            Vector2 dst = new Vector2(
                (float)(curpose.x + LineDistance * Math.Cos(headingRadians)),
                (float)(curpose.y + LineDistance * Math.Sin(headingRadians)));
            Console.WriteLine(string.Format("src:{0} {1}",src.X,src.Y));
            Console.WriteLine(string.Format("dst:{0} {1}",dst.X,dst.Y));
            painter.DrawLine(Color.Green, src.X, src.Y, dst.X, dst.Y,false,false,3,false);

            MultiWheelGeometricController tracker = new ChassisController().Get();
            // Any LineDistance of 0 or less gives a bias of 180, so the car faces away from the
            // travel direction.
            LineTrack linePath = new LineTrack(src, dst) {
                CarDirectionBias = (LineDistance > 0) ? 0 : 180
            };
            tracker.AddTrack(linePath);

            DriveTask _dt = new DriveTask(tracker.Track());
            // Waiting here blocks inside the iterator's first MoveNext, so nothing is yielded
            // until the line is finished.
            _dt.Wait();

            // The release runs only when both the id and the callback are set.
            if(SrcId != -1 && LeaveSrcFunction != null)
            {
                LeaveSrcFunction(SrcId);
                //释放放车点
                DLog.Log($"释放放车点{SrcId}", "straight_line");
            }
            yield return false;

        }
    }
}
