/*
 * While on, scrolls the renderer's texture sideways by half a texture a second, wrapping every two
 * seconds; for example, at time 1.5 the offset is 0.75. Stopping puts the offset back to zero.
 */
using UnityEngine;

public class ScrollOffset : MonoBehaviour
{
	bool scrolling;

	public void StartIt()
	{
		scrolling = true;
	}

	public void StopIt()
	{
		scrolling = false;
		renderer.material.mainTextureOffset = Vector2.zero;
	}

	void Update()
	{
		if (scrolling)
		{
			renderer.material.mainTextureOffset = new Vector2(Time.time * 0.5f % 1, 0);
		}
	}
}
