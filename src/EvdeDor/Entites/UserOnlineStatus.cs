/*
 * Two-state player status; OFFLINE is first, so it is the default value.
 */
namespace EvdeDor.Entites{
	//玩家状态
	public enum UserOnlineStatus{
		OFFLINE,
		ONLINE
	}
}
