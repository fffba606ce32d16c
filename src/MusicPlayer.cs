using UnityEngine;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

public class MusicPlayer : MonoBehaviour {
	public AudioSource audioSource;
	public TextMeshProUGUI currentTitle, currentArtist, currentTime;
	public Slider trackSlider;
	public Image trackBG;
	public Transform trackList;
	public GameObject trackButton;
	public static MusicPlayer instance;
	public bool loop;
	public int currentSong;
	public bool debug;
	public bool recording;
	void Awake()
	{
		instance = this;
	}

	void Start ()
	{
		Loop ();
		if (debug) {
			audioSource.pitch = 1f;
		}
	}
	public IEnumerator CreateTrackFromFile(string path, string title, string artist)
	{
		if (File.Exists (path)) {
			print ("Creating track...");
			//open file passed by string
			print (path);
			string url =  string.Format("file://{0}", path);
			WWW www = new WWW(url);
			//wait for it to load
			yield return www;
			print("Finishing track");
			//create a track with the file path and call it a title with an artist
			AudioTrack newTrack = ScriptableObject.CreateInstance<AudioTrack> ();
			AudioClip clip = www.GetAudioClip(false, false);
			newTrack.trackClip = clip;
			newTrack.trackTitle = title;
			newTrack.trackArtist = artist;
			AddSong (newTrack);
			if (FileExplorer.instance.explorePanel.gameObject.activeSelf) {
				FileExplorer.instance.explorePanel.gameObject.SetActive (false);
			}
		} else {
			print ("File Doesn't Exist");
		}
	}

	public void AddSong(AudioTrack track)
	{
		GameObject button = Instantiate (trackButton, trackList);
		button.GetComponent<TrackSelectButton> ().track = track;
		button.GetComponent<TrackSelectButton> ().Init ();
		// New tracks go to the top, so the index of every existing button in the list, the current
		// song's among them, shifts by one.
		button.transform.SetAsFirstSibling ();
		currentSong++;

	}
	public void PlaySong(AudioTrack track, bool rewind)
	{
		// currentSong is the button's index among children in hierarchy order, the same order
		// Update uses to choose the next track.
		TrackSelectButton[] buttons = trackList.GetComponentsInChildren<TrackSelectButton> ();
		for (int i = 0; i < buttons.Length; i++) {
			Color col = buttons[i].origColor;
			if (buttons [i].track == track) {
				col = Color.white;
				currentSong = i;
			}
			buttons[i].title.color = col;
			buttons[i].time.color = col;
			
		}
		trackBG.sprite = track.background;
		currentTitle.text = track.trackTitle;
		currentArtist.text = track.trackArtist;
		audioSource.clip = track.trackClip;
		if (rewind) {
			// When reversing, playback starts 0.1 s before the end so negative pitch has audio to
			// play back through.
			audioSource.time = track.trackClip.length-.1f;
		} else {
			audioSource.time = 0;
		}
		audioSource.Play ();
		trackSlider.maxValue = track.trackClip.length;
	}
	public void Mute(bool mute)
	{
		audioSource.mute = mute;
	}

	public void Loop()
	{
		loop = !loop;
		audioSource.loop = loop;
	}

	// Update is called once per frame
	void Update ()
	{
		// Pitch control and auto-advance are paused while recording, since the mic clip is then on
		// this source.
		if (audioSource.clip && !recording) {
			//get the rpm of the fidget and use 0-200 to map between -1 and 1 pitch
			if (!debug) {
				// Speed is limited to ±200 RPM and signed by direction, then mapped linearly to
				// pitch: 100 RPM clockwise gives 0.5, 0 gives 0, which pauses playback.
				float rpm = Mathf.Clamp ((int)BluetoothFidget.instance.fidgetData.RPMCount * BluetoothFidget.instance.fidgetData.spinDirection, -200, 200);
				rpm = Mapping (rpm, -200, 200, -1, 1);
				audioSource.pitch = rpm;
			}
			//update the time text
			currentTime.text = string.Format ("{0:0}:{1:00}", Mathf.Floor (audioSource.time / 60), Mathf.Floor (audioSource.time % 60));
			trackSlider.value = audioSource.time;
			// At zero pitch neither branch runs, so the track holds its place.
			if (audioSource.pitch > 0) {
				//if not looping, and song is done, go to next song
				if (!audioSource.isPlaying && !loop) {
					TrackSelectButton[] buttons = trackList.GetComponentsInChildren<TrackSelectButton> ();
					// Forward play moves down the list and wraps from the last track to the first.
					if (currentSong < buttons.Length - 1) {
						print ("next song");
						PlaySong (buttons [currentSong + 1].track, false);
					} else {
						currentSong = 0;
						print ("first song");
						PlaySong (buttons [currentSong].track, false);
					}
				}
			}else if(audioSource.pitch < 0)
			{
				if (!audioSource.isPlaying && !loop) {
					TrackSelectButton[] buttons = trackList.GetComponentsInChildren<TrackSelectButton> ();
					// Reverse play moves up the list and wraps from the first track to the last,
					// starting each one at its end.
					if (currentSong > 0) {
						print ("previous song");
						PlaySong (buttons [currentSong - 1].track, true);
					} else {
						currentSong = 0;
						print ("last song");
						PlaySong (buttons [buttons.Length - 1].track, true);
					}
				}
			}
			
		}
	}
	/// <summary>
	/// Linear remap: with -200..200 to -1..1, a value of 0 gives 0.
	/// </summary>
	float Mapping(float value, float fromSource, float toSource, float fromTarget, float toTarget)
	{
		
		return (value - fromSource) / (toSource - fromSource) * (toTarget - fromTarget) + fromTarget;
	}
}
