/*
 * Carries one request's race telemetry: match id, displayed speed, cadence and steer, race time,
 * distance, play type and device list. Only matchId, speed, cadence and steer have property
 * wrappers; the other fields are read and written directly.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public struct  Game3DDataReq{
        public long matchId;


        public float speed;//界面显示速度
		public float cadence;//界面显示继续
				public float steer;//界面显示继续
        public float raceTime;//当前比赛时间
        public float distance;
        public int playType;//0：免费训练；1：体感游戏；2：正常加练
        public int[] devices;//开放平台的码表，其余心率，功率等设备，设备编码以0分割

		#region Feilds
		public long MatchId {
			get{ 
				return matchId;
			}
			set{ 
				this.matchId = value;
			}
		}
		public float Speed {
			get{ 
				return speed;
			}
			set{ 
				this.speed = value;
			}
		}
		public float Cadence {
			get{ 
				return cadence;
			}
			set{ 
				this.cadence = value;
			}
		}
		public float Steer {
			get{ 
				return steer;
			}
			set{ 
				this.steer = value;
			}
		}

		#endregion
	}
}
