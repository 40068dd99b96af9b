using UnityEngine;

public class CheckPo
{
	public Vector3 pos;
	public GameObject go;
	
}
