namespace EvdeDor.Entites{
	//MatchInfo.gameStatus: 0 waiting, 1 running
	public static class GameStatus{
		public const int MATCH_RUNNING = 1;
	}
}
