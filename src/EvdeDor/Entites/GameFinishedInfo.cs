/*
 * Serializable holder whose only field is the FinalRankUser ranking list.
 */
using System;
using System.Collections.Generic;

namespace EvdeDor.Entites{
	//比赛结束排名
	[Serializable]
	public class GameFinishedInfo
	{
		public List<FinalRankUser> ranking;
	}
}
