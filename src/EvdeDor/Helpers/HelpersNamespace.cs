namespace EvdeDor.Helpers{
	//NetworkAgent, NetworkManager and MatchTestScene import this namespace and use nothing from it
	internal static class HelpersNamespace{
	}
}
