/*
 * Pairs a position with a game object; holds no behaviour.
 */
using UnityEngine;

public class CheckpointPlace
{
	public Vector3 pos;
	public GameObject go;
	
}
