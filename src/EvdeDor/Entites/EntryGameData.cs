/*
 * Serializable container pairing one MatchInfo with a list of RankUser entries.
 */
using System;
using System.Collections.Generic;

namespace EvdeDor.Entites{
	//进入比赛的回复
	[Serializable]
	public class EntryGameData
	{
		public MatchInfo matchInfo;
		public List<RankUser> playerList;
	}
}
