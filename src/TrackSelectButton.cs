/*
 * A row in the track list for one AudioTrack: it shows the title and duration, and plays the track
 * from the start when selected. On delete it removes itself while keeping MusicPlayer's current
 * index aligned.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class TrackSelectButton : MonoBehaviour {
	public AudioTrack track;
	public TextMeshProUGUI title, time;
	public Color origColor;
	// Use this for initialization
	void Start () {
		// Handles a track assigned before Start; AddSong assigns the track and calls Init itself.
		origColor = title.color;
		if (track) {
			Init ();
		}
	}
	

	public void Init()
	{
		origColor = title.color;
		title.text = track.trackTitle;
		// Minutes and zero-padded seconds, e.g. 125.4 seconds shows as 2:05.
		time.text = string.Format ("{0:0}:{1:00}", Mathf.Floor (track.trackClip.length / 60), Mathf.Floor (track.trackClip.length % 60));
	}

	public void Select(bool selected)
	{
		time.color = selected ? Color.white : origColor;
		title.color = selected ? Color.white : origColor;
	}

	public void SelectTrack()
	{
		MusicPlayer.instance.PlaySong (track, false);
	}
	public void DeleteTrack()
	{
		// Removing a button above the current song lowers its index by one.
		if (System.Array.IndexOf (MusicPlayer.instance.trackList.GetComponentsInChildren<TrackSelectButton> (), this) < MusicPlayer.instance.currentSong) {
			MusicPlayer.instance.currentSong--;
		}
		Destroy (this.gameObject);
	}
}
