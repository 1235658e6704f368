// Stand-in for the interstitial-ad SDK the game was shipped with: an ad service is not rebuilt here.
// No ad is ever cached, so none is shown.
namespace SDKs
{
	public static class Interstitials
	{
		public static bool HasCachedInterstitial() { return false; }
		public static void ShowInterstitial() { }
		public static void CacheInterstitial() { }
		public static void CacheMoreApps() { }
	}
}
