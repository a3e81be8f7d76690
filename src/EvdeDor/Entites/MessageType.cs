namespace EvdeDor.Entites{
	//消息类型 (NetPackage.MessageType, a short)
	//The numbers the scripts write as literals name these members: 601 start, 602 finished,
	//603 data, 605 entry, 608 rank list, 609 ready, 610 lap result, 620 sync time, 624 records.
	//1000 (heartbeat) has no member; -1 is the local network-state packet (NetworkAgent).
	public enum MessageType{
		CMD_NETWORK_STATE = -1,
		CMD_GM_ACK = 600,
		CMD_GM_GAME_START = 601,
		CMD_GM_GAME_FINISHED = 602,
		CMD_GM_GAME_DATA = 603,
		CMD_GM_GAME_STOP = 604,
		CMD_GM_GAME_ENTRY = 605,
		CMD_GM_GAME_EXIT = 606,
		CMD_GM_GAME_OFFLINE = 607,
		CMD_3D_GAME_RANK_LIST = 608,
		CMD_GM_GAME_READY = 609,
		CMD_3D_GAME_LOOP_FINISHED = 610,
		CMD_GM_GAME_SPAWN = 611,
		CMD_GM_GAME_REFRESH_PLAYERS = 612,
		CMD_GM_GAME_RESTART = 613,
		CMD_GM_GAME_LOOP_RANK = 614,
		CMD_GM_GAME_POSITION = 615,
		CMD_3D_GAME_ENTRY = 616,
		CMD_3D_GAME_EXIT = 617,
		CMD_3D_GAME_FINISHED = 618,
		CMD_3D_GAME_PLAYERS = 619,
		CMD_3D_GAME_SYNC_TIME = 620,
		CMD_3D_GAME_RANK = 621,
		CMD_3D_GAME_READY = 622,
		CMD_3D_GAME_RECORDS = 624
	}
}
