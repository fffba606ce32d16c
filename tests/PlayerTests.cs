/*
 * Runs a Scene through its text commands ("files", "open N", "play N", "loop", "record", "wait"
 * and others) inside a fresh temporary working folder, then checks the UI objects and audio state
 * that result. SceneTests gives each test its own folder as the current directory and deletes it
 * afterwards. It also writes 8 kHz mono WAV files with a known sample pattern, polls in 0.02 s
 * waits, and opens files by their title in the explorer listing. Tests change the current
 * directory, environment variables and HttpClient.DefaultProxy, which are all process-wide, so
 * parallel runs are disabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NAudio.Wave;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Each test runs through the scene and the commands of the start, in a fresh folder.
/// </summary>
public abstract class SceneTests : IDisposable {
	/// <summary>
	/// Evaluated for each test-class instance, so every test gets a new empty folder.
	/// </summary>
	protected string folder = Directory.CreateTempSubdirectory ().FullName;
	protected string mp3 = Path.Combine (AppContext.BaseDirectory, "data", "short.mp3");
	protected Scene scene;

	public SceneTests ()
	{
		Directory.SetCurrentDirectory (folder);
	}

	public void Dispose ()
	{
		Directory.SetCurrentDirectory (AppContext.BaseDirectory);
		Directory.Delete (folder, true);
	}

	protected TrackSelectButton[] Tracks { get { return scene.player.trackList.GetComponentsInChildren<TrackSelectButton> (); } }

	/// <summary>
	/// Repeats every 100 samples, rising in steps of 0.005: i=0 gives 0.005, i=99 gives 0.5, and
	/// i=100 gives 0.005 again. Because it is never zero, recorded data can be told apart from
	/// silence.
	/// </summary>
	protected static float Sample (int i)
	{
		return (i % 100 + 1) / 200f;
	}

	protected static string Wav (string path, float seconds)
	{
		// Writes seconds*8000 samples, so 0.3 s gives 2400 samples and 2.25 s gives 18000.
		using (var writer = new WaveFileWriter (path, new WaveFormat (8000, 16, 1))) {
			for (int i = 0; i < seconds * 8000; i++) {
				writer.WriteSample (Sample (i));
			}
		}
		return path;
	}

	/// <summary>
	/// Polls against a 10 s wall-clock limit and then asserts once more, so a timeout fails the
	/// test rather than passing silently.
	/// </summary>
	protected void Until (Func<bool> done)
	{
		for (DateTime end = DateTime.Now.AddSeconds (10); !done () && DateTime.Now < end;) {
			scene.Run ("wait 0.02");
		}
		Assert.True (done ());
	}

	protected void Open (string name)
	{
		// Success means the track count grew and the new track sits at the top. FindIndex returns
		// -1 if no button has that title.
		int count = Tracks.Length;
		scene.Run ("files");
		scene.Run ("open " + Array.FindIndex (scene.explorer.fileHolder.GetComponentsInChildren<FileButtonScript> (), b => b.title == name));
		Until (() => Tracks.Length > count && Tracks [0].title.text == name);
	}

}

public class PlayerTests : SceneTests {
	string[] Listing ()
	{
		return scene.explorer.fileHolder.GetComponentsInChildren<FileButtonScript> ().Select (b => b.title).ToArray ();
	}

	[Fact]
	public void FilesListFoldersFirstThenEachPatternInOrder ()
	{
		Directory.CreateDirectory ("sub/inner");
		File.WriteAllText ("b.wav", "");
		File.WriteAllText ("a.mp3", "");
		File.WriteAllText ("notes.txt", "");
		scene = new Scene (true);
		scene.Run ("files");
		// Folders come first and the text file is left out; "a.mp3" precedes "b.wav".
		Assert.Equal (new[] { "sub", "a.mp3", "b.wav" }, Listing ());
		Assert.Equal ("Folder", scene.explorer.fileHolder.GetComponentsInChildren<Image> () [0].sprite.name);
		scene.Run ("open 0");
		Assert.Equal (new[] { "inner" }, Listing ());
		scene.Run ("back");
		Assert.Equal (new[] { "sub", "a.mp3", "b.wav" }, Listing ());
		// Backs out to the root; one further "back" at the root must stay at "/".
		while (scene.explorer.currentPath != "/") {
			scene.Run ("back");
		}
		scene.Run ("back");
		Assert.Equal ("/", scene.explorer.pathText.text);
	}

	[Fact]
	public void OpenedFilesBecomeTracksAtTheTop ()
	{
		Wav ("tone.wav", 2.25f);
		File.Copy (mp3, "short.mp3");
		scene = new Scene (true);
		Open ("tone.wav");
		Open ("short.mp3");
		Assert.False (scene.explorePanel.activeSelf);
		Assert.Equal (new[] { "short.mp3", "tone.wav" }, Tracks.Select (t => t.track.trackTitle));
		Assert.Equal (new[] { "0:01", "0:02" }, Tracks.Select (t => t.time.text));
		Assert.Equal (" ", Tracks [0].track.trackArtist);
		scene.Run ("files");
		File.Delete ("tone.wav");
		// With short.mp3 at index 0, index 1 is tone.wav, which is now deleted, so no track is
		// added.
		scene.Run ("open 1");
		scene.Run ("wait 0.1");
		Assert.Equal (2, Tracks.Length);
	}

	[Fact]
	public void PlayingHighlightsTheRowAndMovesDownTheListAtTheEnd ()
	{
		Wav ("one.wav", 0.3f);
		Wav ("two.wav", 0.3f);
		scene = new Scene (true);
		Open ("one.wav");
		Open ("two.wav");
		// Index 0 is two.wav, because the newest track is placed at the top.
		scene.Run ("play 0");
		Assert.Equal (Color.white, Tracks [0].title.color);
		Assert.NotEqual (Color.white, Tracks [1].title.color);
		Assert.Equal ("two.wav", scene.player.currentTitle.text);
		Assert.Equal (" ", scene.player.currentArtist.text);
		Assert.Equal (0.3f, scene.player.trackSlider.maxValue);
		Until (() => scene.player.trackSlider.value > 0.1f);
		// When two.wav ends, play moves down to one.wav, then wraps back to the top.
		Until (() => scene.player.currentTitle.text == "one.wav");
		Until (() => scene.player.currentTitle.text == "two.wav");
		// A file added while a track plays leaves the track below it next.
		Wav ("three.wav", 0.3f);
		// Loop is on only while three.wav opens, so two.wav stays current. Scrubbing to 0.15 s
		// then brings its end close, and the slider dropping below 0.1 marks the next track
		// starting.
		scene.Run ("loop");
		Open ("three.wav");
		scene.Run ("loop");
		scene.Run ("scrub 0.15");
		Until (() => scene.player.trackSlider.value < 0.1f);
		Assert.Equal ("one.wav", scene.player.currentTitle.text);
	}

	[Fact]
	public void LoopMuteScrubAndDelete ()
	{
		Wav ("one.wav", 0.5f);
		Wav ("two.wav", 0.5f);
		scene = new Scene (true);
		Open ("one.wav");
		Open ("two.wav");
		Open (Wav ("three.wav", 0.5f));
		scene.Run ("loop");
		Assert.Equal ("LoopOn", scene.loopButton.GetComponent<Image> ().sprite.name);
		scene.Run ("play 1");
		// Waits longer than the 0.5 s clip; with loop on, the same track is still playing.
		scene.Run ("wait 0.7");
		Assert.True (scene.player.audioSource.isPlaying);
		Assert.Equal ("two.wav", scene.player.currentTitle.text);
		scene.Run ("mute on");
		Assert.True (scene.player.audioSource.mute);
		// Deleting a track above the playing one leaves the track below it next.
		scene.Run ("delete 0");
		Assert.Equal (new[] { "two.wav", "one.wav" }, Tracks.Select (t => t.track.trackTitle));
		scene.Run ("loop");
		scene.Run ("scrub 0.15");
		Assert.InRange (scene.player.audioSource.time, 0.15f, 0.45f);
		Until (() => scene.player.trackSlider.value < 0.1f);
		Assert.Equal ("one.wav", scene.player.currentTitle.text);
	}

	[Fact]
	public void RecordingTheMicrophoneKeepsEverySample ()
	{
		// The 0.1 s microphone file holds 800 samples. The 0.2 s recording must repeat it exactly,
		// within a tolerance well above 16-bit rounding.
		Environment.SetEnvironmentVariable ("MIC_WAV", Wav ("mic.wav", 0.1f));
		scene = new Scene (true);
		scene.Run ("record mic");
		scene.Run ("wait 0.2");
		scene.Run ("record mic");
		Assert.Equal ("Recording 1", Tracks [0].track.trackTitle);
		AudioClip clip = Tracks [0].track.trackClip;
		var recorded = new float[clip.samples];
		clip.GetData (recorded, 0);
		Assert.True (recorded.Length > 800);
		Assert.DoesNotContain (Enumerable.Range (0, recorded.Length), i => Math.Abs (recorded [i] - Sample (i % 800)) > 0.001f);
	}

	[Fact]
	public void RecordingTheOutputWritesAWavThatBecomesATrack ()
	{
		Wav ("one.wav", 2f);
		scene = new Scene (true);
		Open ("one.wav");
		scene.Run ("play 0");
		scene.Run ("record out");
		scene.Run ("wait 0.2");
		// Samples past full scale are clipped, not lost.
		Engine.Send ("OnAudioFilterRead", new[] { 1.5f, -1.5f }, 2);
		scene.Run ("record out");
		byte[] file = File.ReadAllBytes ("recTest.wav");
		// These checks read a standard 44-byte WAV header: chunk size at byte 4, channels at 22,
		// sample rate at 24, bits at 34, data size at 40.
		Assert.Equal ("RIFF", Encoding.ASCII.GetString (file, 0, 4));
		Assert.Equal (file.Length - 8, BitConverter.ToInt32 (file, 4));
		Assert.Equal (2, BitConverter.ToInt16 (file, 22));
		Assert.Equal (44100, BitConverter.ToInt32 (file, 24));
		Assert.Equal (16, BitConverter.ToInt16 (file, 34));
		Assert.Equal (file.Length - 44, BitConverter.ToInt32 (file, 40));
		// Non-zero data shows that the playing track's output was captured.
		Assert.Contains (file.Skip (44), b => b != 0);
		Assert.Equal (new short[] { 32767, -32767 }, new[] { BitConverter.ToInt16 (file, file.Length - 4), BitConverter.ToInt16 (file, file.Length - 2) });
		Until (() => Tracks.Length == 2);
		Assert.Equal ("Recording 1", Tracks [0].track.trackTitle);
		Assert.Equal ("Me", Tracks [0].track.trackArtist);
	}

	[Fact]
	public void TheUrlSongIsFetchedAndPlayed ()
	{
		// Port 0 lets the OS choose a free port. The task answers one connection: it skips the
		// request headers up to the blank line, then returns the MP3 with a Content-Length.
		var server = new TcpListener (IPAddress.Loopback, 0);
		server.Start ();
		byte[] song = File.ReadAllBytes (mp3);
		Task.Run (() => {
			using (TcpClient client = server.AcceptTcpClient ()) {
				NetworkStream stream = client.GetStream ();
				var reader = new StreamReader (stream);
				while (reader.ReadLine () != "") {
				}
				stream.Write (Encoding.ASCII.GetBytes ("HTTP/1.1 200 OK\r\nContent-Length: " + song.Length + "\r\nConnection: close\r\n\r\n"));
				stream.Write (song);
			}
		});
		// Routes HttpClient requests through the local listener as a proxy, so any URL the loader
		// fetches is served by it.
		HttpClient.DefaultProxy = new WebProxy ("http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port);
		scene = new Scene (true);
		scene.Run ("url");
		AudioSource source = scene.urlLoader.GetComponent<AudioSource> ();
		Until (() => source.isPlaying);
		Assert.Equal ("A song 1", source.clip.name);
		// The served MP3 should decode to a clip of about one second.
		Assert.InRange (source.clip.length, 1f, 1.2f);
	}
}
