/*
 * Manages the Bluetooth link to a peripheral and keeps its latest sensor reading in fidgetData,
 * which other scripts read through the static instance set in Awake. Scanning passes each reported
 * peripheral to AddPeripheral, which adds a connect button when the name contains the target name,
 * and a pressed button calls connectBluetooth. Once discovery has reported both the read and the
 * write characteristic of the service, Update waits one second and then subscribes to the read
 * characteristic. Each non-empty notification is parsed with ReadByteArray.fromBytes. Pause and
 * focus handlers drop and restore the link around app switches, and accessingAppleMusic keeps the
 * link up while the app is left for music access.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using System;
using TMPro;

public class BluetoothFidget : MonoBehaviour
{

	public bool isConnected = false;

	public static BluetoothFidget instance;
	
	/// <summary>
	/// Template whose **** placeholder FullUUID replaces with a short id.
	/// </summary>
	string _FullUID = "0000****-0000-1000-8000-00805f9b34fb";
	string _serviceUUID = "78adb061-470e-405d-a44d-817e559c8839";
	string _readCharacteristicUUID = "e779f296-27f6-461b-8f96-6b0c3804bfc3";
	string _writeCharacteristicUUID = "571426e2-59e7-4690-b752-b194e119ff18";
	string _connectedID;
	Dictionary<string, string> _peripheralList;

	/// <summary>
	/// Set by the discovery callback; Update acts only when this and _writeFound are both set.
	/// </summary>
	bool _readFound = false;


	bool _writeFound = false;

	/// <summary>
	/// Seconds left before subscribing; 0 means no subscription is pending.
	/// </summary>
	float _subscribingTimeout=0f;
	
	public GameObject buttonPrefab;
	public Transform buttonHolder;
	public Transform buttonPanel;
	string deviceToConnectTo = "Vellara CTRL";
	public bool accessingAppleMusic;
	public Image connectionDot;

	public TextMeshProUGUI fidgetText;

	[HideInInspector]
	public VellaraData fidgetData;

	public string peripheralName;
	
	void Awake ()
	{
		instance = this;
	}
	// Use this for initialization
	void Start ()
	{
		// In debug mode Bluetooth is never initialized and the button panel is left as it is.
		if (!MusicPlayer.instance.debug) {
			buttonPanel.gameObject.SetActive (true);
			BluetoothLEHardwareInterface.Initialize (true, false, () => {
			}, (error) => {
			});
		}

	}
	
	// Update is called once per frame
	void Update () {
		// Space adds a matching peripheral by hand, so a connect button appears without hardware;
		// later presses reuse the same address and add nothing.
		if(Input.GetKeyDown(KeyCode.Space))
		{
			AddPeripheral ("Vellara CTRL", "stuff");
		}
		// Both flags are cleared here, so each discovered pair starts the countdown only once.
		if (_readFound && _writeFound)
		{
			_readFound = false;
			_writeFound = false;
			
			_subscribingTimeout = 1f;
		}

		if (_subscribingTimeout > 0f)
		{
			_subscribingTimeout -= Time.deltaTime;
			if (_subscribingTimeout <= 0f)
			{
				_subscribingTimeout = 0f;				
				BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress (_connectedID, _serviceUUID, _readCharacteristicUUID, (deviceAddress, notification) => {
				}, (deviceAddress, characteristic, data) => {
					// Notifications from any other address are ignored.
					if (deviceAddress.CompareTo(_connectedID) == 0)
					{
						// An empty payload leaves the previous reading in place.
						if(data.Length == 0)
						{
							return;
						}
						fidgetData = ReadByteArray.fromBytes(data);
						
					}
				});
			}
		}
	
		
	}


	void receiveText(string s)
	{
	}
	
	void sendDataBluetooth (string sData)
	{
		// An empty string sends nothing.
		if(sData.Length > 0)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(sData);
			if(data.Length>0) {
				sendBytesBluetooth(data);
			}
		}
	}
	
	void sendBytesBluetooth(byte[] data)
	{
		BluetoothLEHardwareInterface.Log(string.Format("data length: {0} uuid {1}", data.Length.ToString(), _writeCharacteristicUUID));
		BluetoothLEHardwareInterface.WriteCharacteristic(_connectedID, _serviceUUID, _writeCharacteristicUUID, data, data.Length, true, (characteristicUUID) => {
			BluetoothLEHardwareInterface.Log ("Write succeeded");
		});
	}
	
	public void StartScan ()
	{
		Debug.Log ("start scan");
		BluetoothLEHardwareInterface.ScanForPeripheralsWithServices (null, (address, name) => {
			AddPeripheral(name, address);
		}, (address, name, rssi, advertisingInfo) => {
		}, false, true, 0xFF);
	}
	public void StopScan ()
	{
		BluetoothLEHardwareInterface.StopScan ();
	}
	void AddPeripheral(string name, string address)
	{
		Debug.Log ("found something: " + name + " "+ address);
		// Keyed by address, so a peripheral that is reported again is skipped, even under a new
		// name.
		if (_peripheralList == null) _peripheralList = new Dictionary<string, string>();
		if (_peripheralList.ContainsKey (address) == false) {
			_peripheralList[address] = name;
			// Trimmed, case-insensitive substring match; a name that merely contains the target
			// also gets a button.
			if(name.Trim().ToLower().Contains(deviceToConnectTo.Trim().ToLower())) {
				Debug.Log ("found a vellara");
				GameObject bluetoothButton = 	Instantiate(buttonPrefab ,buttonHolder);
				bluetoothButton.GetComponent<BluetoothConnectButton>().Init(name, address);
			}
		}
	}

	public void connectBluetooth(string addr)
	{
		Debug.Log ("connecting" + addr);
		//turn off buttons
		buttonPanel.gameObject.SetActive (false);
		//turn the dot green
		connectionDot.color  = Color.green;
		// peripheralName holds the address that the pause, focus and disconnect handlers reuse;
		// the panel hides and the dot turns green before any characteristic is found.
		peripheralName = addr;
		BluetoothLEHardwareInterface.ConnectToPeripheral(addr, (address) => {
		}, (address, serviceUUID) => {
		}, (address, serviceUUID, characteristicUUID) => {
			
			// Only characteristics of the expected service count; each one found marks the link
			// connected and stops scanning.
			if (IsEqual(serviceUUID, _serviceUUID)) {
				_connectedID = address;
				isConnected = true;
				if (IsEqual(characteristicUUID, _readCharacteristicUUID)) {
					_readFound = true;
				}
				if (IsEqual(characteristicUUID, _writeCharacteristicUUID)) {
					_writeFound = true;	
				}
				
				BluetoothLEHardwareInterface.StopScan();
			}
		}, (address)=>{
			// A disconnect from the peripheral's side resets the status display.
			isConnected = false;
			connectionDot.color = Color.red;
			fidgetText.text = "Disconnected";
		});
	}
	void sendData()
	{
	}

	string FullUUID (string uuid)
	{
		return _FullUID.Replace ("****", uuid);
	}

	bool IsEqual(string uuid1, string uuid2)
	{
		// Uppercasing both sides makes the comparison case-insensitive.
		if (uuid1.ToUpper().CompareTo(uuid2.ToUpper()) == 0) {
			return (true);
		}

		return (false);
	}

	public void DisconnectBluetooth()
	{
		// Only a live link is disconnected, but the panel always reopens and scanning restarts.
		if (isConnected) {
			BluetoothLEHardwareInterface.DisconnectPeripheral(peripheralName, (address) => {
				isConnected = false;
				connectionDot.color = Color.red;
				fidgetText.text = "Disconnected";
			});

		}
		buttonPanel.gameObject.SetActive (true);
		StartScan ();
		
	}
	void OnApplicationPause(bool pauseStatus)
	{
		// Before the first connect there is nothing to suspend or resume.
		if (peripheralName == null) {
			return;
		}
		// Leaving the app drops the link unless music access is in progress.
		if (pauseStatus && !accessingAppleMusic) {
			BluetoothLEHardwareInterface.DisconnectPeripheral(peripheralName, (address) => {
				isConnected = false;
			});
		} else if (!pauseStatus) {
			// Coming back from music access only clears the flag, because the link was kept.
			if(accessingAppleMusic)
			{
				accessingAppleMusic = false;
			}else
			{
				connectBluetooth(peripheralName);
			}
		}
	}
	void OnApplicationFocus (bool hasFocus)
	{
		// The pause handler reconnects on resume, so focus reconnects only a link that is down.
		if (peripheralName != null && hasFocus && !accessingAppleMusic && !isConnected) {
			connectBluetooth (peripheralName);
		} else if(hasFocus && accessingAppleMusic) {
			// Focus returning from music access clears the flag without reconnecting.
			accessingAppleMusic = false;
		}
	}
	}
