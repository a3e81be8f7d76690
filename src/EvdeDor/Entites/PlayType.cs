namespace EvdeDor.Entites{
	//单人骑行 or 网络比赛
	public enum PlayType{
		Single,
		Network
	}
}
