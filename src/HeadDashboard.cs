/*
 * Shows live ride readouts on a head-up panel. Awake caches the Text components and the exit
 * button. A caller then pushes values through RefreshData, for slope, elapsed time and altitude,
 * and RefreshDistance. Heart, power, speed and cadence are not passed in; RefreshData reads them
 * from the GameDataManager singleton on each call.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class HeadDashboard : MonoBehaviour {
    //功率
    [SerializeField] GameObject powerGO;
    //心率
    [SerializeField] GameObject heartRateGO;
    //踏频
    [SerializeField] GameObject cadGO;
    //速度
    [SerializeField] GameObject speedGO;
    //海拔
    [SerializeField] GameObject altitudeGO;
    //坡度
    [SerializeField] GameObject slopeGO;
    //距离
    [SerializeField] GameObject distanceGO;
    //计时
    [SerializeField] GameObject timerGO;
    //退出按钮
    [SerializeField] GameObject exitBtnGO;

    private Text power;
    private Text heartRate;
    private Text cad;
    private Text speed;
    private Text altitude;
    private Text slope;
    private Text distance;
    private Text timer;

    [HideInInspector]
    public Button exitBtn;

    /// <summary>
    /// Output targets for Utils.CalculateTime, overwritten on each RefreshData call.
    /// </summary>
    private int hours, mins, seconds;

    /// <summary>
    /// Start repeats these same lookups, which yields the same components again.
    /// </summary>
    void Awake()
    {
        this.power = powerGO.GetComponent<Text>();
        this.heartRate = heartRateGO.GetComponent<Text>();
        this.cad = cadGO.GetComponent<Text>();
        this.speed = speedGO.GetComponent<Text>();
        this.altitude = altitudeGO.GetComponent<Text>();
        this.slope = slopeGO.GetComponent<Text>();
        this.timer = timerGO.GetComponent<Text>();
        this.distance = distanceGO.GetComponent<Text>();
        this.exitBtn = exitBtnGO.GetComponent<Button>();
    }

    // Use this for initialization
    void Start () {

        this.power = powerGO.GetComponent<Text>();
        this.heartRate = heartRateGO.GetComponent<Text>();
        this.cad = cadGO.GetComponent<Text>();
        this.speed = speedGO.GetComponent<Text>();
        this.altitude = altitudeGO.GetComponent<Text>();
        this.slope = slopeGO.GetComponent<Text>();
        this.timer = timerGO.GetComponent<Text>();
        this.distance = distanceGO.GetComponent<Text>();
        this.exitBtn = exitBtnGO.GetComponent<Button>();

    }
	
	// Update is called once per frame
	void Update () {

       
    }

    public void RefreshData(float slopeVal, float timeVal, float altitudeVal)
    {
        // Power, speed and cadence are rounded with Mathf.Round, so a power of 245.4 shows as
        // "245". Heart is appended as is.
        this.heartRate.text = string.Empty + GameDataManager.getInstance().Heart;
        // Slope is rounded to an int before formatting, so 3.6 becomes "4%".
        this.slope.text = string.Format("{0:0}%", Mathf.RoundToInt(slopeVal));
        this.power.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Power));
        this.speed.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Speed));
        this.cad.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Cadence));

        Utils.CalculateTime(timeVal, out hours, out mins, out seconds);
        // Each part is padded to two digits, so 1 h 5 min 9 s shows "01:05:09".
        this.timer.text = string.Format("{0:00}:{1:00}:{2:00}", hours, mins, seconds);

        this.altitude.text = string.Format("{0}", Mathf.Round(altitudeVal));

    }

    public void RefreshDistance(float distanceVal)
    {
        // distanceVal is divided by 1000, so 5230 shows "5.23km".
        this.distance.text = string.Format("{0:0.00}km",distanceVal/1000f);
    }
}
