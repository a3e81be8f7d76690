namespace EvdeDor.Entites{
	//平台包类型 (ClientPacket.type): 1 login json, 2 SPD json
	public enum ClientDataType{
		MSG_INIT = 1,
		MSG_SPD = 2
	}
}
