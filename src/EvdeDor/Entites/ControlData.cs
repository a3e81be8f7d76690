/*
 * Pairs an SPD reading with a steer value, and the constructor sets both.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public struct ControlData{

		public SPD spd;
		public float steer;//转向值从网络传来的不一定准确没有校正 E

		public ControlData(SPD spd,float steer)
		{
			this.spd = spd;
			this.steer = steer;
		}
	}
}
