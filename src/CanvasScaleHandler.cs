/*
 * Selects whether the CanvasScaler matches width or height, based on how the screen's aspect ratio
 * compares with 1920x1080.
 */
using UnityEngine;
using UnityEngine.UI;

//UI界面缩放处理者
public class CanvasScaleHandler : MonoBehaviour {
    // Use this for initialization
    void Start() {
       ScaleCanvas();
    }

    // Update is called once per frame
    void Update() {
        
    }

    private void ScaleCanvas() {
        float referenceWidth = 1920f;
        float referenceHeight = 1080f;
        float screenWidth = 0;
        float screenHeight = 0;
        float scaleRatio = 0;
        screenWidth = Screen.width;
        screenHeight = Screen.height;
        float referenceRatio = referenceWidth / referenceHeight;
        float screenRatio = screenWidth / screenHeight;
        // A screen narrower than 16:9 gets a nonzero ratio. For example, 4:3 gives 1.333 < 1.778,
        // so the scaler matches width; 21:9 leaves the ratio at 0, so it matches height.
        if (screenRatio < referenceRatio) {
            scaleRatio = referenceRatio / screenRatio;
        }
        // A CanvasScaler must sit on the same object; otherwise cs is null and the next assignment
        // throws.
        CanvasScaler cs = transform.GetComponent<CanvasScaler>();


        if (scaleRatio == 0) {
            cs.matchWidthOrHeight = 1;
        } else {
            cs.matchWidthOrHeight = 0;
        }
    }
    
}
