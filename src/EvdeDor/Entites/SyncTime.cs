/*
 * Serializable holder of two int fields, t1 and t3, and nothing else.
 */
using System;

namespace EvdeDor.Entites{
	//对时
	[Serializable]
	public class SyncTime
	{
		public int t1;
		public int t3;
	}
}
