/*
 * Drives a multi-wheel chassis along a straight line, a left arc or an S curve, with all three
 * laid out in a motion frame rotated from the body by MotionFrameYawInBodyRadians. Get first turns
 * the wheels to the motion-frame direction and waits until they hold there. Each tracking cycle
 * then reads the Detour pose and asks CalculateReference for the nearest reference point, the
 * tangent, the remaining length and the curvature. From these it builds a velocity along the
 * tangent plus a normal correction, rotates it into the motion frame, and sends it through the
 * backend chosen by CommandBackend. The S-curve search keeps its progress in _lastSCurveProgress
 * between cycles, and Get resets it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// 使用轮组极坐标开环命令、车体速度命令或虚拟阿克曼开环命令追踪运动坐标系中的直线、左弧线或S曲线。
    /// 这一实验的目标是验证蟹行坐标系能否作为局部路径坐标系稳定使用。
    /// </summary>
    public sealed class CrabMotionFrameTracker:MovementDefinition
    {
        /// <summary>
        /// Picks which send branch the tracking loop takes. Only SendMotion makes the adapter
        /// switch into the motion frame and later reset to the body frame.
        /// </summary>
        public enum ChassisCommandBackend
        {
            /// <summary>车体速度命令：经MultiWheelChassisAdapter.Send下发。</summary>
            SendXYThSpeed=0,
            /// <summary>轮组极坐标命令：MultiWheelChassis.SendMotion，默认选项。</summary>
            SendMotion=1,
            /// <summary>虚拟阿克曼：由运动坐标系速度和角速度解算虚拟前轮角。</summary>
            VirtualAckermann=2
        }

        /// <summary>
        /// Chooses the CalculateReference branch. Any value other than Straight and SCurve falls to
        /// the arc branch.
        /// </summary>
        public enum ReferencePathKind
        {
            /// <summary>沿起始运动坐标系x轴方向走一条直线。</summary>
            Straight = 0,
            /// <summary>沿起始运动坐标系中的左弧线走动。</summary>
            LeftArc = 1,
            /// <summary>沿S曲线走动，曲线在起始运动坐标系中横向偏移后回到原直线。</summary>
            SCurve = 2
        }

        public ReferencePathKind PathKind = ReferencePathKind.Straight;
        /// <summary>
        /// Besides choosing the send branch, this value decides whether the finally block resets
        /// the adapter to the body frame.
        /// </summary>
        public ChassisCommandBackend CommandBackend=ChassisCommandBackend.SendMotion;
        /// <summary>
        /// Map coordinates in mm, the same units as the Detour x and y. All three paths start here,
        /// and GetArcCenter and GetArcDestination use it too.
        /// </summary>
        public Vector2 StartPosition;
        /// <summary>每周期下发的车体速度vx、vy（m/s）和角速度（rad/s）。</summary>
        public Action<float,float,float> CommandObserver;
        /// <summary>直线运动长度，单位mm。</summary>
        public float LengthMillimeters = 4000f;
        /// <summary>左弧线半径，单位mm。半径相同时，曲率相同。</summary>
        public float RadiusMillimeters = 2000f;
        /// <summary>S曲线相对直线的横向偏移，单位mm。它对应运动坐标系中的横向偏差。</summary>
        public float SCurveLateralOffsetMillimeters = 400f;
        /// <summary>圆弧扫过的角度，单位rad。</summary>
        public double ArcSweepRadians = Math.PI / 2;
        /// <summary>沿路径方向走动的最大速度，单位m/s。</summary>
        public float CruiseSpeed = 0.2f;
        /// <summary>距离小于该值时开始减速，单位mm。</summary>
        public float SlowDistanceMillimeters = 600f;
        /// <summary>剩余距离小于该值时完成测试，单位mm。应大于Detour位置噪声。</summary>
        public float FinishDistanceMillimeters = 30f;
        /// <summary>减速阶段的最小速度，单位m/s。</summary>
        public float MinimumSpeed = 0.04f;
        /// <summary>起始时的车体yaw。车体坐标轴和运动坐标轴都以它为旋转量。</summary>
        public double InitialBodyYawRadians;
        /// <summary>根据法向误差修正速度的系数，单位m/s每m。</summary>
        public double LateralGainPerSecond = 0.8;
        /// <summary>法向修正速度的上限，单位m/s。</summary>
        public double MaximumLateralCorrection = 0.12;
        /// <summary>航向误差修正的增益，单位1/s。</summary>
        public double HeadingGainPerSecond = 1.5;
        /// <summary>角误差修正允许的最大角速度，单位rad/s。</summary>
        public double MaximumAngularSpeedRadiansPerSecond = Math.PI / 6;
        /// <summary>虚拟阿克曼方向盘允许的最大虚拟前轮角，单位rad。</summary>
        public double MaximumVirtualSteeringRadians = Math.PI / 6;
        /// <summary>舵轮对准运动坐标系方向所需的角度容差，单位度。</summary>
        public float WheelAlignmentToleranceDegrees = 2f;
        /// <summary>舵轮需要连续满足容差的时间，单位s。</summary>
        public float WheelAlignmentStableSeconds = 0.3f;
        /// <summary>舵轮转向准备超过这个时间仍未完成时被取消。</summary>
        public float WheelAlignmentTimeoutSeconds = 10f;
        /// <summary>整个轨迹超过这个时间仍未达到终点时取消。</summary>
        public float TrackingTimeoutSeconds = 60f;
        /// <summary>运动坐标系相对车体坐标系的yaw。默认90°，即运动坐标系是蟹行坐标系。</summary>
        public double MotionFrameYawInBodyRadians = Math.PI / 2;

        /// <summary>
        /// Runs in two phases, wheel alignment and then tracking, yielding true once per control
        /// cycle. Because it is an iterator, none of the body runs, including validation and the
        /// chassis check, until the first MoveNext.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // The reset is needed because the S-curve search only moves forward from
            // _lastSCurveProgress, so a second run on the same instance would otherwise start near
            // the end of the curve.
            ValidateParameters();
            _lastSCurveProgress=0;

            if(!(BasicPilotBase.Chassis is MultiWheelChassis chassis))
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行运动坐标系轨迹测试。");

            // The same adapter serves both phases and the finally block, so stop and frame reset
            // go to the chassis that was commanded.
            var adapter=new MultiWheelChassisAdapter(chassis,MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Self.CarNum);
            // Set before alignment starts, so the first tracking command's interval also spans the
            // whole alignment phase.
            var lastCommandTime=DateTime.Now;

            try
            {
                var alignmentStarted=DateTime.Now;
                // Null means the wheels are not inside tolerance right now, so no stable time is
                // being counted.
                DateTime? stableSince=null;
                // 这一阶段只旋转轮组，不平移车体：把舵轮准备到运动坐标系方向并等待稳定。
                while(true)
                {
                    // The preparation target is sent again every cycle, not once, and a false
                    // return aborts the run before any translation happens.
                    if(!adapter.PrepareParallelDirection(MotionFrameYawInBodyRadians))
                        throw new InvalidOperationException("无法生成运动坐标系对应的舵轮准备姿态。");

                    // With the default 2° the tolerance passed is about 0.0349 rad.
                    bool aligned=adapter.AreParallelWheelsAligned(
                        MotionFrameYawInBodyRadians,WheelAlignmentToleranceDegrees*Math.PI/180.0);
                    if(aligned)
                    {
                        if(!stableSince.HasValue)stableSince=DateTime.Now;
                        // The wheels must stay aligned without a break for
                        // WheelAlignmentStableSeconds, 0.3 s by default, before tracking may
                        // start.
                        if((DateTime.Now-stableSince.Value).TotalSeconds>=WheelAlignmentStableSeconds)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Any cycle out of tolerance restarts the stable-time count from zero.
                        stableSince=null;
                    }

                    // The timeout counts from the start of alignment and is checked after the
                    // stability test, so a cycle that completes stability breaks out even when it
                    // is late.
                    if((DateTime.Now-alignmentStarted).TotalSeconds>WheelAlignmentTimeoutSeconds)
                        throw new TimeoutException("舵轮在限定时间内未稳定到达运动坐标系初始方向。");

                    yield return true;
                }

                // The activation happens only after the wheels are aligned, and the finally block
                // undoes it for the same backend.
                if(CommandBackend==ChassisCommandBackend.SendMotion)
                {
                    // 只有SendMotion路线切换到运动坐标系。
                    adapter.ActivateMotionFrame(MotionFrameYawInBodyRadians);
                }

                var trackingStarted=DateTime.Now;
                while(true)
                {
                    // The tracking timeout restarts here, so time spent aligning does not count
                    // against the 60 s default.
                    if((DateTime.Now-trackingStarted).TotalSeconds>TrackingTimeoutSeconds)
                        throw new TimeoutException("蟹行轨迹在限定时间内未完成。");

                    var location=DetourInterface.getCartLocation();
                    // A NaN or infinite coordinate would spread through every later calculation
                    // and into the wheel commands, so the run stops instead.
                    if(!IsFinite(location.x)||!IsFinite(location.y)||!IsFinite(location.th))
                        throw new InvalidOperationException("蟹行轨迹测试期间Detour位姿无效。");

                    var currentPosition=new Vector2((float)location.x,(float)location.y);
                    // Detour gives the heading in degrees, while x and y are in mm, matching the
                    // mm path fields.
                    double currentBodyYaw=location.th*Math.PI/180.0;

                    CalculateReference(
                        currentPosition,
                        out double tangentYaw,
                        out Vector2 referencePoint,
                        out float remainingMillimeters,
                        out double referenceCurvature);
                    // Reaching the finish distance is the only normal way out of this loop. On a
                    // straight path the remaining length can exceed LengthMillimeters when the
                    // robot is behind the start.
                    if(remainingMillimeters<=FinishDistanceMillimeters)
                    {
                        break;
                    }

                    // The speed depends only on the remaining length. The lateral and heading
                    // terms below do not lower it.
                    float speed=CalculateSpeed(remainingMillimeters);

                    // 切线与左法向量都在地图坐标系中定义。误差向左为正，因而法向速度取负。
                    var tangent=new Vector2(
                        (float)Math.Cos(tangentYaw),
                        (float)Math.Sin(tangentYaw));
                    // The left normal is the tangent turned +90°, so a positive dot product means
                    // the robot is left of the path.
                    var leftNormal=new Vector2(-tangent.Y,tangent.X);
                    var positionError=currentPosition-referencePoint;
                    // The division by 1000 turns mm into m. A robot 100 mm left of the reference
                    // gives 0.1 m.
                    double lateralErrorMeters=Vector2.Dot(positionError,leftNormal)/1000.0;
                    // With the default gain of 0.8, a 0.1 m error gives −0.08 m/s back toward the
                    // path. A 0.25 m error would give −0.2, which is clamped to −0.12.
                    double normalCorrection=Limit(
                        -LateralGainPerSecond*lateralErrorMeters,MaximumLateralCorrection);

                    // This is the map-frame velocity, the tangent speed plus the normal
                    // correction. For a 0.2 m/s tangent along +x and a −0.08 correction it is
                    // (0.2, −0.08).
                    float worldVx=tangent.X*speed+leftNormal.X*(float)normalCorrection;
                    float worldVy=tangent.Y*speed+leftNormal.Y*(float)normalCorrection;

                    // 把地图坐标系速度旋转到当前运动坐标系。
                    double motionYaw=currentBodyYaw+MotionFrameYawInBodyRadians;
                    double motionCos=Math.Cos(motionYaw);
                    double motionSin=Math.Sin(motionYaw);
                    // These two lines rotate the map velocity by −motionYaw to give its components
                    // along the current motion-frame axes. They use the measured body yaw, not the
                    // initial yaw.
                    double vxInMotion=motionCos*worldVx+motionSin*worldVy;
                    double vyInMotion=-motionSin*worldVx+motionCos*worldVy;

                    // 虚拟阿克曼路线把法向修正折算成航向修正。
                    double courseCorrection=CommandBackend==ChassisCommandBackend.VirtualAckermann
                        ? Math.Atan2(normalCorrection,Math.Max(speed,MinimumSpeed))
                        : 0;

                    // Subtracting the frame yaw turns the body so that its motion-frame x axis
                    // follows the path tangent. With a tangent of 0 and the crab frame, the target
                    // body yaw is −90°. In VirtualAckermann the course correction, e.g.
                    // atan2(−0.08, 0.2) ≈ −0.38 rad, stands in for the normal correction.
                    double desiredBodyYaw=
                        tangentYaw+courseCorrection-MotionFrameYawInBodyRadians;
                    // The shortest angle difference keeps the error near zero across the ±180°
                    // wrap, instead of jumping by 2π.
                    double headingError=FrameTransform2D.ShortestAngleDifference(
                        desiredBodyYaw,currentBodyYaw);
                    // The first term is curvature feed-forward and the second corrects heading. On
                    // the default arc, 0.2 m/s × 0.5 1/m gives 0.1 rad/s, and a 0.1 rad heading
                    // error adds 0.15 rad/s.
                    double omega=speed*referenceCurvature+HeadingGainPerSecond*headingError;
                    // The default limit is π/6, about 0.524 rad/s, for the sum of both terms.
                    omega=Limit(omega,MaximumAngularSpeedRadiansPerSecond);

                    var now=DateTime.Now;
                    // Each backend receives the measured time since the previous command, not a
                    // fixed period.
                    var interval=now-lastCommandTime;
                    lastCommandTime=now;


                    bool commandAccepted;
                    Twist2D bodyTwist;
                    if(CommandBackend==ChassisCommandBackend.SendMotion)
                    {
                        // In this branch bodyTwist is computed only so that CommandObserver gets
                        // body-frame values. The wheel command below is built from the
                        // motion-frame components.
                        bodyTwist=FrameTransform2D.TransformTwistAtSamePoint(
                            new Pose2D(0,0,MotionFrameYawInBodyRadians),
                            new Twist2D(vxInMotion,vyInMotion,omega));

                        // 前后控制点的横向速度由ω与控制点半径叠加。
                        double controlPointRadiusMeters=
                            Math.Max(chassis.ControlPointRadius/1000.0,0.001);
                        // The ω term splits the lateral velocity between the front and rear
                        // control points. With vx = 0.2, vy = 0, ω = 0.1 and a 0.5 m radius, the
                        // front gets 0.05 and the rear −0.05, which gives about ±14.0° of
                        // steering.
                        double frontVelocityY=vyInMotion+omega*controlPointRadiusMeters;
                        double rearVelocityY=vyInMotion-omega*controlPointRadiusMeters;
                        double frontSteeringRadians=Math.Atan2(frontVelocityY,vxInMotion);
                        double rearSteeringRadians=Math.Atan2(rearVelocityY,vxInMotion);

                        // The conversion applies only when the frame yaw is within 1e-6 rad of
                        // π/2.
                        if(IsCrabMotionFrame())
                        {
                            // 蟹行坐标系下按半轮距与半轴距之比换算转向角。
                            double geometryRatio=adapter.HalfTrackWidthMeters/adapter.HalfWheelBaseMeters;
                            // With a geometry ratio of 0.6, the 14.0° above becomes atan(0.6 × tan
                            // 14.0°) ≈ 8.5°, clamped to ±MaximumVirtualSteeringRadians.
                            frontSteeringRadians=ConvertToCrabSteering(
                                frontSteeringRadians,geometryRatio);
                            rearSteeringRadians=ConvertToCrabSteering(
                                rearSteeringRadians,geometryRatio);
                        }

                        float frontThetaDegrees=(float)(frontSteeringRadians*180.0/Math.PI);
                        float rearThetaDegrees=(float)(rearSteeringRadians*180.0/Math.PI);
                        // The magnitude of the motion-frame velocity, e.g. hypot(0.2, −0.08) ≈
                        // 0.215 m/s. ω adds nothing here because it is already carried by the two
                        // steering angles.
                        float motionSpeed=(float)Math.Sqrt(
                            vxInMotion*vxInMotion+vyInMotion*vyInMotion);

                        // The angles go to the chassis in degrees, while every calculation above
                        // is in radians.
                        commandAccepted=chassis.SendMotion(
                            motionSpeed,
                            frontThetaDegrees,
                            rearThetaDegrees,
                            interval);
                    }
                    else if(CommandBackend==ChassisCommandBackend.VirtualAckermann)
                    {
                        // The virtual Ackermann base length is taken from the adapter's half track
                        // width.
                        double virtualHalfWheelBaseMeters=adapter.HalfTrackWidthMeters;
                        // This uses the bicycle relation ω = v·tan(δ)/L. In this branch the normal
                        // correction enters only through the course correction in the heading
                        // error; vxInMotion and vyInMotion are not used.
                        double steeringRadians=Math.Atan2(omega*virtualHalfWheelBaseMeters,speed);
                        steeringRadians=Limit(steeringRadians,MaximumVirtualSteeringRadians);
                        // 记录限幅后实际下发的角速度，而不是规划的omega。
                        double acceptedOmega=speed*Math.Tan(steeringRadians)/virtualHalfWheelBaseMeters;
                        // The body twist is the speed along the motion-frame x axis, so with the
                        // crab frame it is (0, speed). The stored ω is the one left after the
                        // steering limit, e.g. 0.04 m/s with δ clamped to π/6 and L = 0.5 gives
                        // about 0.046 rad/s instead of the planned 0.524.
                        bodyTwist=new Twist2D(
                            speed*Math.Cos(MotionFrameYawInBodyRadians),
                            speed*Math.Sin(MotionFrameYawInBodyRadians),
                            acceptedOmega);
                        commandAccepted=adapter.SendVirtualAckermann(
                            MotionFrameYawInBodyRadians,speed,steeringRadians,
                            virtualHalfWheelBaseMeters,interval);
                    }
                    else if(CommandBackend==ChassisCommandBackend.SendXYThSpeed)
                    {
                        // In this branch the same body twist both goes to the chassis and is
                        // reported to CommandObserver.
                        bodyTwist=FrameTransform2D.TransformTwistAtSamePoint(
                            new Pose2D(0,0,MotionFrameYawInBodyRadians),
                            new Twist2D(vxInMotion,vyInMotion,omega));
                        var command=new ChassisCommand(
                            MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Self.CarNum,
                            bodyTwist);
                        commandAccepted=adapter.Send(command,interval);
                    }
                    else
                    {
                        // This branch can be reached only with a value that is not a defined enum
                        // member.
                        throw new InvalidOperationException($"不支持的底盘命令后端：{CommandBackend}。");
                    }


                    // A rejected command ends the run, and the message includes the chassis's last
                    // decomposition failure reason.
                    if(!commandAccepted)
                        throw new InvalidOperationException(
                            "运动坐标系轨迹底盘解算失败："+chassis.LastMotionDecomposeFailureReason);
                    // The observer always gets body-frame velocities, whichever backend sent the
                    // command.
                    CommandObserver?.Invoke(
                        (float)bodyTwist.VxMetersPerSecond,
                        (float)bodyTwist.VyMetersPerSecond,
                        (float)bodyTwist.OmegaRadiansPerSecond);
                    yield return true;
                }
            }
            finally
            {
                // The finally block runs when tracking finishes, when it throws, and when the
                // enumerator is disposed while suspended at a yield. In all three cases the
                // chassis is stopped first.
                adapter.StopImmediately();

                if(CommandBackend==ChassisCommandBackend.SendMotion)
                {
                    // 恢复车体坐标系；只有SendMotion路线切换过运动坐标系。
                    adapter.ResetToBodyFrame();
                }
                // A final zero twist tells the observer that commands have stopped.
                CommandObserver?.Invoke(0,0,0);
            }

            // The single false comes only after the stop and the frame reset.
            yield return false;
        }

        private bool IsCrabMotionFrame()
        {
            return Math.Abs(FrameTransform2D.ShortestAngleDifference(
                Math.PI/2,MotionFrameYawInBodyRadians))<1e-6;
        }

        /// <summary>
        /// Rescales the steering tangent by the geometry ratio and clamps the result with the same
        /// limit used for the virtual steering angle.
        /// </summary>
        private double ConvertToCrabSteering(double normalSteeringRadians,double geometryRatio)
        {
            double convertedRadians=Math.Atan(geometryRatio*Math.Tan(normalSteeringRadians));
            return Limit(convertedRadians,MaximumVirtualSteeringRadians);
        }

        /// <summary>
        /// Every path is laid out from StartPosition and the initial motion yaw, never from the
        /// current pose. So the reference stays fixed in the map while the robot moves.
        /// </summary>
        private void CalculateReference(
            Vector2 currentPosition,
            out double tangentYaw,
            out Vector2 referencePoint,
            out float remainingMillimeters,
            out double curvaturePerMeter)
        {
            double initialMotionYaw=InitialBodyYawRadians+MotionFrameYawInBodyRadians;
            if(PathKind==ReferencePathKind.Straight)
            {
                var tangent=new Vector2(
                    (float)Math.Cos(initialMotionYaw),
                    (float)Math.Sin(initialMotionYaw));
                var relative=currentPosition-StartPosition;
                // Progress is the projection on the line direction. It is negative before the
                // start and can exceed LengthMillimeters past the end.
                float progress=Vector2.Dot(relative,tangent);
                // The reference point is clamped to the segment, but the remaining length uses the
                // unclamped progress. For example, 100 mm behind the start gives a reference at
                // the start and 4100 mm remaining with the default length.
                float clamped=Math.Max(0,Math.Min(progress,LengthMillimeters));
                tangentYaw=initialMotionYaw;
                referencePoint=StartPosition+tangent*clamped;
                remainingMillimeters=Math.Max(0,LengthMillimeters-progress);
                curvaturePerMeter=0;
            }
            else if(PathKind==ReferencePathKind.SCurve)
            {
                CalculateSCurveReference(
                    currentPosition,initialMotionYaw,
                    out tangentYaw,out referencePoint,
                    out remainingMillimeters,out curvaturePerMeter);
            }
            else
            {
                // The center lies RadiusMillimeters to the left of the start. centerAngle is the
                // direction from the center back to the start point.
                Vector2 center=GetArcCenter();
                double centerAngle=initialMotionYaw-Math.PI/2;
                Vector2 radial=currentPosition-center;
                double currentAngle=Math.Atan2(radial.Y,radial.X);

                // 把相对起始角的进度角以圆弧中点为中心归一化，处理角度回绕。
                double progressAngle=ArcSweepRadians/2+FrameTransform2D.NormalizeAngle(currentAngle-centerAngle-ArcSweepRadians/2);
                // At the start, the inner term equals −ArcSweepRadians/2 (−π/4 by default), so
                // progressAngle is 0. Points just before the start come out slightly negative and
                // are clamped to 0.
                if(progressAngle<0)progressAngle=0;
                double clampedAngle=Math.Min(progressAngle,ArcSweepRadians);
                double referenceAngle=centerAngle+clampedAngle;
                referencePoint=center+new Vector2(
                    RadiusMillimeters*(float)Math.Cos(referenceAngle),
                    RadiusMillimeters*(float)Math.Sin(referenceAngle));

                // 车体沿左弧线前进时，参考路径的切线角是圆弧角+90°。
                tangentYaw=referenceAngle+Math.PI/2;
                // The remaining length is the unswept angle times the radius. At the default start
                // it is π/2 × 2000 ≈ 3142 mm.
                remainingMillimeters=(float)Math.Max(
                    0,(ArcSweepRadians-progressAngle)*RadiusMillimeters);

                // kappa=1/R，单位1/m。
                curvaturePerMeter=1000.0/RadiusMillimeters;
            }
        }

        /// <summary>
        /// This is the S-curve progress in [0, 1]. It never decreases within a run, so the
        /// nearest-point search cannot jump back to an earlier part of the curve that passes
        /// nearby.
        /// </summary>
        private double _lastSCurveProgress;

        /// <summary>
        /// Finds the nearest curve point by sampling, then evaluates the reference, tangent,
        /// curvature and remaining length at the stored progress.
        /// </summary>
        private void CalculateSCurveReference(
            Vector2 currentPosition,
            double initialMotionYaw,
            out double tangentYaw,
            out Vector2 referencePoint,
            out float remainingMillimeters,
            out double curvaturePerMeter)
        {
            // 这条路径在起始运动坐标系中由三段三次Bézier组成：
            // 从y=0横移到+A，再横移到-A，最后回到y=0。
            double searchStart=Math.Max(0,_lastSCurveProgress-0.02);
            double progress=_lastSCurveProgress;
            double bestDistance=double.MaxValue;
            // The search takes 201 samples from searchStart to 1. From 0 the spacing is 0.005;
            // from 0.48 it is 0.0026.
            const int steps=200;

            for(int i=0;i<=steps;i++)
            {
                double candidateProgress=searchStart+(1-searchStart)*i/steps;
                EvaluateSCurve(candidateProgress,
                    out Vector2 localCandidate,
                    out Vector2 _,
                    out Vector2 __);
                Vector2 candidate=LocalPathPointToWorld(localCandidate,initialMotionYaw);
                float distance=Vector2.DistanceSquared(currentPosition,candidate);
                // Squared distances are enough here because only their order matters.
                if(distance<bestDistance)
                {
                    bestDistance=distance;
                    progress=candidateProgress;
                }
            }

            // Taking the maximum keeps the progress monotonic, even if the best sample lies in the
            // 0.02 window behind the stored value.
            _lastSCurveProgress=Math.Max(_lastSCurveProgress,progress);

            EvaluateSCurve(_lastSCurveProgress,
                out Vector2 localReference,
                out Vector2 localFirstDerivative,
                out Vector2 localSecondDerivative);
            // The tangent below uses the Bézier derivative with respect to its own t. Its
            // direction is the same as the direction with respect to progress.
            referencePoint=LocalPathPointToWorld(localReference,initialMotionYaw);

            // 车体沿运动坐标系轨迹行驶时，地图前向应与局部轨迹切线一致。
            tangentYaw=initialMotionYaw+Math.Atan2(localFirstDerivative.Y,localFirstDerivative.X);

            double denominator=Math.Sqrt(
                localFirstDerivative.X*localFirstDerivative.X+
                localFirstDerivative.Y*localFirstDerivative.Y);
            // This is signed curvature, positive for a left turn. It does not depend on the
            // parameter scale or on the frame rotation, and the points are in mm, so the factor
            // 1000 gives 1/m.
            curvaturePerMeter=denominator<1e-6
                ? 0
                : (localFirstDerivative.X*localSecondDerivative.Y-
                   localFirstDerivative.Y*localSecondDerivative.X)*1000.0/
                  Math.Pow(denominator,3);

            // 剩余长度
            remainingMillimeters=ApproximateSCurveRemainingLength(_lastSCurveProgress);
        }

        /// <summary>
        /// Three cubic Bézier segments take up progress 0–0.25, 0.25–0.75 and 0.75–1. Each
        /// segment's end tangent is horizontal, so the segments join smoothly. With the defaults,
        /// the first segment's control points are (0,0), (333,0), (667,400) and (1000,400).
        /// </summary>
        private void EvaluateSCurve(
            double progress,
            out Vector2 point,
            out Vector2 firstDerivative,
            out Vector2 secondDerivative)
        {
            // Clamping to [0, 1] lets callers pass any progress value.
            progress=Math.Max(0,Math.Min(progress,1));
            Vector2 p0,p1,p2,p3;
            double t;

            if(progress<=0.25)
            {
                // t is rescaled to [0, 1] inside each segment. Because of this, the derivatives
                // are per segment t rather than per progress.
                t=progress/0.25;
                p0=new Vector2(0,0);
                p1=new Vector2(LengthMillimeters/12,0);
                p2=new Vector2(LengthMillimeters/6,SCurveLateralOffsetMillimeters);
                p3=new Vector2(LengthMillimeters*0.25f,SCurveLateralOffsetMillimeters);
            }
            else if(progress<=0.75)
            {
                t=(progress-0.25)/0.5;
                p0=new Vector2(LengthMillimeters*0.25f,SCurveLateralOffsetMillimeters);
                p1=new Vector2(LengthMillimeters/3,SCurveLateralOffsetMillimeters);
                p2=new Vector2(LengthMillimeters*2/3,-SCurveLateralOffsetMillimeters);
                p3=new Vector2(LengthMillimeters*0.75f,-SCurveLateralOffsetMillimeters);
            }
            else
            {
                t=(progress-0.75)/0.25;
                p0=new Vector2(LengthMillimeters*0.75f,-SCurveLateralOffsetMillimeters);
                p1=new Vector2(LengthMillimeters*5/6,-SCurveLateralOffsetMillimeters);
                p2=new Vector2(LengthMillimeters*11/12,0);
                p3=new Vector2(LengthMillimeters,0);
            }

            double omt=1-t;
            point=p0*(float)(omt*omt*omt)+p1*(float)(3*omt*omt*t)+
                  p2*(float)(3*omt*t*t)+p3*(float)(t*t*t);
            // The derivative at t = 0 is 3(p1 − p0). For the first segment that is (1000, 0),
            // along local x.
            firstDerivative=(p1-p0)*(float)(3*omt*omt)+
                            (p2-p1)*(float)(6*omt*t)+
                            (p3-p2)*(float)(3*t*t);
            secondDerivative=(p2-2*p1+p0)*(float)(6*omt)+
                             (p3-2*p2+p1)*(float)(6*t);
        }

        /// <summary>
        /// Adds up 100 chords from startProgress to 1. Chords are never longer than the curve, so
        /// the result is a slight underestimate. At the start, with the defaults, it is above 4000
        /// mm.
        /// </summary>
        private float ApproximateSCurveRemainingLength(double startProgress)
        {
            EvaluateSCurve(
                startProgress,out Vector2 previous,
                out Vector2 _,out Vector2 _);
            float total=0;
            const int steps=100;
            for(int i=1;i<=steps;i++)
            {
                double progress=startProgress+(1-startProgress)*i/steps;
                EvaluateSCurve(
                    progress,out Vector2 current,
                    out Vector2 _,out Vector2 _);
                total+=Vector2.Distance(previous,current);
                previous=current;
            }
            return total;
        }

        private Vector2 LocalPathPointToWorld(
            Vector2 localPoint,double initialMotionYaw)
        {
            // localPoint是起始运动坐标系中的坐标，initialMotionYaw已包含MotionFrameYawInBodyRadians。
            float cos=(float)Math.Cos(initialMotionYaw);
            float sin=(float)Math.Sin(initialMotionYaw);
            // Rotates the local point by the initial motion yaw and then shifts it by
            // StartPosition. This is the inverse of the map-to-motion rotation used in the
            // tracking loop.
            return StartPosition+new Vector2(
                localPoint.X*cos-localPoint.Y*sin,
                localPoint.X*sin+localPoint.Y*cos);
        }

        /// <summary>
        /// For an initial motion yaw of 0 and a start at (0,0), the center is (0, 2000) with the
        /// default radius.
        /// </summary>
        public Vector2 GetArcCenter()
        {
            double initialMotionYaw=InitialBodyYawRadians+MotionFrameYawInBodyRadians;
            return StartPosition+new Vector2(
                -RadiusMillimeters*(float)Math.Sin(initialMotionYaw),
                RadiusMillimeters*(float)Math.Cos(initialMotionYaw));
        }

        /// <summary>
        /// With the values above and a sweep of π/2, endAngle is 0, so the destination is (2000,
        /// 2000).
        /// </summary>
        public Vector2 GetArcDestination()
        {
            double initialMotionYaw=InitialBodyYawRadians+MotionFrameYawInBodyRadians;
            double centerAngle=initialMotionYaw-Math.PI/2;
            double endAngle=centerAngle+ArcSweepRadians;
            Vector2 center=GetArcCenter();
            return center+new Vector2(
                RadiusMillimeters*(float)Math.Cos(endAngle),
                RadiusMillimeters*(float)Math.Sin(endAngle));
        }

        /// <summary>
        /// Speed falls linearly below SlowDistanceMillimeters and has a floor of MinimumSpeed. With
        /// the defaults, 300 mm gives 0.1 m/s and 60 mm gives 0.02 m/s, which is raised to 0.04.
        /// </summary>
        private float CalculateSpeed(float remainingMillimeters)
        {
            if(remainingMillimeters>=SlowDistanceMillimeters)return CruiseSpeed;

            // The lower bound of 1 keeps the divisor from reaching zero.
            float ratio=remainingMillimeters/Math.Max(SlowDistanceMillimeters,1);
            return Math.Max(MinimumSpeed,CruiseSpeed*ratio);
        }

        /// <summary>
        /// FinishDistanceMillimeters may be zero, but the other listed values must be positive and
        /// finite. The steering limit must stay below π/2 so that the tangent used for the accepted
        /// ω and the crab conversion stays finite.
        /// </summary>
        private void ValidateParameters()
        {
            if(CruiseSpeed<=0||!IsFinite(CruiseSpeed)||
               LengthMillimeters<=0||!IsFinite(LengthMillimeters)||
               RadiusMillimeters<=0||!IsFinite(RadiusMillimeters)||
               SCurveLateralOffsetMillimeters<=0||!IsFinite(SCurveLateralOffsetMillimeters)||
               ArcSweepRadians<=0||!IsFinite(ArcSweepRadians)||
               SlowDistanceMillimeters<=0||!IsFinite(SlowDistanceMillimeters)||
               FinishDistanceMillimeters<0||!IsFinite(FinishDistanceMillimeters)||
               TrackingTimeoutSeconds<=0||!IsFinite(TrackingTimeoutSeconds)||
               MaximumVirtualSteeringRadians<=0||
               MaximumVirtualSteeringRadians>=Math.PI/2||
               !IsFinite(MaximumVirtualSteeringRadians))
                throw new ArgumentOutOfRangeException("蟹行轨迹测试参数无效。");
        }

        /// <summary>
        /// Clamps value to [−absoluteLimit, absoluteLimit].
        /// </summary>
        private static double Limit(double value,double absoluteLimit)
        {
            return Math.Max(-absoluteLimit,Math.Min(value,absoluteLimit));
        }

        private static bool IsFinite(double value)
        {
            return !double.IsNaN(value)&&!double.IsInfinity(value);
        }
    }
}
