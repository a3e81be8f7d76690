/*
 * Holds one racer's state in a match: the profile, scene transforms, latest steer, speed, cadence
 * and pose, and route progress and loop. It also keeps a Game3DData slot with its flag, plus
 * per-metric ArrayList records with their maxima and counts. It has no logic of its own.
 */
using System;
using System.Collections;
using UnityEngine;
namespace EvdeDor.Entites{
	[Serializable]
	public class GamePlayer{
		public RankUser user;
		public Transform transform;
		public Transform beacon;
		public float steer;
		public float speed;
		public float cadence;
		public Vector3 position;
		public Quaternion rotation;
		public float distance;
		public bool isMe;
        public int currentWaypointIndex;
        public int CurrentLoop { get; set; }
		public bool statusUpdated;
		public Game3DData updatedData;
        public ArrayList speedRecords;//速度数组 条数记录
        public ArrayList cadRecords;//踏频速度数组 条数记录
        public ArrayList powerRecords;//功率速度数组 条数记录
        public ArrayList heartRatingRecords;//心率速度数组 条数记录
		public float maxSpeed;
		public float raceTime;
        public int maxCad;//最大踏频
        public int maxPower;//最大功率
        public int maxHeart;//最大心率
        public int cadCount;
        public int powerCount;
        public int heartCount;

	}
}
