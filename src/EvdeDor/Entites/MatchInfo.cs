using System;

namespace EvdeDor.Entites{
	//比赛信息
	[Serializable]
	public class MatchInfo
	{
		public int userId;//比赛创建者
		public string name;
		public string mapThumb;
		public string startTime;//HH:mm:ss
		public int gameStatus;//0 等待 1 进行中
		public int matchType;//1 圈数赛 2 骑行公园 3 里程赛
		public int matchLoop;//圈数
		public float matchMiles;//里程(米)
		public int spawnPoints;
		public int startModel;
	}
}
