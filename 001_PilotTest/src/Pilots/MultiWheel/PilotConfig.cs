/*
 * Holds the tunable parameters for a multi-wheel pilot as public fields with default values,
 * adding to those inherited from MultiWheelPilotConfig. The groups cover multi-vehicle sync and
 * correction, in-place and fleet rotation, fleet crab and curve moves, Playground WebAPI tests,
 * two-leg and tire detection, clamp and line-tracking control, and tire following. Each field
 * carries a FieldMember attribute whose desc string names its meaning and unit. The only logic is
 * a private write-only property that Newtonsoft.Json fills from an older key and maps onto
 * MultiVehicleMasterEndpoint. When the object is populated from JSON, the field initializers
 * supply the values for any keys the JSON lacks.
 */
namespace MultiWheelC
{
    using ClumsyCore;
    using MDCSToolBox.Clumsy.Pilot.MultiWheel;
    using Newtonsoft.Json;

    /// <summary>
    /// Fields declared here are added to those of MultiWheelPilotConfig, so a new field must not
    /// reuse an inherited name.
    /// </summary>
    public class PilotConfig : MultiWheelPilotConfig
    {
        /// <summary>
        /// Newtonsoft.Json honours JsonProperty on private members, so JSON that still uses the key
        /// MultiVehicleMasterIp reaches this setter. Because the property has no getter, it is only
        /// read from JSON and is never written back out, so saved JSON carries only
        /// MultiVehicleMasterEndpoint.
        /// </summary>
        [JsonPropertyAttribute("MultiVehicleMasterIp")]   // 旧字段名兼容
        private string LegacyMasterIpSetter
        {
            set
            {
                // An empty legacy value, or "/" (the master-car marker), leaves the endpoint at
                // its current value.
                if (string.IsNullOrEmpty(value) || value == "/") return;
                if (MultiVehicleMasterEndpoint == "/")
                    MultiVehicleMasterEndpoint = value.Contains(":") ? value : value + ":8008";
            }
        }

        #region MultiVehicle
        /// <summary>
        /// Limits how fast the synced steering angle may change: at 30 deg/s^2, a steering rate of
        /// 15 deg/s is reached after 0.5 s.
        /// </summary>
        [FieldMember(desc = "[sync] steering angle acceleration(deg/s^2)")]
        public float SyncThAccPerSec = 30f;
        /// <summary>
        /// In millimetres, like most lengths in this class: 2400 is 2.4 m between fleet members.
        /// </summary>
        [FieldMember(desc = "[sync] fleet member distance(mm)")]
        public float TestCarSyncDistance = 2400.0f;
        [FieldMember(desc = "[sync] fleet layout bias angle(deg)")]
        public float TestCarSyncTh = 0.0f;
        /// <summary>
        /// Speeds here are in m/s while distances are in mm, so the 0.3 m/s default is 300 mm/s.
        /// </summary>
        [FieldMember(desc = "[sync] fleet manual max linear speed(m/s)")]
        public float FleetManualMaxSpeed = 0.3f;
        [FieldMember(desc = "[sync] fleet manual normal-mode full-stick steering angle(deg)")]
        public float FleetManualMaxSteerAngleDeg = 45.0f;
        /// <summary>
        /// The manual crab full-stick angle (60) stays inside the crab steering limit below (120).
        /// Raising it past that limit would ask for angles the limit does not allow.
        /// </summary>
        [FieldMember(desc = "[sync] fleet manual crab-mode full-stick steering angle(deg)")]
        public float FleetManualMaxCrabAngleDeg = 60.0f;
        [FieldMember(desc = "[sync] fleet manual rotate-mode full-stick angular speed(deg/s)")]
        public float FleetManualMaxRotateOmegaDegPerSec = 45.0f;
        [FieldMember(desc = "[sync] 蟹行舵角上限(deg，应与Medulla舵轮角度限制匹配，默认120)")]
        public float MultiVehicleCrabSteerLimitDeg = 120.0f;
        [FieldMember(desc = "[sync] 检测中心偏移(mm)")]
        public float DeltaDetectCenter = 350.0f;
        [FieldMember(desc = "[sync] 定位是否参与车队内姿态纠正(不影响整队姿态计算)")]
        public bool MultiVehicleSyncUseDetour = false;
        [FieldMember(desc = "[sync] 手动联动是否启用定位姿态纠正(默认关闭)")]
        public bool MultiVehicleManualUseDetourCorrection = false;

