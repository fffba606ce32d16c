/*
 * Flips a selected flag on each Select call and shows the matching sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectButton : MonoBehaviour {
	public Sprite select, deselect;
	Image img;
	bool selected;
	// Use this for initialization
	void Start () {
		img = GetComponent<Image> ();
	}
	
	public void Select()
	{
		selected = !selected;
		img.sprite = selected ? select : deselect;
	}
}
