/*
 * Holds one transform to synchronize: nine flags choose which local position, rotation and scale
 * axes are carried, and the runtime-only vectors keep its starting values and interpolation
 * endpoints.
 */
using UnityEngine;

[System.Serializable]
public class CarryInfo
{
	public Transform trans;
	public bool sclX;
	public bool sclY;
	public bool sclZ;
	/// <summary>
	/// Position and rotation axes are carried by default; scale axes are not.
	/// </summary>
	public bool posX = true;
	public bool posY = true;
	public bool posZ = true;
	public bool rotX = true;
	public bool rotY = true;
	public bool rotZ = true;
	[System.NonSerialized]
	public Vector3 initPos;
	[System.NonSerialized]
	public Vector3 initRot;
	[System.NonSerialized]
	public Vector3 initScl;
	[System.NonSerialized]
	public Vector3 fromPos;
	[System.NonSerialized]
	public Vector3 fromRot;
	[System.NonSerialized]
	public Vector3 fromScl;
	[System.NonSerialized]
	public Vector3 toPos;
	[System.NonSerialized]
	public Vector3 toRot;
	[System.NonSerialized]
	public Vector3 toScl;
	
	public void SetInitValues()
	{
		initPos = trans.localPosition;
		initRot = trans.localEulerAngles;
		initScl = trans.localScale;
	}
	
	/// <summary>
	/// Copies only the nine axis flags; trans and every vector stay at their defaults.
	/// </summary>
	public CarryInfo Clone()
	{
		return new CarryInfo(){posX=posX,posY=posY,posZ=posZ,rotX=rotX,rotY=rotY,rotZ=rotZ,sclX=sclX,sclY=sclY,sclZ=sclZ};
	}
}
