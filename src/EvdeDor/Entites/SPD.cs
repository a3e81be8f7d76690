/*
 * Bundles one set of rider readings (speed, cadence, heart rate and power), and the constructor
 * sets all four. Speed and Cadence wrap their fields, while heart and power are used directly.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public struct  SPD{

		public float speed;//界面显示速度
		public float cadence;//界面显示继续
        public int heart;
        public int power;

		#region Feilds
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
		#endregion
        public SPD(float speed, float cadence,int heart,int power)
		{
			this.speed = speed;
			this.cadence = cadence;
            this.heart = heart;
            this.power = power;
        }
    }
}
