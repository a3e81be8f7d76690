namespace EvdeDor.Entites{
	//场景加载状态
	public enum SceneLoadState{
		//first: GameManager's state before it connects to the server (its Update shows the scene on CONNECTING_SERVER)
		INIT_COMPLETE,
		CONNECTING_SERVER
	}
}
