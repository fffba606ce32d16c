/*
 * A list button for one discovered peripheral: Init stores and shows its name, and Connect puts
 * that name on the shared label and connects to its address.
 */
using UnityEngine;
using TMPro;

public class BluetoothConnectButton : MonoBehaviour {
	public string address;
	public string idName;
	public TextMeshProUGUI idText;
	// Use this for initialization
	void Start () {
	
	}

	public void Init(string idName, string address)
	{
		this.address = address;
		this.idName = idName;
		idText.text = idName;
	}
	
	public void Connect()
	{
		
		Debug.Log(address);
		BluetoothFidget.instance.fidgetText.text = idName;
		BluetoothFidget.instance.connectBluetooth (address);
	}
}
