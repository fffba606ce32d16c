// Stand-in for the Unity engine (UnityEngine): only the members that src/ and the start call, with
// Unity's behaviour where a job depends on it. Engine, at the end, is the host's part: it runs the
// frames and sends the engine's messages. Sound is decoded by NAudio.Core (WAV) and NLayer (MP3).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using NAudio.Wave;
using NLayer;

namespace UnityEngine
{
	public class Object {
		public string name { get; set; }
		internal bool destroyed;

		public static implicit operator bool (Object o)
		{
			return o != null && !o.destroyed;
		}

		/// <summary>
		/// Copies the whole tree with every script's public fields; references into the tree point at
		/// the copies. Templates stand for prefab assets, so the copy is active.
		/// </summary>
		public static GameObject Instantiate (GameObject original, Transform parent)
		{
			var copies = new Dictionary<object, object> ();
			GameObject copy = Copy (original, parent, false, copies);
			foreach (var pair in copies) {
				if (pair.Key is Component && !(pair.Key is Transform)) {
					foreach (FieldInfo field in pair.Key.GetType ().GetFields (BindingFlags.Public | BindingFlags.Instance)) {
						object value = field.GetValue (pair.Key);
						field.SetValue (pair.Value, value != null && copies.ContainsKey (value) ? copies [value] : value);
					}
				}
			}
			// Unlike Unity, which gives the copy the original's active state, every copy here is
			// made active. Only public fields are copied, whereas Unity also copies private
			// serialized ones.
			copy.SetActive (true);
			return copy;
		}

		static GameObject Copy (GameObject original, Transform parent, bool active, Dictionary<object, object> copies)
		{
			var copy = new GameObject (original.name);
			copy.active = active;
			copy.transform.SetParent (parent);
			copies [original] = copy;
			copies [original.transform] = copy.transform;
			foreach (Component component in original.components.Where (c => !(c is Transform))) {
				copies [component] = copy.Add ((Component)Activator.CreateInstance (component.GetType ()));
			}
			foreach (Transform child in original.transform.children) {
				Copy (child.gameObject, copy.transform, child.gameObject.active, copies);
			}
			return copy;
		}

		/// <summary>
		/// Takes effect at the end of the frame.
		/// </summary>
		public static void Destroy (Object obj)
		{
			// Only game objects can be passed here, since the cast fails for anything else;
			// Unity's Destroy also removes a single component.
			Engine.doomed.Add ((GameObject)obj);
		}
	}

	public class GameObject : Object {
		internal List<Component> components = new List<Component> ();
		internal bool active = true;

		public GameObject (string name)
		{
			this.name = name;
			transform = new Transform ();
			transform.gameObject = this;
			components.Add (transform);
		}

		public Transform transform { get; private set; }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public T AddComponent<T> () where T : Component, new ()
		{
			return Add (new T ());
		}

		internal T Add<T> (T component) where T : Component
		{
			component.gameObject = this;
			components.Add (component);
			Engine.components.Add (component);
			Engine.Wake (this);
			return component;
		}

		public T GetComponent<T> ()
		{
			return components.OfType<T> ().FirstOrDefault ();
		}

		public void SetActive (bool value)
		{
			active = value;
			Engine.Wake (this);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T> ()
		{
			return gameObject.GetComponent<T> ();
		}
	}

	public class Transform : Component {
		internal Transform parent;
		internal List<Transform> children = new List<Transform> ();

		public int childCount { get { return children.Count; } }

		public Transform GetChild (int index)
		{
			return children [index];
		}

		public void SetParent (Transform parent)
		{
			this.parent?.children.Remove (this);
			this.parent = parent;
			parent?.children.Add (this);
		}

		public void SetAsFirstSibling ()
		{
			parent.children.Remove (this);
			parent.children.Insert (0, this);
		}

		/// <summary>
		/// Depth first in child order, over active objects only.
		/// </summary>
		public T[] GetComponentsInChildren<T> ()
		{
			var found = new List<T> ();
			if (gameObject.activeInHierarchy) {
				Collect (found);
			}
			return found.ToArray ();
		}

