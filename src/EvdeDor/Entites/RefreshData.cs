/*
 * Serializable pair of RankUser lists, appened and removed, as named here.
 */
using System;
using System.Collections.Generic;

namespace EvdeDor.Entites{
	//比赛中加入和离开的玩家
	[Serializable]
	public class RefreshData
	{
		public List<RankUser> appened;
		public List<RankUser> removed;
	}
}
