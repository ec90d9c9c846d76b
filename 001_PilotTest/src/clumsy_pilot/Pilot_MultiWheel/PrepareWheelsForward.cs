/*
 * Turns every steerable wheel to body heading 0° and waits until they stay within tolerance for
 * StableSeconds. Completed becomes true only when that happens. The target is sent once, and each
 * yield then polls the alignment. The finally block stops the chassis on success, on timeout, and
 * when the enumerator is disposed early.
 */
using ClumsyCore;
using System;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;
using System.Numerics;

namespace MultiWheelC
{
    /// <summary>
    /// 把所有舵轮回正到车体前向0°，并等待稳定。
    /// </summary>
    public class PrepareWheelsForward:MovementDefinition
    {
        public float ToleranceDegrees=2;
        public float StableSeconds=0.3f;
        public float TimeoutSeconds=10;
        public bool Completed{get;private set;}

        public override System.Collections.Generic.IEnumerable<bool> Get()
        {
            var chassis=MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as CommonUsage.Chassis.MultiWheelChassis;
            if(chassis==null)
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行舵轮回正。");
            }

            var adapter=new MultiWheelChassisAdapter(chassis,
MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Self.CarNum);
            double toleranceRadians=ToleranceDegrees*Math.PI/180.0;
            DateTime startTime=DateTime.UtcNow;
            DateTime? alignedSince=null;
            // Completed is reset on each run, so a new enumeration does not inherit an earlier
            // success.
            Completed=false;

            // Unlike the tracker's alignment loop, the target is sent only once here. If it is
            // refused, the method throws before the try, so no stop is sent.
            if(!adapter.PrepareParallelDirection(0))
            {
                throw new InvalidOperationException("无法将所有舵轮下发到车体前向0°。");
            }

            try
            {
                while(true)
                {
                    bool aligned=adapter.AreParallelWheelsAligned(0,toleranceRadians);

                    if(aligned)
                    {
                        if(!alignedSince.HasValue)alignedSince=DateTime.UtcNow;
                        // With the defaults, the wheels must stay within 2° for 0.3 s without a
                        // break. A single miss resets the count.
                        if((DateTime.UtcNow-alignedSince.Value).TotalSeconds>=StableSeconds)
                        {
                            Completed=true;
                            break;
                        }
                    }
                    else
                    {
                        alignedSince=null;
                    }

                    // A TimeoutSeconds of zero or less turns the timeout off.
                    if(TimeoutSeconds>0&&(DateTime.UtcNow-startTime).TotalSeconds>TimeoutSeconds)
                    {
                        throw new TimeoutException(
                            $"舵轮回正超过{TimeoutSeconds:F1}s，"+
                            "测试已经取消。");
                    }

                    yield return true;
                }
            }
            finally
            {
                // The stop runs on every exit from the try, including a dispose while suspended at
                // a yield.
                adapter.StopImmediately();
            }
        }
    }
}
