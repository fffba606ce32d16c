// The scene that the scripts expect, built as the Unity scene would hold it, and the taps that its
// buttons make; the start (Program.cs) and the tests use it. Building it runs Awake and the
// first frame. Sprites are blank placeholders.
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Scene {
	public GameObject canvas, explorePanel, urlLoader;
	public MusicPlayer player;
	public RecordAudio recorder;
	public FileExplorer explorer;
	public BluetoothScanButton scanButton;
	public SelectButton loopButton;
	public AudioScrubber scrubber;

	/// <summary>
	/// Order matters here. Every AddComponent on an active object runs that script's Awake at once,
	/// so any field wired after it is still unset during Awake. All wiring is done before
	/// Engine.Frame at the end runs each Start and the first Update.
	/// </summary>
	public Scene (bool debug)
	{
		// Clears an earlier scene's scripts, coroutines and pending destroys and stops the
		// microphone, so a second Scene built in one run does not leave the first one's scripts
		// receiving frames. It also restarts the clock that the first frame's deltaTime is
		// measured from.
		Engine.Reset ();
		GameObject playerObject = new GameObject ("Player");
		player = playerObject.AddComponent<MusicPlayer> ();
		player.audioSource = playerObject.AddComponent<AudioSource> ();
		player.debug = debug;
		// Start flips it, so the player begins without looping, as the loop button shows.
		player.loop = true;
		recorder = playerObject.AddComponent<RecordAudio> ();
		BluetoothFidget fidget = playerObject.AddComponent<BluetoothFidget> ();

		canvas = new GameObject ("Canvas");
		player.currentTitle = Text ("Title", canvas.transform, "");
		player.currentArtist = Text ("Artist", canvas.transform, "");
		player.currentTime = Text ("Time", canvas.transform, "0:00");
		player.trackBG = Add ("Background", canvas.transform).AddComponent<Image> ();
		GameObject slider = Add ("TrackSlider", canvas.transform);
		player.trackSlider = slider.AddComponent<Slider> ();
		scrubber = slider.AddComponent<AudioScrubber> ();
		scrubber.source = player.audioSource;
		player.trackList = Add ("TrackList", canvas.transform).transform;
		GameObject loop = Add ("LoopButton", canvas.transform);
		loop.AddComponent<Image> ().sprite = new Sprite { name = "LoopOff" };
		loopButton = loop.AddComponent<SelectButton> ();
		loopButton.select = new Sprite { name = "LoopOn" };
		// Deselect reuses the very sprite the image starts with, so deselecting shows LoopOff
		// again.
		loopButton.deselect = loop.GetComponent<Image> ().sprite;

		fidget.buttonPanel = Add ("DevicePanel", canvas.transform).transform;
		// Hidden before the scan button is added under it, so that script is not woken, and Pick
		// and Print skip the whole panel until it is shown.
		fidget.buttonPanel.gameObject.SetActive (false);
		scanButton = Add ("ScanButton", fidget.buttonPanel).AddComponent<BluetoothScanButton> ();
		scanButton.title = Text ("ScanLabel", scanButton.transform, "Start Scan");
		fidget.buttonHolder = Add ("DeviceList", fidget.buttonPanel).transform;
		fidget.connectionDot = Add ("ConnectionDot", canvas.transform).AddComponent<Image> ();
		fidget.connectionDot.color = Color.red;
		fidget.fidgetText = Text ("Spinner", canvas.transform, "");

		explorePanel = Add ("ExplorerPanel", canvas.transform);
		explorePanel.SetActive (false);
		explorer = canvas.AddComponent<FileExplorer> ();
		explorer.explorePanel = explorePanel.transform;
		explorer.fileTypes = new[] { "*.mp3", "*.wav" };
		explorer.pathText = Text ("Path", explorePanel.transform, "");
		explorer.fileHolder = Add ("FileList", explorePanel.transform).transform;
		Text ("BackButton", explorePanel.transform, "Back");

		urlLoader = new GameObject ("AudioURL");
		// Kept inactive and outside the canvas, so LoadAudioURL gets neither Awake nor Start until
		// the url command activates it.
		urlLoader.SetActive (false);
		urlLoader.AddComponent<LoadAudioURL> ()._audioSource = urlLoader.AddComponent<AudioSource> ();

		GameObject device = Prefab ("DeviceButton");
		device.AddComponent<BluetoothConnectButton> ().idText = Text ("DeviceName", device.transform, "");
		fidget.buttonPrefab = device;
		GameObject file = Prefab ("FileButton");
		FileButtonScript fileScript = file.AddComponent<FileButtonScript> ();
		fileScript.nameText = Text ("FileName", file.transform, "");
		fileScript.fileTypeIcon = Add ("FileIcon", file.transform).AddComponent<Image> ();
		fileScript.folderIcon = new Sprite { name = "Folder" };
		fileScript.fileIcon = new Sprite { name = "File" };
		explorer.fileButton = file;
		GameObject track = Prefab ("TrackButton");
		TrackSelectButton trackScript = track.AddComponent<TrackSelectButton> ();
		trackScript.title = Text ("TrackTitle", track.transform, "");
		trackScript.time = Text ("TrackLength", track.transform, "");
		// Grey, so Print shows the colour after each track's title and length.
		trackScript.title.color = trackScript.time.color = new Color (0.5f, 0.5f, 0.5f);
		player.trackButton = track;
		Engine.Frame ();
	}

	static GameObject Add (string name, Transform parent)
	{
		var gameObject = new GameObject (name);
		gameObject.transform.SetParent (parent);
		return gameObject;
	}

	static TextMeshProUGUI Text (string name, Transform parent, string text)
	{
		TextMeshProUGUI label = Add (name, parent).AddComponent<TextMeshProUGUI> ();
		label.text = text;
		return label;
	}

	/// <summary>
	/// Templates start inactive, so their scripts are never woken, started or sent messages; the
	/// copies that Instantiate makes are active.
	/// </summary>
	static GameObject Prefab (string name)
	{
		var prefab = new GameObject (name);
		prefab.SetActive (false);
		return prefab;
	}

	/// <summary>
	/// Runs one command, the tap that the scene's button would make, then a frame. N counts from 0
	/// in the list's order on screen.
	/// </summary>
	public void Run (string command)
	{
		// For example, "play 2" gives arg "2" and n 2, while "wait 0.5" or a missing argument
		// gives n 0. An empty line falls through to the help text.
		string[] words = command.Split (' ', StringSplitOptions.RemoveEmptyEntries);
		string arg = words.Length > 1 ? words [1] : "";
		int n = int.TryParse (arg, out int number) ? number : 0;
		switch (words.Length > 0 ? words [0] : "") {
		case "scan": scanButton.PressButton (); break;
		case "connect": Pick<BluetoothConnectButton> (n).Connect (); break;
		case "disconnect": BluetoothFidget.instance.DisconnectBluetooth (); break;
		case "key": Engine.Press (arg); break;
		// Focus is lost before the pause and regained after it, the reverse order from pausing.
		case "pause": Engine.Send ("OnApplicationFocus", false); Engine.Send ("OnApplicationPause", true); break;
		case "resume": Engine.Send ("OnApplicationPause", false); Engine.Send ("OnApplicationFocus", true); break;
		// The panel is shown first because Pick skips inactive objects, so open N finds file
		// buttons only while it is active.
		case "files": explorePanel.SetActive (true); explorer.Init (); break;
		case "open": Pick<FileButtonScript> (n).SelectButton (); break;
		case "back": explorer.BackButton (); break;
		case "play": Pick<TrackSelectButton> (n).SelectTrack (); break;
		case "delete": Pick<TrackSelectButton> (n).DeleteTrack (); break;
		case "loop": player.Loop (); loopButton.Select (); break;
		case "mute": player.Mute (arg == "on"); break;
		// A bad number throws before any frame runs; Program prints the message and goes on.
		case "scrub": player.trackSlider.value = float.Parse (arg); scrubber.Scrub (); break;
		case "record": recorder.Record (arg == "mic"); break;
		case "url": urlLoader.SetActive (true); break;
		case "wait":
			// Runs about one frame each 20 ms until the time is up, roughly 10 frames for wait
			// 0.2; the return skips the extra frame below.
			for (DateTime end = DateTime.Now.AddSeconds (float.Parse (arg)); DateTime.Now < end;) {
				Thread.Sleep (20);
				Engine.Frame ();
			}
			return;
		default: Console.WriteLine ("commands: scan, connect N, disconnect, key K, pause, resume, files, open N, back, play N, delete N, loop, mute on|off, scrub S, record mic|out, url, wait S"); return;
		}
		Engine.Frame ();
	}

	public T Pick<T> (int n)
	{
		// Searches depth first over active objects under the canvas, so a hidden panel's buttons
		// are not counted; an n past the end throws IndexOutOfRangeException.
		return canvas.transform.GetComponentsInChildren<T> () [n];
	}

	static string Tint (Color color)
	{
		return color.Equals (Color.white) ? "" : " " + color;
	}

	/// <summary>
	/// Every active text, image and slider of the canvas in hierarchy order (colours other than
	/// white shown), then the sound.
	/// </summary>
	public void Print ()
	{
		foreach (Component c in canvas.transform.GetComponentsInChildren<Component> ()) {
			// A component that is not text, image or slider gives null and is not printed.
			string shown = c is TextMeshProUGUI t ? "\"" + t.text + "\"" + Tint (t.color) : c is Image i ? (i.sprite ? i.sprite.name : "no sprite") + Tint (i.color) : c is Slider s ? s.value.ToString ("0.00") + " of " + s.maxValue.ToString ("0.00") : null;
			if (shown != null) {
				Console.WriteLine ("{0}: {1}", c.gameObject.name, shown);
			}
		}
		// The player object is an active root; the URL loader's sound appears only after the url
		// command activates it.
		foreach (AudioSource a in new[] { player.audioSource, urlLoader.GetComponent<AudioSource> () }) {
			if (a.gameObject.activeInHierarchy) {
				Console.WriteLine ("{0} audio: clip {1}, time {2:0.00}, pitch {3:0.00}, playing {4}, loop {5}, mute {6}", a.gameObject.name, a.clip ? a.clip.name : "none", a.time, a.pitch, a.isPlaying, a.loop, a.mute);
			}
		}
	}
}
