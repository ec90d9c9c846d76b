/*
 * A timed wait step: Get yields true until Second seconds have passed since its first call, then
 * yields false once. Each time it is resumed, the calling thread blocks for one second before the
 * clock is checked again.
 */
using ClumsyCore.Pilot;
using ClumsyCore.Interfaces;
using System;
using System.Collections;
using ClumsyCore;
using FundamentalLib;
using MDCSToolBox.Clumsy.Tracks;
using ClumsyCore.Utilities;
using MDCSToolBox.Commons.Controllers;
using MDCSToolBox.Clumsy.Pilot;
using System.Threading;
using CommonUsage.Chassis;
using System.Numerics;
using System.Collections.Generic;
using CommonUsage.Mathematics;
using MDCSToolBox.Clumsy.MotionControllers;

namespace MultiWheelC
{
	public class Sleep : MovementDefinition
	{
		public float Second = 2;
		public override IEnumerable<bool> Get()
		{
			DateTime start = DateTime.Now;
			while ((DateTime.Now - start).TotalSeconds < Second)
			{
				yield return true;
				Thread.Sleep(1000);
				Console.WriteLine("Sleep");
			}
			yield return false;
		}
	}
}
