using System;
using UnityEngine;

namespace EvdeDor.Entites{
	//一个玩家的比赛数据 (CMD_GM_GAME_DATA); a struct, so a handler keeps its own copy
	[Serializable]
	public struct Game3DData{
		public int userId;
		public float speed;
		public float cadence;
		public float steer;
		public float distance;
		public float raceTime;
		public Vector3 position;
		public Vector3 forward;
		public Quaternion rotation;
		public int wayPointIndex;//当前路点
		public int wayManagerIndex;//当前路线 0慢 1中 2快
		public long sendTime;
	}
}
