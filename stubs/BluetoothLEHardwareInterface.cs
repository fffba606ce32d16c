// Stand-in for the Bluetooth LE plug-in (BluetoothLEHardwareInterface), written from its callers in
// src/: a simulated radio. The devices in range come from the file named by the setting BLE_DEVICES,
// one a line: address|name|service|characteristic,characteristic|packets file (relative to the
// devices file; blank lines and lines starting with # skipped). A subscribed device hands on the
// next line of its packets file (hex bytes) each frame, lines appended while it runs included.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class BluetoothLEHardwareInterface {
	static BluetoothDeviceScript receiver;

	public static void Initialize (bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
	{
		receiver = new GameObject ("BluetoothLEReceiver").AddComponent<BluetoothDeviceScript> ();
		action ();
	}

	public static void ScanForPeripheralsWithServices (string[] serviceUUIDs, Action<string, string> action, Action<string, string, int, byte[]> actionAdvertisingInfo, bool rssiOnly, bool clearPeripheralList, int recordType)
	{
		receiver.inRange = Devices ().Where (d => serviceUUIDs == null || serviceUUIDs.Length == 0 || serviceUUIDs.Contains (d [2], StringComparer.OrdinalIgnoreCase)).ToArray ();
		receiver.scanAction = action;
	}

	public static void StopScan ()
	{
		receiver.scanAction = null;
	}

	/// <summary>
	/// An address that is not listed gets no answer, like a device out of range.
	/// </summary>
	public static void ConnectToPeripheral (string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction)
	{
		string[] device = Devices ().FirstOrDefault (d => d [0] == name);
		if (device == null) {
			return;
		}
		receiver.connected [name] = device;
		connectAction?.Invoke (name);
		serviceAction?.Invoke (name, device [2]);
		foreach (string characteristic in device [3].Split (',')) {
			characteristicAction?.Invoke (name, device [2], characteristic.Trim ());
		}
	}

	public static void DisconnectPeripheral (string name, Action<string> action)
	{
		receiver.connected.Remove (name);
		receiver.subscriptions.Remove (name);
		action?.Invoke (name);
	}

	public static void SubscribeCharacteristicWithDeviceAddress (string name, string service, string characteristic, Action<string, string> notificationAction, Action<string, string, byte[]> action)
	{
		if (!receiver.connected.TryGetValue (name, out string[] device) || !device [3].Split (',').Select (c => c.Trim ()).Contains (characteristic, StringComparer.OrdinalIgnoreCase)) {
			return;
		}
		notificationAction?.Invoke (name, characteristic);
		receiver.subscriptions [name] = () => {
			string[] packets = File.ReadAllLines (device [4]);
			receiver.read.TryGetValue (name, out int next);
			if (next < packets.Length) {
				receiver.read [name] = next + 1;
				action (name, characteristic, Convert.FromHexString (packets [next].Replace (" ", "")));
			}
		};
	}

	public static void WriteCharacteristic (string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action)
	{
		action?.Invoke (characteristic);
	}

	public static void Log (string message)
	{
		Debug.Log (message);
	}

	static IEnumerable<string[]> Devices ()
	{
		string file = Environment.GetEnvironmentVariable ("BLE_DEVICES");
		if (file == null) {
			return new string[0][];
		}
		string folder = Path.GetDirectoryName (Path.GetFullPath (file));
		return File.ReadAllLines (file).Where (l => l.Trim ().Length > 0 && !l.Trim ().StartsWith ("#"))
			.Select (l => l.Split ('|').Select (f => f.Trim ()).ToArray ())
			.Select (d => new[] { d [0], d [1], d [2], d [3], Path.Combine (folder, d [4]) });
	}
}

/// <summary>
/// The plug-in's receiver object: each frame it reports the devices in range while scanning and
/// hands on each subscription's next packet.
/// </summary>
public class BluetoothDeviceScript : MonoBehaviour {
	internal string[][] inRange;
	internal Action<string, string> scanAction;
	internal Dictionary<string, string[]> connected = new Dictionary<string, string[]> ();
	internal Dictionary<string, Action> subscriptions = new Dictionary<string, Action> ();
	// Each device's place in its packets file, kept across subscriptions.
	internal Dictionary<string, int> read = new Dictionary<string, int> ();

	void Update ()
	{
		foreach (string[] device in scanAction == null ? new string[0][] : inRange) {
			scanAction (device [0], device [1]);
		}
		foreach (Action notify in subscriptions.Values.ToArray ()) {
			notify ();
		}
	}
}