		void Collect<T> (List<T> found)
		{
			found.AddRange (gameObject.components.OfType<T> ());
			foreach (Transform child in children.Where (c => c.gameObject.active)) {
				child.Collect (found);
			}
		}
	}

	public class MonoBehaviour : Component {
		internal bool awake, started;

		/// <summary>
		/// Runs to the first yield at once, then steps each frame after Update.
		/// </summary>
		public void StartCoroutine (IEnumerator routine)
		{
			if (Engine.Resume (routine)) {
				Engine.routines.Add (routine);
			}
		}

		public static void print (object message)
		{
			Debug.Log (message);
		}
	}

	public class ScriptableObject : Object {
		public static T CreateInstance<T> () where T : ScriptableObject, new ()
		{
			return new T ();
		}
	}

	public class HideInInspector : Attribute {
	}

	public class Sprite : Object {
	}

	public static class Debug {
		public static void Log (object message)
		{
			Console.WriteLine (message);
		}
	}

	public static class Mathf {
		public static float Clamp (float value, float min, float max)
		{
			return Math.Min (Math.Max (value, min), max);
		}

		/// <summary>
		/// Halves round to the even number, as in Unity.
		/// </summary>
		public static float Round (float f)
		{
			return (float)Math.Round (f);
		}

		public static float Floor (float f)
		{
			return (float)Math.Floor (f);
		}
	}

	public struct Color {
		public float r, g, b, a;

		public Color (float r, float g, float b, float a = 1f)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white { get { return new Color (1f, 1f, 1f); } }
		public static Color green { get { return new Color (0f, 1f, 0f); } }
		public static Color red { get { return new Color (1f, 0f, 0f); } }

