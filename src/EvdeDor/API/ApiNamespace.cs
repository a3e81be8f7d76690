namespace EvdeDor.API{
	//RankUserControl imports this namespace and uses nothing from it
	internal static class ApiNamespace{
	}
}
