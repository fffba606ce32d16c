// Stand-ins for Unity's UI package (UnityEngine.UI) and TextMesh Pro (TMPro): plain holders of what
// the scripts set.
using UnityEngine;

namespace UnityEngine.UI
{
	public class Slider : Component {
		public float value, maxValue;
	}

	public class Image : Component {
		public Sprite sprite;
		public Color color = Color.white;
	}
}

namespace TMPro
{
	public class TextMeshProUGUI : Component {
		public string text = "";
		public Color color = Color.white;
	}
}
