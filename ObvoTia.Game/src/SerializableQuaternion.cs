/*
 * Holds quaternion components in a serializable struct. Implicit conversions to and from Unity's
 * Quaternion copy the four values, so either type can be passed where the other is expected.
 */
using System;
using UnityEngine;

[Serializable]
public struct SerializableQuaternion
{
	public float x;
	public float y;
	public float z;
	public float w;

	public SerializableQuaternion(float rX, float rY, float rZ, float rW)
	{
		x = rX;
		y = rY;
		z = rZ;
		w = rW;
	}

	/// <summary>
	/// Prints as [x, y, z, w].
	/// </summary>
	public override string ToString()
	{
		return string.Format("[{0}, {1}, {2}, {3}]", x, y, z, w);
	}

	public static implicit operator Quaternion(SerializableQuaternion rValue)
	{
		return new Quaternion(rValue.x, rValue.y, rValue.z, rValue.w);
	}

	public static implicit operator SerializableQuaternion(Quaternion rValue)
	{
		return new SerializableQuaternion(rValue.x, rValue.y, rValue.z, rValue.w);
	}
}
