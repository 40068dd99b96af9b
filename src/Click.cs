/*
 * Forwards a tap to its target as a "Clicked" message carrying this button's id, but only while
 * the component is enabled.
 */
using UnityEngine;

public class Click : MonoBehaviour
{
	public string id;
	public GameObject target;

	void OnMouseUpAsButton()
	{
		if (enabled)
		{
			target.SendMessage("Clicked", id);
		}
	}
}
