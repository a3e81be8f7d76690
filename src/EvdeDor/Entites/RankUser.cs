/*
 * Extends User with per-race ranking state: pose, arrival time, status, distance, race time,
 * cadence, waypoint, devices and loop time. FinalRankUser adds end-of-race fields such as rank,
 * match id, speed and device codes.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public class RankUser:User,ICloneable{
	
		public Vector3 p;//位置
		public Vector3 forward; //向前方向
		public Quaternion rotation;//四元数
		public string arrivedTime;//到达时间
		public UserOnlineStatus status;//玩家状态
		public float distance;//距离当前位置
		public float raceTime;//当前场次
		public float cadence;//踏频
        public int currentWaypointIndex;//当前的路点
        public int[] devices;//开放平台的码表，其余心率，功率等设备，设备编码以0分割
        public float loopTime;
		/// <summary>
		/// Copies every User and RankUser field into a new RankUser. The devices array reference is
		/// shared, not duplicated. Cloning a FinalRankUser drops rank, matchId, speed, created and
		/// the device fields, because the result is always a plain RankUser.
		/// </summary>
		public object Clone(){
			return new RankUser() {
				userId=userId,
				nickname=nickname,
				headimg=headimg,
				sex=sex,
				grade=grade,
				arrivedTime=arrivedTime,
                
                distance=distance,
                p=p,
				score=score,
			status	=status,
			raceTime=raceTime,
				cadence=cadence,
				rotation=rotation,
				forward=forward,
                currentWaypointIndex=currentWaypointIndex,
                devices=devices,
                loopTime=loopTime
            };
		}
	}

    [Serializable]
    public class FinalRankUser:RankUser
    {
        public int rank;
        public long matchId;
        public float speed;
        public string created;
        public int deviceZq;//开放平台的码表
        public int deviceSpeed;//开放平台的码表
    }
}
