namespace EvdeDor.Entites{
	//数据来源: 客户端(平台) or 游戏服务器
	public enum DataFrom{
		CLIENT,
		SERVER
	}
}
