// Stand-in for the game's sound engine: nothing is heard; each call writes a line to standard
// output instead (event, object name, id, volume), so that a run shows its sounds.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class AkSoundEngine
{
    static uint lastPlayingId;
    static readonly Dictionary<GameObject, ulong> objectIds = new Dictionary<GameObject, ulong>();

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        uint id = ++lastPlayingId;
        System.Console.WriteLine($"[Sound] play {eventName} on {gameObject.name} as {id}");
        return id;
    }

    public static void StopPlayingID(uint playingId)
    {
        System.Console.WriteLine($"[Sound] stop {playingId}");
    }

    public static ulong GetAkGameObjectID(GameObject gameObject)
    {
        if (!objectIds.TryGetValue(gameObject, out ulong id)) objectIds[gameObject] = id = (ulong)objectIds.Count + 1;
        System.Console.WriteLine($"[Sound] object {gameObject.name} is {id}");
        return id;
    }

    public static void SetGameObjectOutputBusVolume(ulong emitterId, ulong listenerId, float volume)
    {
        System.Console.WriteLine($"[Sound] volume of {emitterId} at {listenerId}: {volume.ToString(CultureInfo.InvariantCulture)}");
    }
}

public class AkAudioListener : MonoBehaviour { }
