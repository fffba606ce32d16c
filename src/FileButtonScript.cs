/*
 * One entry in the file explorer: Init records whether it is a folder, its path and its title, and
 * picks the icon. SelectButton then lists the folder, or loads the file as a track through a
 * MusicPlayer coroutine that runs on this button.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class FileButtonScript : MonoBehaviour {
	public TextMeshProUGUI nameText;
	public bool isFolder;
	public string path;
	public string title;
	public Sprite folderIcon;
	public Sprite fileIcon;
	public Image fileTypeIcon;


	public void Init(bool isFolder, string path, string title)
	{
		this.isFolder = isFolder;
		this.path = path;
		this.title = title;
		nameText.text = title;
		if (isFolder) {
			fileTypeIcon.sprite = folderIcon;
		} else {
			fileTypeIcon.sprite = fileIcon;
		}
	}
	public void SelectButton()
	{
		if (isFolder) {
			FileExplorer.instance.ListDirectories (path);
		} else {
			StartCoroutine (MusicPlayer.instance.CreateTrackFromFile (path, title, " "));
		}
		
	}
	
}