        /// <summary>
        /// The default of 2 matches the two default Playground robot names further down.
        /// </summary>
        [FieldMember(desc = "多车联动：总车数")]
        public int MultiVehicleFleetNum = 2;
        /// <summary>
        /// A 50 ms period means 20 sync cycles per second, and it is the basis for any per-cycle
        /// change of the rates above.
        /// </summary>
        [FieldMember(desc = "联动线程周期(ms)")]
        public int MultiVehicleSyncInterval = 50;
        /// <summary>
        /// "/" is the sentinel also checked by the legacy setter above. Any other value is taken as
        /// ip:port.
        /// </summary>
        [FieldMember(desc = "多车联动：主车端点 ip:port，/ 表示本车为主车")]
        public string MultiVehicleMasterEndpoint = "/";
        [FieldMember(desc = "多车联动：本车同步 IP")]
        public string SimpleIp = "127.0.0.1";
        [FieldMember(desc = "多车联动：本车回连端点 ip:port，供主车 notify 回连，空=127.0.0.1:本车port")]
        public string MultiVehicleSelfEndpoint = "";
        [FieldMember(desc = "Detour 重定位服务端点 ip:port")]
        public string DetourEndpoint = "127.0.0.1:4321";
        [FieldMember(desc = "多车联动：启用互识别纠正")]
        public bool MultiVehicleUseDetect = false;
        /// <summary>
        /// Per their descriptions, 0 in these two timeouts selects an automatic value rather than a
        /// zero-length timeout.
        /// </summary>
        [FieldMember(desc = "多车联动：自动速度命令超时(ms，0=auto)")]
        public int MultiVehicleAutoCmdTimeoutMs = 0;
        [FieldMember(desc = "多车联动：成员存活TTL(ms，0=auto)")]
        public int MultiVehicleMemberTtlMs = 0;
        [FieldMember(desc = "多车联动：自动模式按理想中心前馈(弧线)")]
        public bool MultiVehicleAutoUseIdealCenter = true;
        [FieldMember(desc = "多车联动：自动模式要求有效车队中心")]
        public bool MultiVehicleAutoRequireFleetCenter = true;

        /// <summary>
        /// The SLAM compensation factors are unitless gains. Their thresholds use mm for X/Y and
        /// degrees for Th, so 50 and 5 are not comparable across axes.
        /// </summary>
        [FieldMember(desc = "多车联动：SLAM X补偿系数")]
        public float MultiVehiclePosBiasXFac = 0.5f;
        [FieldMember(desc = "多车联动：SLAM Y补偿系数")]
        public float MultiVehiclePosBiasYFac = 0.5f;
        [FieldMember(desc = "多车联动：SLAM Th补偿系数")]
        public float MultiVehiclePosBiasThFac = 0.5f;

