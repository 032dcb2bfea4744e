// Stand-in for the EZGUI-style UI library: panels shown and hidden, buttons with states and gamepad links,
// and sprite texts. Nothing is drawn; transitions happen at once.
using UnityEngine;

public class UIPanel : MonoBehaviour
{
	public GameObject buttonToHover;

	public void BringIn() { gameObject.SetActive(true); }
	public void Dismiss() { gameObject.SetActive(false); }
	public void DismissBack() { gameObject.SetActive(false); }
}

public class UIPanelManager
{
	public enum SHOW_MODE { TOP, RIGHT, ANIMATION }
}

public class GamepadCompass
{
	public GameObject nextUp, nextDown, nextLeft, nextRight;
}

public class UIButton : MonoBehaviour
{
	public enum CONTROL_STATE { NORMAL, DISABLED, HIDE }

	public CONTROL_STATE controlState;
	public GamepadCompass gamepadCompass = new GamepadCompass();

	/// <summary>A hidden button's object is inactive.</summary>
	public void SetControlState(CONTROL_STATE s)
	{
		controlState = s;
		gameObject.SetActive(s != CONTROL_STATE.HIDE);
	}
}

[RequireComponent(typeof(MeshRenderer))]
public class SpriteText : MonoBehaviour, ITextSource
{
	public string text = "";
	public Color color = Color.white;
	public float maxWidth;
	public float characterSize = 1;

	public string Text { get { return text; } set { text = value ?? ""; } }
	/// <summary>The text without colour tags.</summary>
	public string PlainText { get { return System.Text.RegularExpressions.Regex.Replace(text, @"\[#[0-9A-Fa-f]{6,8}\]", ""); } }
	public Color Color { set { color = value; } }

	/// <summary>
	/// Here every character is characterSize wide, times the x scale, so "abc" at size 2 and scale
	/// 1 measures 6; the library measures each character with its font.
	/// </summary>
	public float GetWidth(string s) { return s.Length * characterSize * transform.lossyScale.x; }

	public Vector3 GetInsertionPointPos(int charIndex)
	{
		return transform.position + new Vector3(GetWidth(PlainText.Substring(0, Mathf.Clamp(charIndex, 0, PlainText.Length))), 0, 0);
	}

	string ITextSource.Shown { get { return PlainText; } }
	float ITextSource.CharacterSize { get { return characterSize; } }
}

public class EZScreenPlacement : MonoBehaviour
{
	public void UpdateCamera() { }
}

public class UIManager
{
	static UIManager current = new UIManager();
	public static UIManager instance { get { return current; } }
	public bool blockInputHard;
}

public class UIGamepadManager
{
	static UIGamepadManager current = new UIGamepadManager();
	public static UIGamepadManager instance { get { return current; } }
	public void HoverFocusTo(GameObject target, bool playSound = true) { }
}
