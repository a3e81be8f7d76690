/*
 * Holds one row of the TopRankControl2 leaderboard and fills its Text and Image fields in Awake,
 * so that callers can use them as soon as the row is created.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopRankItem2 : MonoBehaviour {

	public Transform rankIcon;

    public Transform rankText;

    public Transform nameObject;

    public Transform raceTimeText;

    public Transform bgObject;

    /// <summary>
    /// The device label's Transform is serialized for the Inspector but stays private; other code
    /// reaches the label through deviceText.
    /// </summary>
    [SerializeField]
    private Transform deviceTransform;

    [HideInInspector]
    public Text nameText;

    [HideInInspector]
    public Text raceTimeTextCmp;

    [HideInInspector]
    public Image rankIconCmp;

    [HideInInspector]
    public Text rankTextCmp;

    [HideInInspector]
    public Image backgroundImage;

    [HideInInspector]
    public Text deviceText;

    // Use this for initialization
    private void Awake () {
        // Awake runs when an active instance is created, so rows made with Instantiate are ready
        // before TopRankControl2 writes to them.
        popComps();
	}
	
	public void popComps()
    {
        nameText = nameObject.GetComponent<Text>();

        raceTimeTextCmp = raceTimeText.GetComponent<Text>();

        rankIconCmp = rankIcon.GetComponent<Image>();

        rankTextCmp = rankText.GetComponent<Text>();

        backgroundImage = bgObject.GetComponent<Image>();

        deviceText = deviceTransform.GetComponent<Text>();
    }
}