        [FieldMember(desc = "多车联动：X补偿阈值(mm)")]
        public float MultiVehiclePosBiasXThreshold = 50f;
        [FieldMember(desc = "多车联动：Y补偿阈值(mm)")]
        public float MultiVehiclePosBiasYThreshold = 50f;
        [FieldMember(desc = "多车联动：Th补偿阈值(deg)")]
        public float MultiVehiclePosBiasThThreshold = 5f;
        /// <summary>
        /// The detect-based bias set mirrors the SLAM set one for one, with equal defaults, so the
        /// two sources start out weighted alike.
        /// </summary>
        [FieldMember(desc = "多车联动：互识别 X补偿系数")]
        public float MultiVehicleDetectBiasXFac = 0.5f;
        [FieldMember(desc = "多车联动：互识别 Y补偿系数")]
        public float MultiVehicleDetectBiasYFac = 0.5f;
        [FieldMember(desc = "多车联动：互识别 Th补偿系数")]
        public float MultiVehicleDetectBiasThFac = 0.5f;
        [FieldMember(desc = "多车联动：互识别 X补偿阈值(mm)")]
        public float MultiVehicleDetectBiasXThreshold = 50f;
        [FieldMember(desc = "多车联动：互识别 Y补偿阈值(mm)")]
        public float MultiVehicleDetectBiasYThreshold = 50f;
        [FieldMember(desc = "多车联动：互识别 Th补偿阈值(deg)")]
        public float MultiVehicleDetectBiasThThreshold = 5f;

        /// <summary>
        /// The P gain maps mm of error to mm/s: a 100 mm offset at 1.2 asks for 120 mm/s, still
        /// under the 150 mm/s cap.
        /// </summary>
        [FieldMember(desc = "原地旋转纠偏：平移比例增益P(mm/s per mm)")]
        public float MultiVehicleRotateCompXyFac = 1.2f;
        [FieldMember(desc = "原地旋转纠偏：平移积分增益I(mm/s per mm·s)")]
        public float MultiVehicleRotateCompXyIFac = 0.8f;
        [FieldMember(desc = "原地旋转纠偏：平移速度上限(mm/s)")]
        public float MultiVehicleRotateCompXyMax = 150f;
        /// <summary>
        /// The heading gains map degrees of error to deg/s, and the result is capped at 15 deg/s.
        /// </summary>
        [FieldMember(desc = "原地旋转纠偏：转向比例增益P(deg/s per deg)")]
        public float MultiVehicleRotateCompThFac = 0.8f;
        [FieldMember(desc = "原地旋转纠偏：转向积分增益I(deg/s per deg·s)")]
        public float MultiVehicleRotateCompThIFac = 0.8f;
        [FieldMember(desc = "原地旋转纠偏：转向速度上限(deg/s)")]
        public float MultiVehicleRotateCompThMax = 15f;
        /// <summary>
        /// Below 0.5 deg/s, the fleet is not treated as rotating for this compensation.
        /// </summary>
        [FieldMember(desc = "原地旋转纠偏：生效的最小角速度阈值(deg/s)")]
        public float MultiVehicleRotateActiveOmega = 0.5f;
        /// <summary>
        /// Per its description, a negative value selects 0.10. The default already equals that
        /// value.
        /// </summary>
        [FieldMember(desc = "原地旋转纠偏：纠偏/旋转切向比例硬上限，<0使用安全默认0.10")]
        public float MultiVehicleRotateCompTangentFrac = 0.1f;

        /// <summary>
        /// Sync tolerances are in mm for position and degrees for heading.
        /// </summary>
        [FieldMember(desc = "单车同步 xy 精度(mm)")]
        public float SingleCarSyncPrecisionXy = 10f;

        [FieldMember(desc = "单车同步 th 精度(deg)")]
        public float SingleCarSyncPrecisionTh = 0.2f;

        /// <summary>
        /// The default URL points at a local port.
        /// </summary>
        [FieldMember(desc = "Playground WebAPI 基地址")]
        public string PlaygroundWebApiUrl = "http://localhost:18090";
        /// <summary>
        /// Off by default; its description marks it for simulation use only.
        /// </summary>
        [FieldMember(desc = "MultiVehicle rotate pose WebAPI diagnostics (simulation only)")]
        public bool MultiVehicleRotatePoseWebApiDiagEnabled = false;
        [FieldMember(desc = "Playground 小车名称（场景 robots[].name）")]
        public string PlaygroundRobotName = "agv_multi_1";
        /// <summary>
        /// Per its description, the neighbour name is used only on the master car.
        /// </summary>
        [FieldMember(desc = "Playground 邻车名称（仅主车用于原地旋转位姿诊断）")]
        public string PlaygroundNeighborRobotName = "agv_multi_2";
        [FieldMember(desc = "WebAPI 平移测试：平移距离(mm)")]
        public float WebApiTranslateMm = 100f;
        [FieldMember(desc = "WebAPI 旋转测试：旋转角度(deg)")]
        public float WebApiRotateDeg = 5f;

