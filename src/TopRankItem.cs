/*
 * Holds references to the parts of one leaderboard row; popComps turns them into the Text and
 * Image components that TopRankControl writes to.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopRankItem : MonoBehaviour {

	public Transform rankIcon;

    public Transform rankText;

    public Transform coinText;

    public Transform nameObject;

    public Transform avatarObject;

    public Transform raceTimeText;

    /// <summary>
    /// These fields are filled at runtime by popComps, not set in the Inspector.
    /// </summary>
    [HideInInspector]
    public Text nameText;

    [HideInInspector]
    public Text coinTextCmp;

    [HideInInspector]
    public Image avatarImage;

    [HideInInspector]
    public Text raceTimeTextCmp;

    [HideInInspector]
    public Image rankIconCmp;

    [HideInInspector]
    public Text rankTextCmp;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

    /// <summary>
    /// Must be called before the component fields are used. The avatar and coin objects are
    /// optional and are looked up only if assigned; the other four Transforms must be assigned.
    /// </summary>
    public void popComps()
    {
        nameText = nameObject.GetComponent<Text>();
        
        if(avatarObject != null)
        {
            avatarImage = avatarObject.GetComponent<Image>();
        }

        if (coinText != null)
        {
            coinTextCmp = coinText.GetComponent<Text>();
        }

        raceTimeTextCmp = raceTimeText.GetComponent<Text>();

        rankIconCmp = rankIcon.GetComponent<Image>();

        rankTextCmp = rankText.GetComponent<Text>();
        
    }
}
