/*
 * Shows one player's nickname, grade and avatar in UI elements. popComps must run before setUser,
 * because setUser writes into the Text and Image components that popComps looks up from the three
 * assigned transforms. The avatar is then downloaded by a coroutine and becomes a sprite once it
 * arrives.
 */
using System.Collections;
using System.Collections.Generic;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

public class PlayerItem : MonoBehaviour
{
    public Transform nameObject;

    public Transform avatarObject;

    public Transform levelObject;

    [HideInInspector]
    public Text nameText;

    [HideInInspector]
    public Text levelText;

    [HideInInspector]
    public Image avatarImage;
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void popComps()
    {
        nameText = nameObject.GetComponent<Text>();
        avatarImage = avatarObject.GetComponent<Image>();
        levelText = levelObject.GetComponent<Text>();
    }

    public void setUser(User user)
    {
        nameText.text = user.nickname;
        // The grade is followed by the 段 character, so grade 3 shows as "3段".
        levelText.text = user.grade + "段";

        StartCoroutine(loadImage(user.headimg));
    }

    private IEnumerator loadImage(string url)
    {
        WWW www = new WWW(url);
        yield return www;
        if (www.isDone)
        {
            // The rect covers the whole downloaded texture, and the 0.5, 0.5 pivot centres the
            // sprite.
            Sprite tmpSprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
            avatarImage.sprite = tmpSprite;
        }
    }
}
