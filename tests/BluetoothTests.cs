/*
 * Writes a devices file and a spin.txt packets file, points BLE_DEVICES at the devices file,
 * builds a scene and drives it with the console's commands. The tests then check the spinner's
 * decoding, the device list, the connection display, the track pitch and reconnecting on resume.
 * Packets are appended to spin.txt while frames run, and a subscribed device receives one line per
 * frame, so waits and Until give the packets time to arrive.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The spinner's jobs, through the scene and the plug-in stand-in's devices file.
/// </summary>
public class BluetoothTests : SceneTests {
	/// <summary>
	/// The fields are address, name, service, two characteristics and packets file. The spaces
	/// around the name are trimmed when the file is read, which is why the fidget text is expected
	/// to read vellara CTRL.
	/// </summary>
	const string Spinner = "AA:01| vellara CTRL |78adb061-470e-405d-a44d-817e559c8839|e779f296-27f6-461b-8f96-6b0c3804bfc3,571426e2-59e7-4690-b752-b194e119ff18|spin.txt";

	/// <summary>
	/// A 32-byte packet with the revolution count in bytes 0 to 3 and the Z gyro in bytes 24 to 27,
	/// in BitConverter's byte order.
	/// </summary>
	static byte[] Packet (int gyroZ, uint revolutions = 0)
	{
		var packet = new byte[32];
		BitConverter.GetBytes (revolutions).CopyTo (packet, 0);
		BitConverter.GetBytes (gyroZ).CopyTo (packet, 24);
		return packet;
	}

	static void Spin (params string[] packets)
	{
		File.AppendAllLines ("spin.txt", packets);
	}

	void Connect (params string[] devices)
	{
		File.WriteAllLines ("devices.txt", devices);
		Environment.SetEnvironmentVariable ("BLE_DEVICES", "devices.txt");
		// Creates spin.txt when it is missing without dropping packets already queued with Spin.
		File.AppendAllText ("spin.txt", "");
		scene = new Scene (false);
		scene.Run ("scan");
		scene.Run ("connect 0");
	}

	BluetoothFidget Fidget { get { return BluetoothFidget.instance; } }

	[Fact]
	public void PacketsDecodeThroughTheGyroOrTheRevolutionCount ()
	{
		byte[] packet = Packet (720000);
		BitConverter.GetBytes (1000).CopyTo (packet, 12);
		VellaraData data = ReadByteArray.fromBytes (packet);
		Assert.Equal (120u, data.RPMCount);
		Assert.Equal (1, data.spinDirection);
		Assert.Equal ("facingDown", data.orientation);
		Assert.Equal (0, ReadByteArray.fromBytes (Packet (9999)).spinDirection);
		// Fast spins count revolutions; the first reading only stores the count.
		Assert.Equal (0u, ReadByteArray.fromBytes (Packet (-3000000, 10)).RPMCount);
		// Revolutions go from 10 to 110 over about a second, which is 100 a second or about 6000 a
		// minute; the range allows for the time the calls take.
		Thread.Sleep (1000);
		data = ReadByteArray.fromBytes (Packet (-3000000, 110));
		Assert.InRange (data.RPMCount, 4800u, 6000u);
		Assert.Equal (-1, data.spinDirection);
		// Slowing into the gyro range and speeding up again starts the count afresh.
		ReadByteArray.fromBytes (Packet (600000));
		Assert.Equal (0u, ReadByteArray.fromBytes (Packet (-3000000, 300)).RPMCount);
	}

	[Fact]
	public void ScanListsEachMatchingDeviceOnce ()
	{
		File.WriteAllLines ("devices.txt", new[] { "# in range", Spinner, "", "BB:02|Heart Rate|180d|2a37|other.txt" });
		Environment.SetEnvironmentVariable ("BLE_DEVICES", "devices.txt");
		scene = new Scene (false);
		scene.Run ("scan");
		Assert.Equal ("Stop Scan", scene.scanButton.title.text);
		// Several frames of scan callbacks report the same device, yet only one button must
		// result, and the Heart Rate device must not appear.
		scene.Run ("wait 0.2");
		Assert.Equal ("AA:01", Assert.Single (scene.canvas.transform.GetComponentsInChildren<BluetoothConnectButton> ()).address);
		scene.Run ("scan");
		Assert.Equal ("Start Scan", scene.scanButton.title.text);
		scene.Run ("key space");
		Assert.Equal ("stuff", scene.Pick<BluetoothConnectButton> (1).address);
	}

	[Fact]
	public void ConnectingSubscribesAfterASecondAndDecodesPackets ()
	{
		Spin (Convert.ToHexString (Packet (600000)), "");
		Connect (Spinner);
		Assert.Equal ("vellara CTRL", Fidget.fidgetText.text);
		Assert.False (Fidget.buttonPanel.gameObject.activeSelf);
		Assert.Equal (Color.green, Fidget.connectionDot.color);
		// RPM is still 0 after 0.8 s but 100 after 1.3 s. The subscription waits about a second,
		// and a gyro of 600000 reads as 100 rpm, just as 720000 read as 120 above.
		scene.Run ("wait 0.8");
		Assert.Equal (0u, Fidget.fidgetData.RPMCount);
		scene.Run ("wait 0.5");
		Assert.Equal (100u, Fidget.fidgetData.RPMCount);
	}

	[Fact]
	public void SpinSetsThePitchAndReverseGoesUpTheList ()
	{
		Wav ("one.wav", 2f);
		Wav ("two.wav", 0.5f);
		Connect (Spinner);
		scene.Run ("wait 1.1");
		Open ("one.wav");
		Open ("two.wav");
		scene.Run ("play 1");
		Spin (Convert.ToHexString (Packet (600000)));
		Until (() => scene.player.audioSource.pitch == 0.5f);
		Spin (Convert.ToHexString (Packet (-600000)));
		Until (() => scene.player.audioSource.pitch == -0.5f);
		Until (() => scene.player.currentTitle.text == "two.wav");
		Assert.InRange (scene.player.audioSource.time, 0.3f, 0.4f);
		Spin (Convert.ToHexString (Packet (0)));
		Until (() => scene.player.audioSource.pitch == 0f);
		float time = scene.player.audioSource.time;
		scene.Run ("wait 0.2");
		Assert.Equal (time, scene.player.audioSource.time);
	}

	[Fact]
	public void DisconnectShowsItAndResumeReconnects ()
	{
		Connect (Spinner);
		// Added before the disconnect, so the device list shown afterwards gains CC:03 as its
		// second button.
		File.AppendAllLines ("devices.txt", new[] { Spinner.Replace ("AA:01", "CC:03") });
		scene.Run ("disconnect");
		Assert.Equal ("Disconnected", Fidget.fidgetText.text);
		Assert.Equal (Color.red, Fidget.connectionDot.color);
		Assert.True (Fidget.buttonPanel.gameObject.activeSelf);
		scene.Run ("wait 0.1");
		Assert.Equal ("CC:03", scene.Pick<BluetoothConnectButton> (1).address);
		scene.Run ("connect 1");
		scene.Run ("pause");
		Assert.False (Fidget.isConnected);
		// Console output is captured from here to count the connect attempts that the resumes log.
		var output = new StringWriter ();
		Console.SetOut (output);
		scene.Run ("resume");
		Assert.True (Fidget.isConnected);
		Assert.Equal ("CC:03", Fidget.peripheralName);
		// A trip to the music library keeps the link, and no resume connects twice.
		Fidget.accessingAppleMusic = true;
		scene.Run ("pause");
		scene.Run ("resume");
		Assert.Single (Regex.Matches (output.ToString (), "connecting"));
	}
}
