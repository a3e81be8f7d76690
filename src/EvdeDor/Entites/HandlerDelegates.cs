/*
 * Callback signatures for network messages. Every delegate but the last receives the whole
 * NetPackage, so each handler decodes its own payload from it. GameDataHandlerDelegate instead
 * receives a Game3DData that has already been built.
 */
namespace EvdeDor.Entites{
	//NetworkAgent 消息回调
	public delegate void ACKDataHandlerDelegate(NetPackage packet);
	public delegate void NetworkStateHandlerDelegate(NetPackage packet);
	public delegate void GameEntryHandlerDelegate(NetPackage packet);
	public delegate void GameStartHandlerDelegate(NetPackage packet);
	public delegate void GameStopHandlerDelegate(NetPackage packet);
	public delegate void GameExitHandlerDelegate(NetPackage packet);
	public delegate void GameGMExitHandlerDelegate(NetPackage packet);
	public delegate void PlayerOfflineHandlerDelegate(NetPackage packet);
	public delegate void GameFinishedHandlerDelegate(NetPackage packet);
	public delegate void PlayerRankListHandlerDelegate(NetPackage packet);
	public delegate void SpawnPlayerHandlerDelegate(NetPackage packet);
	public delegate void GameSyncTimeHandlerDelegate(NetPackage packet);
	public delegate void GameRestartHandlerDelegate(NetPackage packet);
	public delegate void GameLoopRankHandlerDelegate(NetPackage packet);
	public delegate void GameLoopFinishedHandlerDelegate(NetPackage packet);
	public delegate void GameRecordsHandlerDelegate(NetPackage packet);
	public delegate void MatchRealtimeRankHandlerDelegate(NetPackage packet);
	/// <summary>
	/// Game3DData is a struct, so the handler gets its own copy and changes to it stay local to the
	/// handler.
	/// </summary>
	public delegate void GameDataHandlerDelegate(Game3DData data);
}
