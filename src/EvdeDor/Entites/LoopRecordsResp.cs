/*
 * Serializable pair of a FinalRankUser records list and an integer rank.
 */
using System;
using System.Collections.Generic;

namespace EvdeDor.Entites{
	//一圈结束后的成绩
	[Serializable]
	public class LoopRecordsResp
	{
		public List<FinalRankUser> records;
		public int rank;
	}
}
