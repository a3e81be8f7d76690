namespace EvdeDor.Entites{
	//连接状态
	//MatchScene reads the game server's state as a number: 4 reconnect dialog, 3 info dialog and
	//bike stopped, 6 info dialog, else dialog dismissed; so lost = 4, no connection (failed or
	//closed by the server) = 3, disconnected (send failed or interrupted) = 6, connected elsewhere.
	public enum NetworkState{
		CONNECTING = 0,
		CONNECTED = 1,
		TIMEOUT = 2,
		NOCONNECT = 3,
		LOSTCONNECTED = 4,
		ERROR = 5,
		DISCONNECTED = 6
	}
}
