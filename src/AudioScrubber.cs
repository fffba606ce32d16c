/*
 * Seeks the assigned audio source to the slider's value, in seconds, whenever Scrub is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class AudioScrubber : MonoBehaviour {
	Slider slider;

	public AudioSource source;
	void Start () {
		slider = GetComponent<Slider> ();
	}
	

	public void Scrub ()
	{
		source.time = slider.value;
	}
}
