/*
 * Records one driver's name, car, colors, horn, start pose and timed events, then replays those
 * events in time order on another driver and vehicle. The nullable isRecordMode is null when idle,
 * true while recording and false once playback is prepared. Recording calls throw after playback
 * has been prepared, and FinalizeRecord returns the demo to idle. During playback, Reset fills a
 * queue sorted by RaceTime and Advance drains it up to the current time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Broadcast.Shared;
using ObvoTia.Shared;
using UnityEngine;

[Serializable]
public class Demo
{
	// ReSharper disable once NotAccessedField.Global
	public string PlayerName;
	// ReSharper disable once NotAccessedField.Global
	public string CarSheet;
	public byte[] Colors = new byte[2];
	// ReSharper disable once NotAccessedField.Global
	public byte Horn;

	[NonSerialized] private bool? isRecordMode;

	public List<DemoEvent> Events = new List<DemoEvent>();
	[NonSerialized] private Queue<DemoEvent> remainingEvents = new Queue<DemoEvent>();
		
	// ReSharper disable once NotAccessedField.Global
	public SerializableVector3 InitialPosition;
	// ReSharper disable once NotAccessedField.Global
	public SerializableQuaternion InitialRotation;

	public void PrepareDemoPlayback(Driver driver, Vehicle vehicle)
	{
		isRecordMode = false;
		driver.playerName = Localization.Get("GENERIC/GHOST_PLAYER_PREFIX") + "_" + PlayerName;
		vehicle.SetColors(Colors);
		driver.horn = Horn;
			
		vehicle.transform.position = InitialPosition;
		vehicle.transform.rotation = InitialRotation;
		LowDebug.Log($"Starting demo replay for {driver.playerName}:{driver.id}!");
			
		Reset();
	}

	public void PrepareDemoRecord(Driver driver)
	{
		if (isRecordMode == false) throw new Exception();
		isRecordMode = true;
		
		PlayerName = driver.playerName;
		CarSheet = driver.sheetName;
		Colors = driver.colors;
		Horn = driver.horn;
		LowDebug.Log($"Starting demo record for {driver.playerName}:{driver.id}!");
	}
	public void FinalizeRecord()
	{
		if (isRecordMode == false) throw new Exception();
		isRecordMode = null;
		
		LowDebug.Log($"Finialized demo record for player {PlayerName} containing {Events.Count} events.");
	}

	public void SetInitialParameters(Transform transform)
	{
		InitialPosition = new SerializableVector3(transform.position.x, transform.position.y, transform.position.z);
		InitialRotation = new SerializableQuaternion(transform.rotation.x, transform.rotation.y, transform.rotation.z, transform.rotation.w);
	}

	public void Add(DemoEvent evnt)
	{
		if (isRecordMode == false) throw new Exception();
		// When the mode is null, the event is dropped without error. Otherwise it is stamped with
		// the elapsed race time in milliseconds before being stored.
		if (isRecordMode != true) return;

		evnt.SetRaceTime(Game.i.GetElapsedTime().TotalMilliseconds);
		Events.Add(evnt);
	}

	/// <summary>
	/// Dequeues every event due at or before the given time, so each event is returned once. With
	/// queued times 100, 250 and 400 and a time of 300, the first two come back and 400 waits.
	/// </summary>
	public IEnumerable<DemoEvent> Advance(double timeMiliseconds)
	{
		var outResults = new List<DemoEvent>();
		while (remainingEvents.Count > 0 && remainingEvents.Peek().RaceTime <= timeMiliseconds)
		{
			outResults.Add(remainingEvents.Dequeue());
		}

		return outResults;
	}

	public void Reset()
	{
		LowDebug.Log($"Prepared {Events.Count} events for this demo playback");
		remainingEvents = new Queue<DemoEvent>(Events.OrderBy(o => o.RaceTime));
	}
}
