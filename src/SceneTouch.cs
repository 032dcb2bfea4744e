using UnityEngine;
using TouchScript.Windows;

/// <summary>
/// The scene's touch input sources: the mouse, the Windows 7 and Windows 8 touch handlers, and the
/// touch debugger shown with -touchDebugger.
/// </summary>
public class SceneTouch : MonoBehaviour
{
	public GameObject mouseInput;
	public Windows7TouchHandler win7touches;
	public Windows8TouchHandler win8touches;
	public GameObject touchDebugger;
}