        /// <summary>
        /// This target is an absolute world heading, unlike FleetRotateTargetDeltaDeg, which is
        /// relative to the start.
        /// </summary>
        [FieldMember(desc = "原地旋转：目标朝向(世界坐标系, deg)")]
        public float InPlaceRotateTargetWorldDeg = 90f;
        [FieldMember(desc = "原地旋转：旋转角速度(deg/s)")]
        public float InPlaceRotateSpeed = 30f;
        [FieldMember(desc = "原地旋转：到位角度精度(deg)")]
        public float InPlaceRotateArriveDeg = 1f;
        /// <summary>
        /// The alignment tolerance before starting (2 deg) is tighter than the re-align trigger
        /// during rotation (10 deg).
        /// </summary>
        [FieldMember(desc = "原地旋转：起转前舵轮对齐精度(deg)")]
        public float InPlaceRotateWheelAlignDeg = 2f;
        [FieldMember(desc = "原地旋转：旋转过程中舵轮偏差重对齐阈值(deg)")]
        public float InPlaceRotateActiveWheelAlignDeg = 10f;
        /// <summary>
        /// With Ki, Kd and MaxI all at zero by default, the rotate controller's output is the Kp
        /// term alone: 10 deg of error gives 15 deg/s.
        /// </summary>
        [FieldMember(desc = "原地旋转：PID Kp((deg/s)/deg)")]
        public float InPlaceRotateKp = 1.5f;
        [FieldMember(desc = "原地旋转：PID Ki")]
        public float InPlaceRotateKi = 0f;
        [FieldMember(desc = "原地旋转：PID Kd")]
        public float InPlaceRotateKd = 0f;
        [FieldMember(desc = "原地旋转：角加速度限制(deg/s^2)")]
        public float InPlaceRotateAcc = 30f;
        [FieldMember(desc = "原地旋转：积分上限")]
        public float InPlaceRotateMaxI = 0f;

        // 车队原地旋转（FleetRotate）：多车共享一次 Rz 绕中心旋 heading Δ
        [FieldMember(desc = "车队原地旋转：角速度大小(deg/s，方向由目标角符号决定)")]
        public float FleetRotateOmega = 15.0f;
        /// <summary>
        /// The sign of this angle gives the direction and FleetRotateOmega gives the magnitude.
        /// Ignoring ramps, 90 deg at 15 deg/s takes about 6 s.
        /// </summary>
        [FieldMember(desc = "车队原地旋转：目标相对转角(deg，+逆时针)")]
        public float FleetRotateTargetDeltaDeg = 90.0f;
        [FieldMember(desc = "车队原地旋转：到位角度精度(deg)")]
        public float FleetRotateArriveDeg = 1.5f;
        /// <summary>
        /// Inside the last 25 deg, the angular speed is reduced toward the 3 deg/s floor.
        /// </summary>
        [FieldMember(desc = "车队原地旋转：减速区宽度(deg)，抑制收尾惯性超调")]
        public float FleetRotateSlowDeg = 25.0f;
        [FieldMember(desc = "车队原地旋转：减速区末段最小角速度(deg/s)")]
        public float FleetRotateMinOmega = 3.0f;
        /// <summary>
        /// A value of 0 or less turns the soft start off. At 20 deg/s², 15 deg/s is reached after
        /// 0.75 s.
        /// </summary>
        [FieldMember(desc = "车队原地旋转：起步缓启动角加速度(deg/s²，<=0关闭)")]
        public float FleetRotateAccel = 20.0f;
        [FieldMember(desc = "车队原地旋转：到位后安定时长(s)")]
        public float FleetRotateSettleSec = 0.5f;
        /// <summary>
        /// When false, the stop is decided by elapsed time instead of closed-loop heading.
        /// </summary>
        [FieldMember(desc = "车队原地旋转：用Detour主车航向闭环判停(默认true，false=按时长开环)")]
        public bool FleetRotateUseDetourHeading = true;

