namespace EvdeDor.Entites{
	//网络事件类型: 状态 or 数据
	public enum DataType{
		STATE,
		DATA
	}
}
