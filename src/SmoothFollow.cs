/*
 * After the other updates each frame, places its object distance behind the target along the
 * target's facing and height above it, turned to look at the target. With the defaults that is 3.5
 * m back and 1 m up.
 */
using UnityEngine;

public class SmoothFollow : MonoBehaviour
{
	public Transform target;
	public float distance = 3.5f;
	public float height = 1;

	void LateUpdate()
	{
		if (target)
		{
			transform.position = target.position - target.rotation * Vector3.forward * distance + Vector3.up * height;
			transform.rotation = Quaternion.LookRotation(target.position - transform.position);
		}
	}
}
