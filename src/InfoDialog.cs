/*
 * Shows a simple message box. showDialog writes the title and content and activates the object.
 * hideDialog deactivates it and raises InfoDialogClickEvent, so listeners learn the dialog was
 * dismissed.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class InfoDialog : MonoBehaviour
{

    // 標題
    [SerializeField] Transform title;
    // 內容
    [SerializeField] Transform content;
    // 按钮
    [SerializeField] Transform btn;

    private Text titleText;
    private Text contentText;
    private Button closeBtn;

    public event System.EventHandler<InfoDialogEventArgs> InfoDialogClickEvent;


    // Use this for initialization
    void Start()
    {
        this.titleText = title.GetComponent<Text>();
        this.contentText = content.GetComponent<Text>();
        this.closeBtn = btn.GetComponent<Button>();

    }

    public void showDialog(string dialogTitle, string dialogContent)
    {

        // The Text components are looked up here instead of read from the fields Start fills.
        // Start does not run while the object is inactive, so this lets the first showDialog work
        // before Start.
        this.title.GetComponent<Text>().text = dialogTitle;
        this.content.GetComponent<Text>().text = dialogContent;

        this.gameObject.SetActive(true);
    }

    public void hideDialog(){
        this.gameObject.SetActive(false);

        // The null check skips raising the event when nothing is subscribed. Handlers receive null
        // event args.
        if (this.InfoDialogClickEvent != null)
        {
            InfoDialogClickEvent(this, null);
        }
        
    }

    public class InfoDialogEventArgs : System.EventArgs
    {
    }
}
