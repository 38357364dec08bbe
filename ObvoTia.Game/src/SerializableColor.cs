/*
 * Stores a color as four float channels so it can be serialized. It converts to and from Unity
 * Color and Color32, either one at a time or as whole collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SerializableColor
{
	public float r;
	public float g;
	public float b;
	public float a;

	/// <summary>
	/// Scales to the 0 to 255 range and rounds down, so 0.5 gives 127 and 1 gives 255, for channels
	/// from 0 to 1.
	/// </summary>
	public byte R => (byte)Math.Floor(r * 255f);
	public byte G => (byte)Math.Floor(g * 255f);
	public byte B => (byte)Math.Floor(b * 255f);
	public byte A => (byte)Math.Floor(a * 255f);

	public Color Color => new Color(r, g, b, a);
	public Color32 Color32 => new Color32(R, G, B, A);

	public SerializableColor()
	{
	}

	public SerializableColor(Color baseColor)
	{
		r = baseColor.r;
		g = baseColor.g;
		b = baseColor.b;
		a = baseColor.a;
	}

	public static SerializableColor From(Color color)
	{
		return new SerializableColor(color);
	}

	public static SerializableColor[] From(IEnumerable<Color> colors)
	{
		var results = new List<SerializableColor>();
		foreach (var color in colors)
		{
			results.Add(new SerializableColor(color));
		}

		return results.ToArray();
	}

	public static Color[] ToColors(IEnumerable<SerializableColor> sColors)
	{
		var results = new List<Color>();
		foreach (var sColor in sColors)
		{
			results.Add(sColor.Color);
		}

		return results.ToArray();
	}
}
