/*
 * Shows a rider's race results and rank list. Awake caches the Text, Button, rank list and chart
 * components from the serialized transforms, and gives each chart one fresh line series. Once a
 * caller passes a GamePlayer to fillGameResult, the dialog stores it, writes totals and averages,
 * and downsamples the recorded samples into the charts. FixedUpdate then calls fillGameResult
 * again with the stored player about once per second, so the panel keeps tracking it. fillRank and
 * ShowWeekRank both write the same rank text, and fillRank reads the stored player, so
 * fillGameResult must run first.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using EvdeDor.Entites;

/// <summary>
/// Nothing here fetches data itself; every value shown comes from the player, rank list or number
/// handed to its public methods.
/// </summary>
public class GameResultDialog : MonoBehaviour {

    //玩家名称
    [SerializeField] Transform usernameTransform;
    //排名
    [SerializeField] Transform rankTransform;
    //距离
    [SerializeField] Transform distanceTransform;
    //时间
    [SerializeField] Transform raceTimeTransform;
    //最高速度
    [SerializeField] Transform maxSpeedTransform;
    //平均速度
    [SerializeField] Transform avgSpeedTransform;
    //最高踏频
    [SerializeField] Transform maxCadTransform;
    //平均踏频
    [SerializeField] Transform avgCadTransform;
    //最高功率
    [SerializeField] Transform maxPowerTransform;
    //平均功率
    [SerializeField] Transform avgPowerTransform;
    //最高心率
    [SerializeField] Transform maxHeartRatingTransform;
    //平均心率
    [SerializeField] Transform avgHeartRatingTransform;

    //离开游戏 按钮
    [SerializeField] Transform exitBtnTransform;
    //重新开始
    [SerializeField] Transform restartGameTransform;
    //排名列表
    [SerializeField] Transform rankListTransform;

    //速度图表
    [SerializeField] Transform speedChartTransform;
    //踏频图表
    [SerializeField] Transform cadChartTransform;
    //功率图表
    [SerializeField] Transform powerChartTransform;
    //心率图表
    [SerializeField] Transform heartChartTransform;

    [SerializeField] Transform cancelTransform;

    /// <summary>
    /// These three buttons are public, but Awake overwrites them with the Button components found
    /// on cancelTransform, restartGameTransform and exitBtnTransform.
    /// </summary>
    public Button cancelBtn;
    public Button restartBtn;
    public Button exitBtn;


    private Text usernameText;
    private Text rankText;
    private Text raceTimeText;
    private Text distanceText;

    private Text maxSpeedText;
    private Text avgSpeedText;

    private Text maxCadText;
    private Text avgCadText;

    private Text maxPowerText;
    private Text avgPowerText;

    private Text maxHeartText;
    private Text avgHeartText;


    private TopRankControl rankController;

    /// <summary>
    /// The last non-null player passed to fillGameResult. FixedUpdate refreshes from it, and
    /// fillRank compares its user id against the list entries.
    /// </summary>
    private GamePlayer cPlayer;

    private WMG_Axis_Graph speedGraph;
    private WMG_Axis_Graph cadGraph;
    private WMG_Axis_Graph powerGraph;
    private WMG_Axis_Graph heartGraph;

    private WMG_Series speedSeries;
    private WMG_Series cadSeries;
    private WMG_Series powerSeries;
    private WMG_Series heartSeries;

    /// <summary>
    /// Seconds counted in FixedUpdate since the last periodic refresh.
    /// </summary>
    private float updatedTime = 0;

    /// <summary>
    /// Filled in Awake from titleTransform and left public so other scripts can set the heading.
    /// </summary>
    [HideInInspector]
    public Text titleText;
    [HideInInspector]
    public Text listTitleText;
    [SerializeField] Transform titleTransform;
    [SerializeField] Transform listTitleTransform;


    // Use this for initialization
    void Start () {
        
    }

    void Awake()
    {
        usernameText = usernameTransform.GetComponent<Text>();
        rankText = rankTransform.GetComponent<Text>();
        // The race time and distance Text components sit on the first child of their transforms,
        // not on the transforms themselves.
        raceTimeText = raceTimeTransform.GetChild(0).GetComponent<Text>();
        distanceText = distanceTransform.GetChild(0).GetComponent<Text>();
        maxSpeedText = maxSpeedTransform.GetComponent<Text>();
        avgSpeedText = avgSpeedTransform.GetComponent<Text>();
        maxCadText = maxCadTransform.GetComponent<Text>();
        avgCadText = avgCadTransform.GetComponent<Text>();
        maxPowerText = maxPowerTransform.GetComponent<Text>();
        avgPowerText = avgPowerTransform.GetComponent<Text>();
        maxHeartText = maxHeartRatingTransform.GetComponent<Text>();
        avgHeartText = avgHeartRatingTransform.GetComponent<Text>();

        titleText = titleTransform.GetComponent<Text>();
        listTitleText = listTitleTransform.GetComponent<Text>();

        cancelBtn = cancelTransform.GetComponent<Button>();
        restartBtn = restartGameTransform.GetComponent<Button>();
        exitBtn = exitBtnTransform.GetComponent<Button>();
        rankController = rankListTransform.GetComponent<TopRankControl>();

        speedGraph = speedChartTransform.GetComponent<WMG_Axis_Graph>();
        // Each chart gets the same setup. deleteSeries is called, and the series returned by
        // addSeries is kept for fillGameResult to fill. Points are hidden so only the line draws,
        // area shading is off, and the child named "Background" is deactivated. A chart without
        // that child makes Find return null, and Awake throws.
        speedGraph.deleteSeries();
        speedSeries = speedGraph.addSeries();
        speedSeries.hidePoints = true;
        speedSeries.lineColor = new Color(0.19607843f, 0.78039217f, 0.8980392f, 1f);
        speedSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        speedSeries.areaShadingColor = new Color(0.19607843f, 0.78039217f, 0.8980392f, 1f);
        GameObject background = speedChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        cadGraph = cadChartTransform.GetComponent<WMG_Axis_Graph>();
        cadGraph.deleteSeries();
        cadSeries = cadGraph.addSeries();
        cadSeries.hidePoints = true;
        cadSeries.lineColor = new Color(0.7882353f, 0.68235296f, 1f, 1f);
        cadSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        cadSeries.areaShadingColor = new Color(0.7882353f, 0.68235296f, 1f, 1f);
        background = cadChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        powerGraph = powerChartTransform.GetComponent<WMG_Axis_Graph>();
        powerGraph.deleteSeries();
        powerSeries = powerGraph.addSeries();
        powerSeries.hidePoints = true;
        powerSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        powerSeries.areaShadingColor = new Color(0.14901961f, 0.50980395f, 0.99215686f, 1f);
        background = powerChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        heartGraph = heartChartTransform.GetComponent<WMG_Axis_Graph>();
        heartGraph.deleteSeries();
        heartSeries = heartGraph.addSeries();
        heartSeries.hidePoints = true;
        heartSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        heartSeries.areaShadingColor = new Color(0.9137255f, 0.33333334f, 0.42745098f, 1f);
        background = heartChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        // Placeholders shown until fillGameResult or a rank method writes real values.
        usernameText.text = "N/A";
        rankText.text = "本次排名：<color=red>N/A</color>";
    }

    void FixedUpdate()
    {
        // Inside FixedUpdate, Time.deltaTime returns the fixed timestep. With a 0.02 s step, about
        // 51 steps pass before the total exceeds 1 and the dialog refreshes.
        this.updatedTime += Time.deltaTime;

        if (this.updatedTime > 1)
        {
            // Resetting to 0 discards the overshoot, so refreshes drift slightly later than once
            // per second.
            this.updatedTime = 0;

            // Until a player has been supplied, cPlayer is null and fillGameResult returns without
            // doing anything.
            this.fillGameResult(this.cPlayer);
        }
    }

    public void fillGameResult(GamePlayer player)
    {
        // A null player leaves both the display and cPlayer unchanged, so later refreshes keep
        // showing the previous player.
        if (player == null)
        {
            return;
        }
        this.cPlayer = player;

        this.usernameText.text = player.user.nickname;

        // raceTime is split into whole minutes and seconds. For 125.7 this gives minutes 2 and sec
        // 125 % 60 = 5, shown as "02:05".
        int minutes = (int)(player.raceTime / 60f);
        int sec = ((int)player.raceTime) %60;
        
        this.raceTimeText.text = string.Format("{0:00}:{1:00}<size=12>tm</size>", minutes, sec);
        // distance is divided by 1000 and shown with two decimals, so 12340 becomes "12.34".
        this.distanceText.text = string.Format("{0:0.00}<size=12>km</size>", player.distance/1000f);

        this.maxSpeedText.text = string.Format("<size=18><color=#787878>最大速度</color></size>\n{0:0}<size=12>km/h</size>",
           player.maxSpeed);
        this.maxCadText.text = string.Format("<size=18><color=#787878>最大踏频</color></size>\n{0}<size=12>rpm</size>",
           player.maxCad);
        this.maxPowerText.text = string.Format("<size=18><color=#787878>最大功率</color></size>\n{0}<size=12>W</size>",
         player.maxPower);
        this.maxHeartText.text = string.Format("<size=18><color=#787878>最大心率</color></size>\n{0}<size=12>bpm</size>",
            player.maxHeart);

        // The averages divide by raceTime or by record counts, so a zero or negative race time
        // shows fixed zero strings instead.
        if (player.raceTime > 0)
        {
            // When distance is in metres, distance over raceTime is metres per second, and
            // multiplying by 3.6 gives km/h: 1000 over 200 s is 5, times 3.6, which shows 18. The
            // cadence, power and heart averages are the running sum over the number of stored
            // records, and a zero sum shows 0 directly.
            this.avgSpeedText.text = string.Format("<size=18><color=#787878>平均速度</color></size>\n{0:0}<size=12>km/h</size>",
                 player.distance / player.raceTime * 3.6f);
            this.avgCadText.text = string.Format("<size=18><color=#787878>平均踏频</color></size>\n{0:0}<size=12>rpm</size>",
                player.cadCount == 0 ? 0 : (player.cadCount / player.cadRecords.Count));
            this.avgPowerText.text = string.Format("<size=18><color=#787878>平均功率</color></size>\n{0:0}<size=12>W</size>",
                player.powerCount == 0 ? 0 : (player.powerCount / player.powerRecords.Count));
            this.avgHeartText.text = string.Format("<size=18><color=#787878>平均心率</color></size>\n{0:0}<size=12>bpm</size>",
                player.heartCount == 0 ? 0 : (player.heartCount / player.heartRatingRecords.Count));
        }
        else
        {
            this.avgSpeedText.text = "<size=18><color=#787878>平均速度</color></size>\n0<size=12>km/h</size>";
            this.avgCadText.text = "<size=18><color=#787878>平均踏频</color></size>\n0<size=12>rpm</size>";
            this.avgPowerText.text = "<size=18><color=#787878>平均功率</color></size>\n0<size=12>W</size>";
            this.avgHeartText.text = "<size=18><color=#787878>平均心率</color></size>\n0<size=12>bpm</size>";
        }

        // Fresh lists are built on every call and SetList replaces the series points, so each
        // refresh redraws the charts instead of appending to them.
        List<Vector2> speedData = new List<Vector2>();
        computeSeriesData(player.speedRecords, speedData);
        this.speedSeries.pointValues.SetList(speedData);

        List<Vector2> cadData = new List<Vector2>();
        computeSeriesData(player.cadRecords, cadData);
        this.cadSeries.pointValues.SetList(cadData);

        List<Vector2> powerData = new List<Vector2>();
        // Power and heart use their own helpers because their records are unboxed as ints and
        // scaled differently.
        computePowerSeriesData(player.powerRecords, powerData);
        this.powerSeries.pointValues.SetList(powerData);

        List<Vector2> heartData = new List<Vector2>();
        computeHeartSeriesData(player.heartRatingRecords, heartData);
        this.heartSeries.pointValues.SetList(heartData);
    }

    public void fillRank(List<RankUser> list, bool loopTime)
    {
        // The list is cleared first so repeated calls do not stack rows.
        this.rankController.removeAllObj();

        // loopTime selects showType 2, otherwise 1. Only the non-loop case updates the rider's
        // rank text.
        if (loopTime)
        {
            this.rankController.showType = 2;
        }
        else
        {
            this.rankController.showType = 1;
        }
        

        int count = 0;
        for (count = 0; count < list.Count;count++)
        {
            RankUser user = list[count];

            // addItem receives the zero-based position, and the rank text adds 1, so a matching
            // user at index 0 shows "No.1". If the id appears more than once, the last match wins.
            this.rankController.addItem(user, count);

            // This reads cPlayer.user, so fillGameResult must have set a player before this runs.
            // An empty list leaves the rank text unchanged.
            if (user.userId == this.cPlayer.user.userId && !loopTime)
            {
                rankText.text = string.Format("本次排名：<color=red>No.{0}</color>", count+1);
            }
        }
    }

    public void ShowWeekRank(int num)
    {
        // 0 means no weekly rank. Any other value is shown as given, without the +1 that fillRank
        // adds to its index.
        if (num == 0)
        {
            this.rankText.text = "本周排名：<color=red>N/A</color>";
        }
        else
        {
            this.rankText.text = string.Format("本周排名：<color=red>No.{0}</color>", num);
        }
    }

    public void show()
    {
    }

    public void hide()
    {
    }

    /// <summary>
    /// Downsamples float records to at most 100 chart points by averaging consecutive blocks of
    /// dataFilter records. Elements must be boxed floats, because unboxing any other type to float
    /// throws.
    /// </summary>
    private void computeSeriesData(System.Collections.ArrayList records ,List<Vector2> seriesData)
    {
        if (records.Count == 0)
        {
            return;
        }
        // 図表でズーム
        int dataFilter = Mathf.CeilToInt(records.Count / 100.0f);
        if (dataFilter == 0)
        {
            return;
        }
        // With 250 records, dataFilter is ceil(2.5) = 3 and dataCount is 250 / 3 = 83. Points
        // 0..82 then average records 0..248, and the trailing record 249 is dropped.
        int dataCount = records.Count / dataFilter;
        for (int i = 0; i < dataCount; i++)
        {
            float sum = 0.0f;
            for (int j = i * dataFilter; j < (i + 1) * dataFilter; j++)
            {
                sum += (float)records[j];
            }
            // Each point's x is the block index, and its y is the block average divided by 10.
            seriesData.Add(new Vector2(i, sum / dataFilter / 10.0f));
        }
    }

    /// <summary>
    /// Same downsampling as computeSeriesData, but the records must be boxed ints and the block
    /// average is divided by 100.
    /// </summary>
    private void computePowerSeriesData(System.Collections.ArrayList records, List<Vector2> seriesData)
    {
        if (records.Count == 0)
        {
            return;
        }
        // 図表でズーム
        int dataFilter = Mathf.CeilToInt(records.Count / 100.0f);
        if (dataFilter == 0)
        {
            return;
        }
        int dataCount = records.Count / dataFilter;
        for (int i = 0; i < dataCount; i++)
        {
            int sum = 0;
            for (int j = i * dataFilter; j < (i + 1) * dataFilter; j++)
            {
                sum += (int)records[j];
            }
            // sum / dataFilter is integer division and is truncated before the float scaling: a
            // sum of 7 over 3 records gives 2, plotted as 0.02.
            seriesData.Add(new Vector2(i, sum / dataFilter / 100.0f));
        }
    }

    /// <summary>
    /// Same as computePowerSeriesData except the truncated average is divided by 10. A block sum of
    /// 250 over 3 records gives 83, plotted as 8.3.
    /// </summary>
    private void computeHeartSeriesData(System.Collections.ArrayList records, List<Vector2> seriesData)
    {
        if (records.Count == 0)
        {
            return;
        }
        // 図表でズーム
        int dataFilter = Mathf.CeilToInt(records.Count / 100.0f);
        if (dataFilter == 0)
        {
            return;
        }
        int dataCount = records.Count / dataFilter;
        for (int i = 0; i < dataCount; i++)
        {
            int sum = 0;
            for (int j = i * dataFilter; j < (i + 1) * dataFilter; j++)
            {
                sum += (int)records[j];
            }
            seriesData.Add(new Vector2(i, sum / dataFilter / 10.0f));
        }
    }

}
