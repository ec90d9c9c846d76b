/*
 * Builds a multi-wheel geometric motion controller from the pilot configuration and links it to
 * shared multi-vehicle fleet state through two callbacks. Get copies the chassis, base speed and
 * tuning values into a new controller. The send-motion callback flags auto mode on
 * PilotDefinition.Self. When the fleet count equals the configured fleet size, it also stores
 * speed, front and rear angles, the ideal pose and a timestamp there. The position callback
 * reports the fleet center snapshot as a Location.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Numerics;
using ClumsyCore;
using FundamentalLib;

namespace MultiWheelC {
	public class ChassisController : MovementDefinition<MultiWheelGeometricController> {
		/// <summary>
		/// Read once when the object is constructed, so a later configuration change reaches
		/// controllers only if this field is reassigned before Get.
		/// </summary>
		public float BaseSpeed = ClumsyCore.Configuration.conf.basicSpeed;
		/// <summary>
		/// MinValue makes the first send-motion call always pass the 300 ms throttle and log.
		/// </summary>
		private DateTime _sendMotionDbgLast = DateTime.MinValue;

		public ChassisController() {}

		/// <summary>
		/// Values are copied at call time, so a controller already returned keeps the settings it
		/// was built with.
		/// </summary>
		public override MultiWheelGeometricController Get() {
			MultiWheelGeometricController mc = new MultiWheelGeometricController();
			mc.Chassis = BasicPilotBase.Chassis;
			mc.BaseSpeed = BaseSpeed;

			mc.SlowDistance = PilotDefinition.Conf.SlowDistance;
			mc.SlowingPow = PilotDefinition.Conf.SlowingPow;
			mc.FinishDistance = PilotDefinition.Conf.FinishDistance;
			mc.FinishSpeed = PilotDefinition.Conf.FinishSpeed;
			mc.FirstThAccuracy = PilotDefinition.Conf.FirstThAccuracy;
			mc.FirstRotateSpeedFac = PilotDefinition.Conf.FirstRotateSpeedFac;
			mc.FirstRotateMaxSpeed = PilotDefinition.Conf.FirstRotateMaxSpeed;
			mc.NotContinuousAngle = PilotDefinition.Conf.NotContinuousAngle;
			mc.DebugMode = PilotDefinition.Conf.MotionDebugPrint;
			mc.DebugCurvature = PilotDefinition.Conf.DebugCurvature;
			mc.PowerSteeringLookAhead = PilotDefinition.Conf.PowerSteeringLookAhead;
			mc.SpeedLookAhead = PilotDefinition.Conf.SpeedLookAhead;
			mc.SpeedLookAheadCurveDiff = PilotDefinition.Conf.SpeedLookAheadCurveDiff;
			mc.SpeedLookBackCurveDiff = PilotDefinition.Conf.SpeedLookBackCurveDiff;
			mc.SpeedLimitCurveDiffMin = PilotDefinition.Conf.SpeedLimitCurveDiffMin;
			mc.SpeedLimitCurveMin = PilotDefinition.Conf.SpeedLimitCurveMin;
			mc.MaxRotateSpeed = PilotDefinition.Conf.MaxRotateSpeedCurveLimit;
			mc.MaxRotateAcc = PilotDefinition.Conf.MaxRotateAccCurveLimit;
			// GCP
			mc.GcpThetaThreshold = PilotDefinition.Conf.GcpThetaThreshold;
			mc.DthLinearFac = PilotDefinition.Conf.DthLinearFac;
			mc.DthLinearThreshold = PilotDefinition.Conf.DthLinearThreshold;
			mc.BiasFac = PilotDefinition.Conf.BiasFac;
			mc.BiasThreshold = PilotDefinition.Conf.BiasThreshold;

			// MultiVehicle — 팔로워가 동일한 geometric 속도/각도 지령을 받아 대형 유지
			mc.MultiVehicleSendMotion = (speed, frontTh, rearTh, idealPos, idealAngle) => {
				PilotDefinition d = PilotDefinition.Self;
				// Set before the fleet-size check, so auto mode is flagged even when the command
				// is then dropped.
				d.MultiVehicleAutoEnabled = true;
				int fleetCnt;
				lock (d.FleetLock) { fleetCnt = d.MultiVehicleFleet.Count; }
				// 속도/포인트 단위 디버그 출력 (300ms 스로틀)
				if ((DateTime.Now - _sendMotionDbgLast).TotalMilliseconds >= 300) {
					// Example: calls at 0, 200 and 350 ms log at 0 and 350, because the 200 ms
					// call is under 300.
					_sendMotionDbgLast = DateTime.Now;
					DLog.Log(
						$"SENDMOTION speed={speed:0.000} fTh={frontTh:0.0} rTh={rearTh:0.0} " +
						$"ideal=({idealPos.X:0},{idealPos.Y:0},{idealAngle:0.0}) " +
						$"editCnt={fleetCnt}/{PilotDefinition.Conf.MultiVehicleFleetNum} " +
						$"earlyReturn={fleetCnt != PilotDefinition.Conf.MultiVehicleFleetNum}",
						"FleetCrabDbg");
				}
				// 팔로워 수가 대형 수와 일치할 때만 속도 커맨드 업데이트
				if (fleetCnt != PilotDefinition.Conf.MultiVehicleFleetNum) return;

				d.MultiVehicleAutoVx = speed;
				d.MultiVehicleAutoFrontTh = frontTh;
				d.MultiVehicleAutoRearTh = rearTh;
				d.MultiVehicleAutoIdealX = idealPos.X;
				d.MultiVehicleAutoIdealY = idealPos.Y;
				d.MultiVehicleAutoIdealTh = idealAngle;
				d.MultiVehicleAutoHasIdeal = true;
				// Written last, after the speed, angles and ideal pose it timestamps.
				d.MultiVehicleAutoCmdTime = DateTime.Now;
			};

			mc.MultiVehicleGetFleetPos = () => {
				var snap = PilotDefinition.Self.GetFleetCenterSnapshot();
				// The step is fixed at 1 and the tick is the current time, not the time of the
				// snapshot.
				return new Location {
					x = snap.X,
					y = snap.Y,
					th = snap.Th,
					l_step = 1,
					tick = DateTime.Now.Ticks,
				};
			};
			return mc;
		}
	}
}
