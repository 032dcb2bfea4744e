/*
 * Captures the screen in a coroutine started by shareResultImage.
 */
using UnityEngine;
using System.Collections;

public class SocialHandler : MonoBehaviour
{

	public void shareResultImage(string caption, string mess) {
		Debug.Log ("Sharing image!");
		StartCoroutine (PostScreenShot (caption, mess));
	}


	private IEnumerator PostScreenShot(string caption, string content)
	{
		// Waiting for the end of the frame ensures rendering is done before ReadPixels copies the
		// full screen into an RGB24 texture, which is then destroyed.
		yield return new WaitForEndOfFrame();
	
		int width = Screen.width;
		int height = Screen.height;
		Texture2D tex = new Texture2D (width, height, TextureFormat.RGB24, false);
		tex.ReadPixels (new Rect(0,0,width,height), 0, 0);
		tex.Apply ();
		
		Destroy (tex);

	}





}