        // 车队蟹行功能（FleetCrab）：整体蟹行，非MDCSClumsy蟹行
        [FieldMember(desc = "车队蟹行：路径方向相对启动时车队朝向夹角(deg，逆时针为正；路径在车右侧x度时填-x)")]
        public float FleetCrabAngleDeg = 45f;

        /// <summary>
        /// Unlike FleetCrabAngleDeg, which is relative to the fleet's heading at start, this is a
        /// world-frame heading.
        /// </summary>
        [FieldMember(desc = "车队蟹行：AGV入口使用的车队世界系目标朝向(deg)")]
        public float FleetCrabBodyWorldHeadingDeg = 0f;

        /// <summary>
        /// The default length equals the default slow distance (2000 mm), so by default the
        /// slowdown zone spans the whole path.
        /// </summary>
        [FieldMember(desc = "车队蟹行：路径长度(mm)")]
        public float FleetCrabLengthMm = 2000f;

        [FieldMember(desc = "车队蟹行：行驶速度(m/s)")]
        public float FleetCrabSpeed = 0.2f;
        [FieldMember(desc = "车队蟹行：速度命令加速度限制(m/s^2，<=0表示不限制)")]
        public float FleetCrabAccel = 0.2f;
        /// <summary>
        /// For the first 5 s, 0.01 m/s^2 allows at most 0.05 m/s, a quarter of the 0.2 m/s cruise
        /// speed.
        /// </summary>
        [FieldMember(desc = "车队蟹行：预对齐后正式下发速度前5秒加速度(m/s^2，<=0表示不限制)")]
        public float FleetCrabStartAccel = 0.01f;

        [FieldMember(desc = "车队蟹行：末端开始减速距离(mm)")]
        public float FleetCrabSlowDistance = 2000f;

        /// <summary>
        /// The move ends once the remaining distance drops below 20 mm, and the final speed floor
        /// is 0.02 m/s.
        /// </summary>
        [FieldMember(desc = "车队蟹行：完成距离(mm)，低于该剩余距离结束动作")]
        public float FleetCrabFinishDistance = 20f;

        [FieldMember(desc = "车队蟹行：末端最低速度(m/s)")]
        public float FleetCrabFinishSpeed = 0.02f;

        /// <summary>
        /// The exponent shapes the deceleration curve over the slow distance.
        /// </summary>
        [FieldMember(desc = "车队蟹行：末端减速曲线指数")]
        public float FleetCrabSlowingPow = 0.8f;

        /// <summary>
        /// This cap (95 deg) is tighter than MultiVehicleCrabSteerLimitDeg (120).
        /// </summary>
        [FieldMember(desc = "车队蟹行：GCP舵角修正上限(deg)")]
        public float FleetCrabGcpThetaThreshold = 95.0f;

        [FieldMember(desc = "车队蟹行：headingErr角度纠偏比例系数")]
        public float FleetCrabDthLinearFac = 1f;

        /// <summary>
        /// The heading correction is proportional with a gain of 1, and its steering contribution
        /// is clipped to ±10 deg.
        /// </summary>
        [FieldMember(desc = "车队蟹行：headingErr角度纠偏舵角限幅(deg)")]
        public float FleetCrabDthLinearThreshold = 10f;

