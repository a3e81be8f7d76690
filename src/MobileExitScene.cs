/*
 * On start, forces full screen and, half a second later, calls a native exit hook, but only in an
 * iPhone player. loadNext and loadSingleScene switch scenes asynchronously by build index.
 */
using UnityEngine;
using System.Runtime.InteropServices;
using System.Collections;
using UnityEngine.SceneManagement;
using System;


public class MobileExitScene : MonoBehaviour
{

	[DllImport("__Internal")]  
	private static extern void _iosExit();

	[DllImport("__Internal")]  
	private static extern void _iosEntry2();

	void Start ()
	{
		Screen.fullScreen = true;
		StartCoroutine(mobileExit());
	}
		
	public void loadNext ()
	{
		string[] sArgs = Environment.GetCommandLineArgs();
		int sceneIndex = 2;

		try
		{
			if (Application.isMobilePlatform)
			{
				_iosEntry2();
			}else
			{
				int argIndex;
				// If the last command line argument is a number, it picks the scene, so "game 5"
				// loads 5. Otherwise the default 2 stays.
				if (sArgs.Length > 1 && int.TryParse(sArgs[sArgs.Length-1], out argIndex))
				{
					sceneIndex = argIndex;
				}
				SceneManager.LoadSceneAsync (sceneIndex);
			}
		} catch (Exception)
		{

		}
	}

	IEnumerator mobileExit() {
		yield return new WaitForSeconds(0.5f);
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			_iosExit();
		}
	}

	public void loadSingleScene (string index) {
		SceneManager.LoadSceneAsync(Convert.ToInt32(index));
	}

}
