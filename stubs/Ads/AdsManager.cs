// Stands in for the ad service: no ad is fetched; the full-screen ad is child 0 of the scene's "FullScreenAd".
using UnityEngine;

public static class AdsManager
{
	static bool created;

	// Creates the one manager; says whether it did so now.
	public static bool CreateManager()
	{
		bool now = !created;
		created = true;
		return now;
	}

	public static void RequestBannerAd()
	{
		Debug.Log("Ads: banner requested");
	}

	public static void RequestInterstitialAd()
	{
		GameObject ad = GameObject.Find("FullScreenAd");
		if (ad)
		{
			ad.transform.GetChild(0).gameObject.SetActive(true);
		}
		Debug.Log("Ads: full-screen ad requested");
	}
}
