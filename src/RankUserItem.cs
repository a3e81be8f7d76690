using UnityEngine;
using UnityEngine.UI;
using EvdeDor.Entites;
using DataSerialization;
using XBase.Entity;
using UnityEngine.EventSystems;

public class RankUserItem : MonoBehaviour, IPointerClickHandler {

    /// <summary>
    /// Name
    /// </summary>
    public Transform nameObject;

    /// <summary>
    /// 公里数
    /// </summary>
    public Transform kmObject;

    /// <summary>
    /// 头像
    /// </summary>
    public Transform avatarObject;

    /// <summary>
    /// 背景图片
    /// </summary>
    public RectTransform bgObject;

    #region 组件


    /// <summary>
    /// 名称
    /// </summary>
    [HideInInspector]
    public Text nameText;
    /// <summary>
    /// 公里数
    /// </summary>
    [HideInInspector]
    public Text kmText;

    /// <summary>
    /// 头像
    /// </summary>
    [HideInInspector]
    public Image avatarImage;

    /// <summary>
    /// Image taken from bgObject by popComps.
    /// </summary>
    [HideInInspector]
    public Image backgroundImage;

    #endregion

    /// <summary>
    /// 本条的 用户对象
    /// </summary>
    public RankUser user;

    /// <summary>
    /// user this item for match scene user rank progress def
    /// RankUserItem.cs依赖MatchScene.cs
    /// </summary>
    public MatchScene scene;


	// Use this for initialization
	void Start () {
	}

    /// <summary>
    /// Must run before nameText, kmText, avatarImage or backgroundImage are used; addItem calls it
    /// right after instantiating the row.
    /// </summary>
    public void popComps() {

        nameText = nameObject.GetComponent<Text>();
        kmText = kmObject.GetComponent<Text>();
        avatarImage = avatarObject.GetComponent<Image>();
        backgroundImage = bgObject.GetComponent<Image>();
    }
	
	// Update is called once per frame
	void Update () {

	}

    /// <summary>
    /// Clicks reach the scene only when one was set; rows added for MatchTestScene have none.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (scene != null)
        {
            scene.ChangeOb(this, user);
        }
    }
}
