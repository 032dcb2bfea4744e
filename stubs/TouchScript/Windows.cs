// Stand-in for the TouchScript library's Windows touch input sources; this build reads no touches.
using UnityEngine;

namespace TouchScript.Windows
{
	public class Windows7TouchHandler : MonoBehaviour { }
	public class Windows8TouchHandler : MonoBehaviour { }
}