		public override string ToString ()
		{
			return string.Format ("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}
	}

	public static class Time {
		/// <summary>
		/// Set to the wall-clock time since the previous frame with no upper cap, unlike Unity,
		/// which limits deltaTime to its maximumDeltaTime.
		/// </summary>
		public static float deltaTime { get; internal set; }
	}

	public enum KeyCode {
		Space
	}

	public static class Input {
		internal static string key;

		public static bool GetKeyDown (KeyCode key)
		{
			return GetKeyDown (key.ToString ().ToLower ());
		}

		public static bool GetKeyDown (string name)
		{
			return name == key;
		}
	}

	public static class Application {
		/// <summary>
		/// Uses the working directory, not a per-application data folder as in Unity.
		/// </summary>
		public static string persistentDataPath { get { return Directory.GetCurrentDirectory (); } }
	}

	public enum AudioType {
		WAV,
		MPEG
	}

	public struct AudioConfiguration {
		public int sampleRate;
	}

	public static class AudioSettings {
		/// <summary>
		/// A fixed 48000 Hz, where Unity reports the output device's rate; Reset below only stores
		/// the new settings.
		/// </summary>
		internal static AudioConfiguration config = new AudioConfiguration { sampleRate = 48000 };

		public static AudioConfiguration GetConfiguration ()
		{
			return config;
		}

		public static bool Reset (AudioConfiguration config)
		{
			AudioSettings.config = config;
			return true;
		}
	}

	public class AudioClip : Object {
		internal float[] data;

		public int channels { get; private set; }
		public int frequency { get; private set; }
		public int samples { get { return data.Length / channels; } }
		public float length { get { return samples / (float)frequency; } }

		public static AudioClip Create (string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
		}

		public bool GetData (float[] data, int offsetSamples)
		{
			// Reading or writing past the clip's end throws here, where Unity wraps around to the
			// clip's start.
			Array.Copy (this.data, offsetSamples * channels, data, 0, data.Length);
			return true;
		}

		public bool SetData (float[] data, int offsetSamples)
		{
			Array.Copy (data, 0, this.data, offsetSamples * channels, data.Length);
			return true;
		}

		internal static AudioClip Decode (byte[] bytes, AudioType type, string name)
		{
			var stream = new MemoryStream (bytes);
			var data = new List<float> ();
			var buffer = new float[4096];
			int channels, frequency, count;
			if (type == AudioType.MPEG) {
				var mpeg = new MpegFile (stream);
				channels = mpeg.Channels;
				frequency = mpeg.SampleRate;
				while ((count = mpeg.ReadSamples (buffer, 0, buffer.Length)) > 0) {
					data.AddRange (buffer.Take (count));
				}
			} else {
				var wave = new WaveFileReader (stream);
				ISampleProvider provider = wave.ToSampleProvider ();
				channels = wave.WaveFormat.Channels;
				frequency = wave.WaveFormat.SampleRate;
				while ((count = provider.Read (buffer)) > 0) {
					data.AddRange (buffer.Take (count));
				}
			}
			return new AudioClip { name = name, data = data.ToArray (), channels = channels, frequency = frequency };
		}
	}

	public class AudioSource : Component {
		public AudioClip clip;
		public float time, pitch = 1f;
		public bool loop, mute, isPlaying;

		public void Play ()
		{
			isPlaying = true;
		}

		/// <summary>
		/// Adds this frame's sound to the stereo output, then moves on by deltaTime x pitch; past
		/// either end it wraps when looping and otherwise stops.
		/// </summary>
		internal void Mix (float[] output, int rate)
		{
			for (int i = 0; i < output.Length; i++) {
				int sample = (int)((time + i / 2 * pitch / rate) * clip.frequency);
				if (!mute && sample >= 0 && sample < clip.samples) {
					output [i] += clip.data [sample * clip.channels + Math.Min (i % 2, clip.channels - 1)];
				}
			}
			time += Time.deltaTime * pitch;
			if (time < 0 || time >= clip.length) {
				if (loop) {
					time = (time % clip.length + clip.length) % clip.length;
				} else {
					isPlaying = false;
					time = 0;
				}
			}
		}
	}

	/// <summary>
	/// The device is a plain stand-in: it records the WAV file named by the setting MIC_WAV over and
	/// over, or silence when it is unset, as frames pass.
	/// </summary>
	public static class Microphone {
		static AudioClip clip;
		static float[] input;
		static int position, read;
		static bool loop;
		static double owed;

		public static AudioClip Start (string deviceName, bool loop, int lengthSec, int frequency)
		{
			string wav = Environment.GetEnvironmentVariable ("MIC_WAV");
			AudioClip source = wav == null ? AudioClip.Create ("", 1, 1, frequency, false) : AudioClip.Decode (File.ReadAllBytes (wav), AudioType.WAV, "");
			input = Enumerable.Range (0, source.samples).Select (i => source.data [i * source.channels]).ToArray ();
			clip = AudioClip.Create ("Microphone", lengthSec * frequency, 1, frequency, false);
			Microphone.loop = loop;
			position = read = 0;
			owed = 0;
			return clip;
		}

		public static int GetPosition (string deviceName)
		{
			return position;
		}

		public static void End (string deviceName)
		{
			clip = null;
		}

		internal static void Record ()
		{
			if (clip == null) {
				return;
			}
			for (owed += Time.deltaTime * clip.frequency; owed >= 1; owed--) {
				if (position == clip.samples) {
					if (!loop) {
						End (null);
						return;
					}
					position = 0;
				}
				clip.data [position++] = input [read++ % input.Length];
			}
		}
	}

	/// <summary>
	/// file:// URLs are read at once; http(s) is fetched with HttpClient, which honours http_proxy.
	/// </summary>
	public class WWW {
		string url;
		Task<byte[]> download;

		public WWW (string url)
		{
			this.url = url;
			download = url.StartsWith ("file://") ? Task.FromResult (File.ReadAllBytes (url.Substring (7))) : new HttpClient ().GetByteArrayAsync (url);
		}

		public bool isDone { get { return download.IsCompleted; } }

		public AudioClip GetAudioClip (bool threeD, bool stream)
		{
			return GetAudioClip (threeD, stream, url.EndsWith (".mp3", StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG : AudioType.WAV);
		}

		public AudioClip GetAudioClip (bool threeD, bool stream, AudioType audioType)
		{
			// Blocks until the download ends and throws if it failed; Unity's WWW reports a
			// failure through an error property that this stub lacks.
			return AudioClip.Decode (download.Result, audioType, Path.GetFileNameWithoutExtension (url));
		}
	}

	/// <summary>
	/// The host's part of the engine: a scene load, frames, key presses and application messages.
	/// </summary>
	public static class Engine {
		internal static List<Component> components = new List<Component> ();
		internal static List<IEnumerator> routines = new List<IEnumerator> ();
		internal static List<GameObject> doomed = new List<GameObject> ();
		static DateTime last = DateTime.Now;
		static double owed;

		public static void Reset ()
		{
			components.Clear ();
			routines.Clear ();
			doomed.Clear ();
			Microphone.End (null);
			last = DateTime.Now;
		}

		/// <summary>
		/// Start once before the first Update, Update, coroutines, the microphone, then the mixed
		/// output to OnAudioFilterRead; destroyed objects go at the end.
		/// </summary>
		public static void Frame ()
		{
			Time.deltaTime = (float)(DateTime.Now - last).TotalSeconds;
			last = DateTime.Now;
			foreach (MonoBehaviour script in Live<MonoBehaviour> ().Where (s => !s.started)) {
				script.started = true;
				if (Call (script, "Start") is IEnumerator routine) {
					script.StartCoroutine (routine);
				}
			}
			Send ("Update");
			foreach (IEnumerator routine in routines.ToArray ()) {
				// Only an unfinished WWW holds a coroutine back; any other yielded value resumes
				// it on the next frame, where Unity also waits on its other yield instructions.
				if (!(routine.Current is WWW www && !www.isDone) && !Resume (routine)) {
					routines.Remove (routine);
				}
			}
			Microphone.Record ();
			int rate = AudioSettings.config.sampleRate;
			owed += Time.deltaTime * rate;
			var output = new float[(int)owed * 2];
			owed -= (int)owed;
			foreach (AudioSource source in Live<AudioSource> ().Where (s => s.isPlaying && s.clip)) {
				source.Mix (output, rate);
			}
			// Sent once a frame to every active script, with all of that frame's samples in two
			// channels. Unity calls OnAudioFilterRead on the audio thread, and only on scripts
			// beside an AudioSource or AudioListener.
			Send ("OnAudioFilterRead", output, 2);
			Input.key = null;
			foreach (GameObject gameObject in doomed) {
				gameObject.transform.SetParent (null);
				foreach (Component component in gameObject.transform.GetComponentsInChildren<Component> ().Concat (gameObject.components)) {
					component.destroyed = component.gameObject.destroyed = true;
					components.Remove (component);
				}
			}
			doomed.Clear ();
		}

		public static void Press (string key)
		{
			Input.key = key;
		}

		/// <summary>
		/// Calls the message on every active script that has it.
		/// </summary>
		public static void Send (string message, params object[] args)
		{
			foreach (MonoBehaviour script in Live<MonoBehaviour> ()) {
				Call (script, message, args);
			}
		}

		internal static void Wake (GameObject gameObject)
		{
			foreach (MonoBehaviour script in gameObject.transform.GetComponentsInChildren<MonoBehaviour> ().Where (s => !s.awake)) {
				script.awake = true;
				Call (script, "Awake");
			}
		}

		internal static bool Resume (IEnumerator routine)
		{
			try {
				return routine.MoveNext ();
			} catch (Exception e) {
				Debug.Log (e);
				return false;
			}
		}

		static T[] Live<T> ()
		{
			return components.Where (c => c.gameObject.activeInHierarchy).OfType<T> ().ToArray ();
		}

		static object Call (MonoBehaviour script, string message, params object[] args)
		{
			MethodInfo method = script.GetType ().GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			try {
				return method?.Invoke (script, args);
			} catch (TargetInvocationException e) {
				Debug.Log (e.InnerException);
				return null;
			}
		}
	}
}
