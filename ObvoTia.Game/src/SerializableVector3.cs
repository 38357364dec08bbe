/*
 * Holds a vector in a serializable struct whose components are written as XML attributes. Implicit
 * conversions to and from Unity's Vector3 copy x, y and z.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

[Serializable]
public struct SerializableVector3
{
	[XmlAttribute] public float x;
	[XmlAttribute] public float y;
	[XmlAttribute] public float z;

	public SerializableVector3(float rX, float rY, float rZ)
	{
		x = rX;
		y = rY;
		z = rZ;
	}

	public override string ToString()
	{
		return string.Format("[{0}, {1}, {2}]", x, y, z);
	}

	public static implicit operator Vector3(SerializableVector3 rValue)
	{
		return new Vector3(rValue.x, rValue.y, rValue.z);
	}

	public static implicit operator SerializableVector3(Vector3 rValue)
	{
		return new SerializableVector3(rValue.x, rValue.y, rValue.z);
	}
}
