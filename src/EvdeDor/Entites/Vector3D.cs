/*
 * Serializable three-float vector: public x, y and z fields, mirrored by the X, Y and Z
 * properties, with a constructor that sets all three at once.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public struct Vector3D
	{
		public float x;
		public float y;
		public float z;
		#region 字段
		public float X {
			get{ 
				return x;
			}
			set{ 
				this.x = value;
			}
		}
		public float Y {
			get{ 
				return y;
			}
			set{ 
				this.y = value;
			}
		}
		public float Z {
			get{ 
				return z;
			}
			set{ 
				this.z = value;
			}
		}
		#endregion

		public Vector3D(float x, float y,float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}
}
