namespace EvdeDor.Entites{
	//场景加载状态
	public enum SceneLoadState{
		CONNECTING_SERVER,
		INIT_COMPLETE
	}
}
