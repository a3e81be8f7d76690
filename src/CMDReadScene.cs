/*
 * Picks a scene bundle name for the current platform, downloads that AssetBundle through Unity's
 * versioned cache, and loads the scene it contains. Android asks the current activity for the
 * name, and other non-iOS platforms read it from the command line. Names follow
 * "name.version.platform": LoadSceneFromServer splits the name, builds the URL and starts the
 * Download coroutine. Download swaps the static bundle reference and starts the async scene load.
 * Update mirrors download progress on one ring and spins a second ring while the loading UI is
 * visible.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening;
using ProgressBar;
using EasyRoads3D;
using cakeslice;
using SSAA;

public class CMDReadScene : MonoBehaviour {
    
    [DllImport("__Internal",EntryPoint = "_iosEntry")]
    static extern void _iosEntry();

    [DllImport("__Internal",EntryPoint = "_iosExit")]
    static extern void _iosExit();

 	private string sceneName;
 	[SerializeField]
 	private ProgressRadialBehaviour progressRadialBehaviour;
    private WWW sceneDownload;
    public string webHost = "203.0.113.10";

    [SerializeField]
    ProgressRadialBehaviour sceneLoadingRadialBehaviour;

    [SerializeField]
    Text sceneLoadingText;

 	/// <summary>
 	/// Static, so the reference survives scene changes; Download uses it to unload the previous
 	/// bundle once the next one has arrived.
 	/// </summary>
 	public static AssetBundle loadedAssetBundle;

 	void Start () {
    
        progressRadialBehaviour.Value = 0;
        Screen.fullScreen = true;     

        if(Application.platform == RuntimePlatform.Android) { 
            // android client
            loadFromAndroid();
        }else if(Application.platform == RuntimePlatform.IPhonePlayer){
            // ios client
            
        }else{
            // local test            
            LoadFromPC();
        }

        sceneLoadingRadialBehaviour.Value = 0;
	}

    void Update(){
        if(sceneDownload !=null){
            progressRadialBehaviour.Value = sceneDownload.progress * 100;
        }

        if(sceneLoadingRadialBehaviour.gameObject.activeSelf){
            // Wraps from 100 back to 0, so the ring cycles one step per frame for as long as it is
            // shown.
            if(sceneLoadingRadialBehaviour.Value == 100){
                sceneLoadingRadialBehaviour.Value = 0;
            }else{
                sceneLoadingRadialBehaviour.IncrementValue(1f);
            }
        }
    }

    public void LoadFromPC() {
        string[] arg = System.Environment.GetCommandLineArgs();
        
        try {
            string file = string.Empty;
            if(arg.Length > 1){
                // The last argument is taken as "name.version", so "city.3" becomes "city.3.pc".
                file = arg[arg.Length - 1];
            }
            
            // A malformed argument throws inside LoadSceneFromServer and is logged here, so
            // nothing loads.
            LoadSceneFromServer (file + ".pc");
        } catch (Exception e) {
            Debug.Log(e.Message);
        }
    }

   

    public void LoadSceneFromServer(string filename) {

        // Needs at least three dot-separated parts and a numeric second part. For example,
        // "city.3.pc" requests ".../scenes/city.pc.unity3d" with cache version 3.
        string[] parts = filename.Split(new char[]{'.'});
        sceneName = parts[0];
        int version = int.Parse(parts[1]);
        string platform = parts[2];

        // A URL and version already in the cache are served from it; a higher version downloads
        // the bundle again.
        StartCoroutine(Download("http://" + webHost + "/scenes/" + sceneName+ "."+platform+".unity3d", version));
    }

    public void loadSingleScene(string index){
        progressRadialBehaviour.Value = 0;

        sceneLoadingRadialBehaviour.gameObject.SetActive(false);
        sceneLoadingText.gameObject.SetActive(false);

        // The index must already include the version, for example "city.3", because ".ios"
        // supplies only the platform part.
        LoadSceneFromServer(index + ".ios");
    }
    ///direct load scene by index
    public void loadScene(string index){
        // Loads by build index, and Convert.ToInt32 throws on non-numeric text.
        SceneManager.LoadSceneAsync(Convert.ToInt32(index));         
    }

    private void loadFromAndroid() {
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
        // This local variable hides the field; LoadSceneFromServer sets the field. The Java method
        // must return the full "name.version.platform" string.
        string sceneName = jo.Call<string>("matchSceneName");
        Debug.Log("scenename: " + sceneName);
        LoadSceneFromServer(sceneName);
    }

    IEnumerator Download (string url, int version) {
        
        Debug.Log("url: " + url);
        // 下载
        sceneDownload = WWW.LoadFromCacheOrDownload(url, version);
        // Suspends the coroutine until the download finishes or fails.
        yield return sceneDownload;

        if (sceneDownload.error != null) {
            Debug.Log("下载失败");
        } else {
            // Takes the new bundle before unloading the old one; Unload(true) also destroys
            // objects loaded from the previous bundle.
            AssetBundle loadingAssetBundle = sceneDownload.assetBundle;
            if (loadedAssetBundle != null)
            {
                loadedAssetBundle.Unload(true);
            }
            loadedAssetBundle = loadingAssetBundle;

            // Loads by the name parsed in LoadSceneFromServer, so the bundle must contain a scene
            // with that name.
            SceneManager.LoadSceneAsync(sceneName);

            sceneLoadingRadialBehaviour.gameObject.SetActive(true);
            sceneLoadingText.gameObject.SetActive(true);
        }
        // Runs on both success and failure; clearing the field stops Update from reading progress.
        sceneDownload.Dispose();
        sceneDownload = null;
    }

    public void ExitGame(){
        // On iOS the native _iosExit is called instead of Application.Quit.
        if(Application.platform == RuntimePlatform.IPhonePlayer){
            _iosExit();
        }else{
            Application.Quit();
        }
        
       
    }
}
