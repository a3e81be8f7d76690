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

    /// <summary>
    /// The reference is 1920x1080 (ratio 1.78). Narrower screens, such as 4:3 (1.33), match width
    /// (0). Equal or wider screens match height (1). This needs a CanvasScaler on the same object.
    /// </summary>
    private void ScaleCanvas() {
        float currentWidth = 1920f;
        float currentHeigth = 1080f;
        float standarWidth = 0;
        float standarHeigth = 0;
        float radio = 0;
        standarWidth = Screen.width;
        standarHeigth = Screen.height;
        float crr = currentWidth / currentHeigth;
        float srr = standarWidth / standarHeigth;
        if (srr < crr) {
            radio = crr / srr;
        }
        CanvasScaler cs = transform.GetComponent<CanvasScaler>();


        if (radio == 0) {
            cs.matchWidthOrHeight = 1;
        } else {
            cs.matchWidthOrHeight = 0;
        }
    }
    
}
