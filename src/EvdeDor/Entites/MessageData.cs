/*
 * Groups a RankUser with the match id, device codes and match type.
 */
using System;
namespace EvdeDor.Entites{
	[Serializable]
	public class MessageData
	{
		public RankUser user;
		public int matchId;
        public int[] devices;
        public int matchType;
    }
}