        /// <summary>
        /// Startup waits up to 8 s for sync, with wheels aligned to within 2 deg.
        /// </summary>
        [FieldMember(desc = "FleetCrab startup sync timeout(s)")]
        public float FleetCrabStartSyncTimeoutSec = 8.0f;

        [FieldMember(desc = "FleetCrab startup wheel alignment tolerance(deg)")]
        public float FleetCrabStartWheelAlignDeg = 2.0f;


        // 车队曲线运动测试（FleetCurve_MovementTest）：多车自动生成共享参考点列
        [FieldMember(desc = "FleetCurve MovementTest Bezier control point count")]
        public int FleetCurveTestControlPointCount = 4;

        /// <summary>
        /// The FleetCurve speed and slowdown settings copy the FleetCrab defaults value for value.
        /// </summary>
        [FieldMember(desc = "FleetCurve speed(m/s)")]
        public float FleetCurveSpeed = 0.2f;

        [FieldMember(desc = "FleetCurve slow distance(mm)")]
        public float FleetCurveSlowDistance = 2000f;

        [FieldMember(desc = "FleetCurve finish distance(mm)")]
        public float FleetCurveFinishDistance = 20f;

        [FieldMember(desc = "FleetCurve finish speed(m/s)")]
        public float FleetCurveFinishSpeed = 0.02f;

        [FieldMember(desc = "FleetCurve slowing curve exponent")]
        public float FleetCurveSlowingPow = 0.8f;
        // ========== 2腿检测 ==========
        [FieldMember(desc = "2腿检测：雷达名（逗号分隔可多个）")]
        public string TwoLegLidarName = "rear_left_lidar_1,rear_right_lidar_1";

        /// <summary>
        /// Only X is guessed, in the body frame, 2 m ahead by default.
        /// </summary>
        [FieldMember(desc = "2腿检测：初始猜测X(mm, 车体坐标系)")]
        public float TwoLegGuessX = 2000f;
        /// <summary>
        /// With a width of 800 and a tolerance of 100, leg pairs from 700 to 900 mm apart fit the
        /// pattern.
        /// </summary>
        [FieldMember(desc = "2腿检测：两腿间距(mm)")]
        public float TwoLegWidth = 800;
        [FieldMember(desc = "2腿检测：两腿间距允许误差(mm)")]
        public float TwoLegWidthErr = 100;
        /// <summary>
        /// Blob spacing, size and minimum point count together decide which clusters count as legs.
        /// </summary>
        [FieldMember(desc = "2腿检测：聚类点间距(mm)")]
        public float TwoLegBlobDist = 100;
        [FieldMember(desc = "2腿检测：聚类尺寸(mm)")]
        public float TwoLegBlobSize = 200;
        [FieldMember(desc = "2腿检测：聚类最小点数")]
        public int TwoLegBlobPtCount = 5;
        [FieldMember(desc = "2腿检测：聚类 padding")]
        public int TwoLegPadding = 5;
        [FieldMember(desc = "2腿检测：腿柱搜索范围")]
        public int TwoLegPillarFindingScope = 20;
        /// <summary>
        /// Only +1 or -1 are meaningful, per its description.
        /// </summary>
        [FieldMember(desc = "2腿检测：方向符号(±1)")]
        public int TwoLegSgnDir = 1;
        [FieldMember(desc = "2腿检测：中心X偏移(mm)")]
        public float TwoLegCenterChangeX = 0;
        [FieldMember(desc = "2腿检测：输出X补偿(mm)")]
        public float TwoLegOutputBiasX = 0;
        [FieldMember(desc = "2腿检测：输出Y补偿(mm)")]
        public float TwoLegOutputBiasY = 0;
        /// <summary>
        /// The ROI box defaults to 1800 × 600 mm, the same as the tire filter box below.
        /// </summary>
        [FieldMember(desc = "2腿检测：ROI滤波框长(mm)")]
        public float TwoLegFilterLength = 1800;
        [FieldMember(desc = "2腿检测：ROI滤波框宽(mm)")]
        public float TwoLegFilterWidth = 600;

