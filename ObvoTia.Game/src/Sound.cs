/*
 * Names a set of audio clips with loop and streaming flags; Clip returns the first of them.
 */
using System;
using UnityEngine;

[Serializable]
public class Sound
{
	public string name;
	public AudioClip[] clips;
	public bool loop;
	public bool isStreamed;

	public AudioClip Clip => clips[0];
}
