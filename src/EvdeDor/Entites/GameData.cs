/*
 * Serializable sample of speed, cadence, integer power and heart, plus a long time.
 */
using System;

namespace EvdeDor.Entites{
	//每次记录的骑行数据
	[Serializable]
	public class GameData
	{
		public float speed;
		public float cadence;
		public int power;
		public int heart;
		public long time;
	}
}