        [FieldMember(desc = "轮胎识别:识别框长")]
        public float TireFilterLength = 1800;
        [FieldMember(desc = "轮胎识别:识别框宽")]
        public float TireFilterWidth = 600;
        [FieldMember(desc = "轮胎识别:轮胎间距")]
        public float TireTwoLegWidth = 800;
        [FieldMember(desc = "轮胎识别:轮胎识别允许误差")]
        public float TireTwoLegWidthErr = 100;
        /// <summary>
        /// The tire minimum cluster size (15 points) is three times the two-leg value (5).
        /// </summary>
        [FieldMember(desc = "轮胎识别:轮胎聚类最小点云数")]
        public int TireTwoLegBlobPtCount = 15;

        /// <summary>
        /// The front and back lidar sets start with identical values, so they only differ once
        /// tuned separately.
        /// </summary>
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public float TireFrontTwoLegBlobDist = 100;
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public float TireFrontTwoLegBlobSize = 200;
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public int TireFrontPadding = 5;
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public int TireFrontTwoLegPillarFindingScope = 20;
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public int TireFrontTwoLegSgnDir = 1;
        [FieldMember(desc = "轮胎识别:前雷达参数")]
        public float TireFrontTwoLegCenterChangeX = 0;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public float TireBackTwoLegBlobDist = 100;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public float TireBackTwoLegBlobSize = 200;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public int TireBackPadding = 5;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public int TireBackTwoLegPillarFindingScope = 20;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public int TireBackTwoLegSgnDir = 1;
        [FieldMember(desc = "轮胎识别:后雷达参数")]
        public float TireBackTwoLegCenterChangeX = 0;
        // ========== 多车协同运动（抱夹）参数 ==========
        [FieldMember(desc = "抱夹控制pid:Kp")]
        public float ClampControlKp = 0.1f;
        /// <summary>
        /// With Ki, Kd and MaxI at zero, the clamp controller's output is the Kp term alone by
        /// default.
        /// </summary>
        [FieldMember(desc = "抱夹控制pid:Ki")]
        public float ClampControlKi = 0f;
        [FieldMember(desc = "抱夹控制pid:Kd")]
        public float ClampControlKd = 0f;
        [FieldMember(desc = "抱夹控制pid:MaxI")]
        public float ClampControlMaxI = 0f;
        [FieldMember(desc = "抱夹控制pid:Acc")]
        public float ClampControlSpeedAcc = 1f;
        [FieldMember(desc = "抱夹控制pid:Thresh")]
        public float ClampControlThresh = 0.2f;
        /// <summary>
        /// No unit is given for this dead zone or for MaxClampSpeed.
        /// </summary>
        [FieldMember(desc = "抱夹控制pid:DeadZone")]
        public float ClampControlDeadZone = 5f;

        [FieldMember(desc = "抱夹最大速度")]
        public float MaxClampSpeed = 1.5f;

        /// <summary>
        /// The line walk defaults to 1000 with a dead zone of 50 and a P-only gain, since Ki and Kd
        /// are zero.
        /// </summary>
        [FieldMember(desc = "直线行走距离")]
        public float LineTrackDistance = 1000f;
        [FieldMember(desc = "直线行走最大速度")]
        public float LineTrackMaxSpeed = 0.3f;
        [FieldMember(desc = "直线行走Kp")]
        public float LineTrackKp = 0.2f;
        [FieldMember(desc = "直线行走Ki")]
        public float LineTrackKi = 0;
        [FieldMember(desc = "直线行走Kd")]
        public float LineTrackKd = 0;
        [FieldMember(desc = "直线行走DeadZone")]
        public float LineTrackDeadZone = 50;

