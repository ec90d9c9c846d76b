/*
 * Two coroutine movement steps for a multi-wheel chassis: one turns the cart in place to an
 * absolute heading, and the other moves the left and right clamp arms to target positions. Each
 * one builds PID controllers when Get starts. Their feedback delegates are sampled on every
 * GetResponse call, the PID output is sent as a speed each frame, and Get yields true until
 * IsArrived(0) reports the target. When the loop ends, each step writes zero speeds, so the
 * chassis or arms are left stopped whether the step arrived or, for the clamp, timed out.
 */
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Commons.Controllers;
using ClumsyCore;
using System;
using System.Collections;
using System.Collections.Generic;
using MDCSToolBox.Clumsy.MotionControllers;
using ClumsyCore.DTools;
using FundamentalLib;
using MDCSToolBox.Clumsy.Tracks;
using System.Numerics;

namespace MultiWheelC
{
	// ---------- 原地转向行为 ----------
	public class MultiWheelRotateInPlace : MovementDefinition
	{
		public float AngleTarget;
		public float MaxSpeed;
		/// <summary>
		/// Heading source in degrees. It is handed to the PID as its feedback delegate, so it is
		/// read again on every GetResponse call.
		/// </summary>
		public Func<float> ThetaReader = () => (float)DetourInterface.getCartLocation().th;  // 角度获取器
		/// <summary>
		/// The cast runs when the object is constructed, so BasicPilotBase.Chassis must already
		/// hold a MultiWheelChassis at that point or construction throws.
		/// </summary>
		public MultiWheelChassis Chassis = (MultiWheelChassis)BasicPilotBase.Chassis;
		public PIDController thPid;
		/// <summary>
		/// Read only once, at the start of Get, so changes to the returned parameters during a
		/// rotation are not picked up.
		/// </summary>
		public Func<PIDParams> PidparamsRead = () => new PIDParams();
		public Action<float> CommandAngularSpeedObserver;  // 每次下发的角速度(deg/s)

		/// <summary>
		/// Wraps an angle by subtracting the nearest multiple of 360: 270 gives 270 - 1*360 = -90.
		/// Math.Round rounds halves to even, so 180 stays 180 and 540 gives 540 - 2*360 = -180,
		/// keeping results in [-180, 180].
		/// </summary>
		private static float RangeAngle(float theta)
		{
			return (float)(theta - Math.Round(theta / 360f) * 360f);
		}

		/// <summary>
		/// AngleTarget is normalised once when Get starts, so writing to it later changes only the
		/// log text and not the goal.
		/// </summary>
		public override IEnumerable<bool> Get()
		{
			// 初始化PID控制器
			float targetAngle = RangeAngle(AngleTarget);
			PIDParams p = PidparamsRead();
			thPid = new PIDController(
				ThetaReader,   // 动态获取当前角度
				p.Kp, 0, 0, 0,
				0f,
				-1,
				-1
			);
			// The constructor receives only Kp. This call installs the full set, including
			// integral, derivative, integral limit, dead zone, output limit and acceleration.
			thPid.ChangeParameters(p.Kp, p.Ki, p.Kd, p.MaxI, p.DeadZone, p.OutputUpperThreshold, p.SpeedAccPerSec);
			var lastTime = DateTime.Now;
			// 持续控制循环
			while (true)
			{
				float s = thPid.GetResponse(
											targetAngle,  // 目标角度
											true,      // 角度模式
											false      // 不单向
				);
				// A MaxSpeed of zero or less leaves the PID output unclamped. With MaxSpeed 30, an
				// output of 50 becomes 30 and -50 becomes -30.
				if (MaxSpeed > 0) s = Math.Clamp(s, -MaxSpeed, MaxSpeed);
				Console.WriteLine($"s:{s} AngleTarget:{AngleTarget}");
				Chassis.SendXYThSpeed(
					0,  // 直线速度 = 0（只转向）
					0,  // 水平速度 = 0
					s,  // 角速度
					null
				);
				// The observer receives exactly the value sent to the chassis, after clamping.
				CommandAngularSpeedObserver?.Invoke(s);
				lastTime = DateTime.Now;
				// 退出条件：达到目标容差
				if (thPid.IsArrived(0))
					break;

				yield return true;  // 保持循环控制
			}

			// 收尾操作
			Chassis.SendXYThSpeed(0, 0, 0, null);
			Console.WriteLine($"final rotate to {targetAngle}");
		}
	}


	public class ClampToTarget : MovementDefinition
	{

		/// <summary>
		/// Gains and limits are copied from the pilot config when the object is created, so later
		/// config changes reach only new instances.
		/// </summary>
		public float ClampKp = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKp;
		public float ClampKi = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKi;
		public float ClampKd = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKd;
		public float ClampMaxI = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlMaxI;
		public float ClampSpeedAcc = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlSpeedAcc;
		public float ClampDeadZone = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlDeadZone;

		public float LeftClampTarget;
		public float RightClampTarget;
		PIDController leftpid;
		PIDController rightpid;
		public float MaxClampSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.MaxClampSpeed;
		public float TimeoutSeconds = 0;  // 超时(s)，0 = 不限时

		public override IEnumerable<bool> Get()
		{
			// Each PID reads its arm's current position from the pilot on every GetResponse call.
			// Its output is limited to MaxClampSpeed and its rate of change to ClampSpeedAcc.
			leftpid = new PIDController(() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosLeftArm,
			ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone, MaxClampSpeed, -1) { SpeedAccPerSec = ClampSpeedAcc };
			rightpid = new PIDController(() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosRightArm,
			ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone, MaxClampSpeed, -1) { SpeedAccPerSec = ClampSpeedAcc };
			var start = DateTime.Now;
			// A TimeoutSeconds of zero or less loops until both arms arrive. Otherwise the loop
			// also ends once that many seconds have passed since Get started, and falls through to
			// the stop writes without reporting the timeout.
			while (TimeoutSeconds <= 0 || (DateTime.Now - start).TotalSeconds < TimeoutSeconds)
			{
				// PID 输出
				float leftspeed = leftpid.GetResponse(LeftClampTarget);
				float rightspeed = rightpid.GetResponse(RightClampTarget);
				System.Console.WriteLine($"left arm speed:{leftspeed}  right arm speed:{rightspeed}");
				// 设置夹臂速度
				MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = leftspeed;
				MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = rightspeed;

				// 到达目标则停止该电机
				if (leftpid.IsArrived(0)) MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0;
				// An arm that has arrived has its speed overwritten with zero in the same frame it
				// was set, while the other arm keeps moving.
				if (rightpid.IsArrived(0)) MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0;

				// 两个同时到达目标时退出
				if (leftpid.IsArrived(0) && rightpid.IsArrived(0))
				{
					// The break comes before the yield, so the arrival frame is not yielded and
					// the zero writes below run at once.
					break;
				}

				yield return true; // 继续下一帧
			}

			// 收尾：停止所有电机
			MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0;
			MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0;
			System.Console.WriteLine($"left clamp to target:{LeftClampTarget}  right clamp to target:{RightClampTarget}");
		}
	}


}
