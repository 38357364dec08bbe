/*
 * Base for a recorded event; RaceTime is set only through SetRaceTime, which Demo.Add calls while
 * recording.
 */
using System;
using Broadcast.Shared;
using ObvoTia.Shared;
using UnityEngine;

[Serializable]
public abstract class DemoEvent
{
	public double RaceTime { get; private set; }

	public abstract DemoEvent Register(Driver driver, Vehicle vehicle);

	public void SetRaceTime(double raceTime)
	{
		RaceTime = raceTime;
	}
}