        /// <summary>
        /// Stage 2's initial guess sits 475 beyond stage 1's (2475 − 2000), and blind walking takes
        /// over at 1200.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:切换至盲走距离")]
        public float TireFollowingWalkBlindSwitchingDistance = 1200;
        [FieldMember(desc = "轮胎跟踪:识别第一对轮胎的初始距离")]
        public float TireFollowingStage1GuessX = 2000;
        [FieldMember(desc = "轮胎跟踪:识别第二对轮胎的初始距离")]
        public float TireFollowingStage2GuessX = 2475;
        [FieldMember(desc = "轮胎跟踪:盲走停止距离")]
        public float TireFollowingWalkBlindFinishDistance = 10;
        [FieldMember(desc = "轮胎跟踪:减速距离")]
        public float TireFollowingSlowDistance = 200;
        [FieldMember(desc = "轮胎跟踪:最大速度")]
        public float TireFollowingMaxSpeed = 0.2f;

        /// <summary>
        /// The front and back lidars use different path offsets, so each needs its own calibration.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移X")]
        public float TireFollowingFrontLidarPathTransformationX = 253;
        [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移Y")]
        public float TireFollowingFrontLidarPathTransformationY = 13;
        [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移Th")]
        public float TireFollowingFrontLidarWalkBlindTh = -1.0f;

        [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移X")]
        public float TireFollowingBackLidarPathTransformationX = 148;
        [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移Y")]
        public float TireFollowingBackLidarPathTransformationY = 2f;
        [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移Th")]
        public float TireFollowingBackLidarWalkBlindTh = 0;

        /// <summary>
        /// A separate, larger X offset (1500) applies when leaving the car.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:离车时后雷达识别路径偏移X")]
        public float TireFollowingLeaveCarBackLidarPathTransformationX = 1500;
        [FieldMember(desc = "轮胎跟踪:离车时切换至盲走距离")]
        public float TireFollowingLeaveCarWalkBlindSwitchingDistance = 1200;

        [FieldMember(desc = "轮胎跟踪:测试钻轮胎数量")]
        public int TireFollowingTireNum = 1;

        /// <summary>
        /// Defaults order the distances as blind-switch 1200 &lt; close 1400 &lt; release 1600.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:过近距离")]
        public float TireFollowingCloseDistance = 1400;
        [FieldMember(desc = "轮胎跟踪:距离过近角度忽略阈值")]
        public float TireFollowingAngleIgnoreThr = 0.2f;

        /// <summary>
        /// The lateral estimate is averaged over up to 5 frames.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:Y最大平均数")]
        public int TireFollowingYAverageFrameCount = 5;

        /// <summary>
        /// Despite its "终点跟踪" label, this field sits among the tire-following settings.
        /// </summary>
        [FieldMember(desc = "终点跟踪:速度")]
        public float DstTrackerMaxSpeed = 0.3f;
        [FieldMember(desc = "轮胎跟踪:释放锁点距离")]
        public float TireFollowingReleaseDistance = 1600;
        /// <summary>
        /// The tire-following heading loop is the only one in this class with a nonzero default Ki
        /// (0.010), capped by MaxI 0.01.
        /// </summary>
        [FieldMember(desc = "轮胎跟踪:角度调整kp")]
        public float TireFollowingThkp = 0.05f;
        [FieldMember(desc = "轮胎跟踪:角度调整ki")]
        public float TireFollowingThki = 0.010f;
        [FieldMember(desc = "轮胎跟踪:角度调整kd")]
        public float TireFollowingThkd = 0;
        [FieldMember(desc = "轮胎跟踪:角度调整SpeedAcc")]
        public float TireFollowingThSpeedAccPerSec = 1f;
        [FieldMember(desc = "轮胎跟踪:角度调整Thresh")]
        public float TireFollowingThThresh = 0.1f;
        [FieldMember(desc = "轮胎跟踪:角度调整DeadZone")]
        public float TireFollowingThDeadZone = 5f;
        [FieldMember(desc = "轮胎跟踪:角度调整MaxI")]
        public float TireFollowingThMaxI = 0.01f;
        #endregion
    }
}
