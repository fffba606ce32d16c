/*
 * Each press alternates between starting and stopping the scan and relabels the button with the
 * next action.
 */
using UnityEngine;
using TMPro;

public class BluetoothScanButton : MonoBehaviour {
	public TextMeshProUGUI title;
	public bool start = true;
	
	public void PressButton()
	{
		if (start) {
			BluetoothFidget.instance.StartScan ();
			title.text = "Stop Scan";
			start = false;
		}
		else {
			BluetoothFidget.instance.StopScan ();
			title.text = "Start Scan";
			start = true;
		}
	}
}
