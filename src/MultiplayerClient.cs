/*
 * Mirrors chosen transform components and named float values between players through a small XML
 * snippet. Start registers the client with MultiplayerManager and stores each object's initial
 * transform values; OnDestroy unregisters it. GetSerializedData writes an n element holding one v
 * per object and an optional c for custom values. SetSerializedData reads the same layout and
 * moves each object's previous target to its start, and Update moves the transforms between the
 * two when mode is 0.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System;
using System.Xml;
using System.Globalization;

public class MultiplayerClient : MonoBehaviour
{
	[HideInInspector]
	public MultiplayerClient peer;
	
	float lastUpdate;
	[HideInInspector]
	public List<CarryInfo> objects = new List<CarryInfo>();
	[HideInInspector]
	public List<string> customs = new List<string>();
	[HideInInspector]
	public Hashtable customVals = new Hashtable();
	[HideInInspector]
	public int mode = 1;
	[HideInInspector]
	public string clientId = Guid.NewGuid().ToString().Substring(0,13);
	
	bool initial = true;//first data comes, set to true, don't lerp
	
	void SetInitials()
	{
		for (int i=0; i<objects.Count; i++)
		{
			objects[i].SetInitValues();
		}
	}
	
	void Start ()
	{
		MultiplayerManager.RegisterClient(this);
		SetInitials();
	}
	
	void OnDestroy()
	{
		MultiplayerManager.UnRegisterClient(this);
	}
	
	public void Reset()
	{
		initial = true;//next time I come, set me where I came
	}
	
	public string GetSerializedData()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("<n i=\""+clientId+"\">");
		string str = string.Empty;
		for (int i=0; i<objects.Count; i++)
		{
			CarryInfo info = objects[i];
			Transform trans = info.trans;
			sb.Append("<v>");
			str = string.Empty;
			str += ValToStr(trans.localPosition.x,info.posX);
			str += ValToStr(trans.localPosition.y,info.posY);
			str += ValToStr(trans.localPosition.z,info.posZ);
			str += ValToStr(trans.localEulerAngles.x,info.rotX);
			str += ValToStr(trans.localEulerAngles.y,info.rotY);
			str += ValToStr(trans.localEulerAngles.z,info.rotZ);
			str += ValToStr(trans.localScale.x,info.sclX);
			str += ValToStr(trans.localScale.y,info.sclY);
			str += ValToStr(trans.localScale.z,info.sclZ);
			// Only flagged components are written, in position, rotation, scale order, rounded to
			// three decimals. Dropping the final comma gives, for example, "1.5,0,2.25,90" for
			// position plus rotY.
			sb.Append(str,0,str.Length-1);
			sb.Append("</v>");
		}
		if (customs.Count>0)
		{
			sb.Append("<c>");
			str = string.Empty;
			for (int i=0; i<customs.Count; i++)
			{
				if (customVals.ContainsKey(customs[i]))
				{
					float val = (float)customVals[customs[i]];
					str += ValToStr(val,true);
				}
				else
				{
					// A missing custom value still writes an empty field, so later values keep
					// their positions.
					str += ",";
				}
			}
			sb.Append(str,0,str.Length-1);
			sb.Append("</c>");
		}
		sb.Append("</n>");
		return sb.ToString();
	}
	
	public void SetSerializedData(XmlDocument dox)
	{
		if (dox.DocumentElement==null || dox.DocumentElement.ChildNodes.Count==0)
		{
			return;
		}
		// Reads the children of the document element's first child, so the n element sits inside
		// an outer root. The node position i doubles as the object index, so v nodes must come
		// first and in object order; extra ones are skipped.
		XmlNodeList list = dox.DocumentElement.ChildNodes[0].ChildNodes;
		for (int i=0; i<list.Count; i++)
		{
			XmlNode node = list[i];
			if (node.Name=="v")
			{
				if (i >= objects.Count)
				{
					continue;
				}
				// offset steps through the flagged fields in serialization order. Unflagged axes
				// keep their initial values, and a missing or empty field gives 0.
				int offset = 0;
				CarryInfo info = objects[i];
				string[] vals = node.InnerText.Split(',');
				Vector3 actPos = info.initPos;
				Vector3 actRot = info.initRot;
				Vector3 actScl = info.initScl;
				if (info.posX) {actPos.x = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.posY) {actPos.y = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.posZ) {actPos.z = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.rotX) {actRot.x = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.rotY) {actRot.y = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.rotZ) {actRot.z = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.sclX) {actScl.x = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.sclY) {actScl.y = StrToVal(ValAt(vals,offset),0); offset++;}
				if (info.sclZ) {actScl.z = StrToVal(ValAt(vals,offset),0); offset++;}
				// The first snapshot sets the start and the target alike, so nothing slides in
				// from stale values.
				if (initial)
				{
					info.fromPos = actPos;
					info.fromRot = actRot;
					info.fromScl = actScl;
					initial = false;
				}
				else
				{
					info.fromPos = info.toPos;
					info.fromRot = info.toRot;
					info.fromScl = info.toScl;
				}
				info.toPos = actPos;
				info.toRot = actRot;
				info.toScl = actScl;
			}
			else if (node.Name=="c")
			{
				string[] vals = node.InnerText.Split(',');
				for (int j=0; j<customs.Count; j++)
				{
					customVals[customs[j]] = StrToVal(ValAt(vals,j),0);
				}
			}
		}
		lastUpdate = Time.time;//for lerp calculations
	}
	
	void Update ()
	{
		if (mode==0 && !initial)
		{
			for (int i=0; i<objects.Count; i++)
			{
				CarryInfo info = objects[i];
				float interval = Time.time-lastUpdate;
				// Elapsed time over one push interval, capped at 5: with pushRate 10, 0.15 s after
				// a snapshot gives 1.5, which places the object past toPos. Slerp and Lerp clamp
				// that value at 1 for rotation and scale.
				float time = Mathf.Clamp(interval/(1/MultiplayerManager.pushRate),0,5);
				Vector3 actPos = info.fromPos+(info.toPos-info.fromPos)*time;
				info.trans.localPosition = Vector3.Lerp(info.trans.localPosition,actPos,1);
				info.trans.localRotation = Quaternion.Slerp(info.trans.localRotation,Quaternion.Euler(info.toRot),time);
				info.trans.localScale = Vector3.Lerp(info.trans.localScale,info.toScl,time);
			}
		}
	}
	
	string ValToStr(float val, bool include)
	{
		if (include)
		{
			// Invariant culture keeps '.' as the decimal mark, so the comma separator stays
			// unambiguous.
			return Math.Round(val,3).ToString(CultureInfo.InvariantCulture)+",";
		}
		return string.Empty;
	}
	
	string ValAt(string[] vals, int index)
	{
		if (index >= 0 && index < vals.Length)
		{
			return vals[index];
		}
		return string.Empty;
	}
	
	float StrToVal(string val, float current)
	{
		// Non-empty text is parsed with invariant culture; malformed text throws a
		// FormatException.
		if (val!=string.Empty)
		{
			return float.Parse(val,CultureInfo.InvariantCulture);
		}
		return current;
	}
	
	public float GetProperty(string key)
	{
		float result = 0;
		if (customVals.ContainsKey(key))
		{
			result = (float)customVals[key];
		}
		return result;
	}
	
	public void SetProperty(string key, float value)
	{
		// Values are stored as boxed floats, which the readers unbox with a float cast.
		customVals[key] = value;
	}
}
