/*
 * On start, downloads an MP3 from a fixed web address, waits for it to finish, names the clip and
 * plays it through the assigned source.
 */
using UnityEngine;
using System.Collections;

public class LoadAudioURL : MonoBehaviour {
	AudioClip _audio;
	public AudioSource _audioSource;
	string _url = "http://audio.ngfiles.com/764000/764448_Synthetic.mp3";
	// Use this for initialization
	IEnumerator Start () {
		WWW www = new WWW(_url);
		yield return(www);
		
		_audio = www.GetAudioClip(false, false, AudioType.MPEG);
		_audio.name = "A song 1";
		_audioSource.clip = _audio;
		_audioSource.Play();
	}
}
