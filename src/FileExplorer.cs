/*
 * Lists one directory at a time as buttons in fileHolder, with folders first and then files
 * matching each pattern in fileTypes. Folder buttons call ListDirectories again and BackButton
 * moves to the parent, both through the static instance. The starting folder is /sdcard when it
 * exists, otherwise the process's current directory.
 */
using UnityEngine;
using System.IO;
using TMPro;

public class FileExplorer : MonoBehaviour {
	public TextMeshProUGUI pathText;
	public GameObject fileButton;
	public Transform fileHolder;
	public string[] fileTypes;

	public static FileExplorer instance;
	public string currentPath;
	public Transform explorePanel;
	void Awake ()
	{
		instance = this;
		string pathToReturn = Directory.GetCurrentDirectory ();
		if (Directory.Exists ("/sdcard")) {
			pathToReturn = "/sdcard";
		}
		currentPath = pathToReturn;
	}
	
	public void Init()
	{
		ListDirectories (currentPath);
	}
	public void ListDirectories(string path)
	{
		currentPath = path;
		pathText.text = path;
		//list folders
		for (int i = 0; i < fileHolder.childCount; i++) {
			// Destroy takes effect at the end of the frame, so the child count stays fixed while
			// this loop runs.
			Destroy (fileHolder.GetChild (i).gameObject);
		}
		foreach (var dir in Directory.GetDirectories(path)) {
			GameObject button =  Instantiate(fileButton , fileHolder);
			
			DirectoryInfo folder = new DirectoryInfo(dir);
			
			string folderName = folder.Name;
			
			button.GetComponent<FileButtonScript>().Init(true, dir, folderName);
		}
		// Patterns are applied in order, so a file that matches two patterns gets two buttons.
		foreach(string filetype in fileTypes)
		{
			foreach (var file in Directory.GetFiles(path, filetype))
			{
				GameObject button =  Instantiate(fileButton , fileHolder);
				string fileName = Path.GetFileName(file);
				button.GetComponent<FileButtonScript>().Init(false, file, fileName);
			}
		}
	}

	public void BackButton()
	{
		DirectoryInfo parent = Directory.GetParent (currentPath);
		// At a root there is no parent, and the listing stays where it is.
		if (parent != null) {
			ListDirectories (parent.FullName);
		}
	}
}
