using UnityEngine;

public class Crack : MonoBehaviour
{
	// the crate breaks: it stops colliding at once and goes shortly after
	void Awake()
	{
		collider.enabled = false;
		Destroy(gameObject, 0.5f);
	}
}
