/*
 * Asset data for one track: its clip, title, artist and background sprite.
 */
using UnityEngine;

public class AudioTrack : ScriptableObject {
	public AudioClip trackClip;
	public string trackTitle;
	public string trackArtist;
	public Sprite background;
}
