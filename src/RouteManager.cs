/*
 * Steers a bike along a chain of waypoints and tracks its race progress. Awake finds the
 * GameManager and three WayPointManager objects by name, loads the slow track into m_WPItems and
 * measures the lap. While the bike isn't Stopped, FixedUpdate adds ridden distance and, on a
 * timer, runs a radar pass (DetectAIs, CalculateSteer, CalculateEscaping). It then switches track
 * while avoiding, steers toward the current waypoint shifted by an escape offset, and writes steer
 * and brake into BikeControl. Reaching a waypoint advances the index, handles lap ends by match
 * type and sends the new slope to the client connection. A rival is any root object that carries a
 * RouteManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using EvdeDor.Entites;

public class RouteManager : MonoBehaviour
{
    //Script that controls is used by player or by AI
    public Transform _wayPointManager; 
    /// <summary>
    /// Track being followed. It starts as the slow manager, and changeTrack replaces it, after
    /// which GetWaypoints reloads m_WPItems from it.
    /// </summary>
    private WayPointManager wayPointManagerScript;
    /// <summary>
    /// Ordered waypoint transforms of the current track. The code resets indices into it to 0 once
    /// they pass the end.
    /// </summary>
    [HideInInspector]
    private List<Transform> m_WPItems;
    /// <summary>
    /// Index into m_WPItems of the waypoint being steered to. CalculateRoute advances it on arrival
    /// and copies it to gamePlayer.currentWaypointIndex.
    /// </summary>
    [HideInInspector]
    public int m_CurrentWaypointIndex;
    /// <summary>
    /// The waypoint flattened to the bike's own height. The Relative versions are the same point in
    /// the bike's local space, so x is the sideways offset (positive to the right) and the
    /// magnitude is the distance.
    /// </summary>
    public Vector3 ProbableWaypointPosition;
    public Vector3 RelativeWaypointPosition;
    /// <summary>
    /// The New pair is the target actually steered to: the waypoint moved by m_EscapeDistance along
    /// world x.
    /// </summary>
    public Vector3 ProbableWaypointPositionNew;
    public Vector3 RelativeWaypointPositionNew;
    /// <summary>
    /// Steering toward the target as local x divided by distance, so it lies in -1..1. FixedUpdate
    /// adds SteerFactor to it and eases bikeScript.steer toward the sum.
    /// </summary>
    public float RGKSteerFirst = 0f;
    float RGKSteerCorrectionFactor = 0f;
    public bool m_IsSteeringLocked;
    private float m_NextWPDistance;
    private float m_DirectionFactor;
    /// <summary>
    /// Refreshed in every CalculateRoute call. It is true only while the race has started and isn't
    /// finished, and it gates escape-point recalculation.
    /// </summary>
    bool WillReCalculate = false;
    /// <summary>
    /// Arrival radius. A waypoint counts as reached within a random distance from nextWPCoef to
    /// nextWPCoef + 1, drawn anew each step; with the default 3 that is 3 to 4 units.
    /// </summary>
    public float nextWPCoef = 3f;

    private BikeControl bikeScript;
    private MatchScene gameManager;
    private Transform gameManagerTransform;

    /// <summary>
    /// Lap length from calRaceDistance, measured once in Awake starting from the bike's spawn
    /// position.
    /// </summary>
    public float totalDistance;
    /// <summary>
    /// Ridden metres, integrated each FixedUpdate from the trainer's deviceSpeed in km/h. Distance
    /// races compare it with matchMiles.
    /// </summary>
    public float distance;
    public float loopTime;
    public int wayManagerIndex = 0;//0 slow, 1 normal, 2 fast track
    //one per waypoint: x = distance along the route from the first waypoint, y = altitude
    public List<Vector2> distancesAndAltitudes = new List<Vector2>();

    public Transform frontCKPoint;
    public Transform backCKPoint;

    bool overtake = false;

    public TextAsset AiConfigFile;
    public bool EnableDebugMessages = false;

    public string m_LastMessage = string.Empty;
    /// <summary>
    /// CalculateEscaping sets it to the collider name of the nearest forward racer hit.
    /// </summary>
    public string m_LastDedectedObjectName = string.Empty;

    /// <summary>
    /// Child named _DistancePoint. Every sensor ray in CalculateEscaping starts from it, so the
    /// first radar pass dereferences it.
    /// </summary>
    [HideInInspector]
    private Transform m_CachedDistanceTransform;
    /// <summary>
    /// Child named _ReversePoint. Awake only logs a message when it is absent.
    /// </summary>
    [HideInInspector]
    private Transform m_CachedReverseTransform;
    [HideInInspector]
    private Transform m_MyRootTransform;

    /// <summary>
    /// Colliders on this bike and its children, which DetectAIs drops from its overlap results.
    /// </summary>
    private List<Collider> m_MyColliders;

    /// <summary>
    /// When true at Awake, AILevelBehavior and AIStateBehavior get random enum values 0, 1 or 2;
    /// the integer Random.Range excludes its upper bound.
    /// </summary>
    [HideInInspector]
    public bool RandomizeBehaviors;
    [HideInInspector]
    public eAIProLevel AILevelBehavior;
    /// <summary>
    /// DecideBreaking reads these: UnConfident brakes for any threat under 0.5 s, and AllRounder
    /// does so only when AIStressBehavior is Stressed.
    /// </summary>
    [HideInInspector]
    public eAIBehavior AIStateBehavior;
    [HideInInspector]
    public eAIStress AIStressBehavior;

    /// <summary>
    /// Layers searched for rivals by the OverlapSphere, the forward rays and the side rays.
    /// </summary>
    public LayerMask AIRacerDedectionLayer;
    /// <summary>
    /// Layers checked for obstacles by the five obstacle rays, and only when
    /// ObstacleAvoidingEnabled is set and the bike isn't reversing.
    /// </summary>
    public LayerMask ObstacleDedectionLayer;
    /// <summary>
    /// Inspector value of DedectionFrequency, saved in Awake. ReCalculateDedection derives the live
    /// interval from it.
    /// </summary>
    [HideInInspector]
    private float DedectionFrequencyOriginal;
    /// <summary>
    /// Seconds left until the next radar pass. It starts at 0, so the first FixedUpdate runs a
    /// pass.
    /// </summary>
    [HideInInspector]
    private float NextDedectionCycle;

    /// <summary>
    /// Lane side, read by DecideObstacleAvoid and by the side correction in ThinkNewEscapePoint.
    /// Awake sets it to UnKnown.
    /// </summary>
    public eAIRoadPosition AICurrentRoadPosition;
    [HideInInspector]
    protected eAIRoadPosition AIOldRoadPosition;

    /// <summary>
    /// Side of the rival being passed. CalculateSteer sets it, and it becomes NoRival when there is
    /// no threat. DecideObstacleAvoid won't swerve toward that side.
    /// </summary>
    public eAIRivalPosition AIAvoidingRivalPosition;
    public eAIRoadPosition AIAvoidingRivalRoadPosition;

    public bool m_EnableThrottleBonus;

    public bool m_RandomizeSpeedFactor;
    public bool m_RandomizeSpeedFactorOnStart = true;
    public float AISpeedFactorMin = 1f;
    public float AISpeedFactorMax = 1f;
    public float AISpeedFactor = 1f;

    [HideInInspector]
    public float AISteerFactor = 1f;
    [HideInInspector]
    public float AIEscapeFactor = 1f;
    [HideInInspector]
    public float AISoftBrakeFactor = -0.1f;
    [HideInInspector]
    public float AIHardBrakeFactor = -0.3f;


    /// <summary>
    /// Brake flags. Any one of the three makes FixedUpdate ask BikeControl to brake.
    /// CalculateEscaping escalates from soft to hard to super, clearing the lower flag each time,
    /// as the predicted collision time falls.
    /// </summary>
    protected bool AISoftBraking;
    protected bool AIHardBraking;
    protected bool AISuperBraking;
    /// <summary>
    /// While true, Update leaves ForwardSensorDistance alone instead of stretching it with speed.
    /// </summary>
    protected bool AIBrakingForForwardCollision;

    /// <summary>
    /// Range of the three forward racer rays. Update sets it to ForwardSensorDistanceHighSpeed
    /// times the curve at Speed/150, clamped between the Awake value and the high-speed value. With
    /// defaults 10 and 25 and the linear curve, 60 km/h gives 25 × 0.4 = 10 and 90 km/h gives 15.
    /// </summary>
    public float ForwardSensorDistance = 10f;
    [HideInInspector]
    private float ForwardSensorDistanceOriginal;

    public float ForwardSensorDistanceHighSpeed = 25f;
    public AnimationCurve ForwardSensorSpeedCurve = new AnimationCurve(new Keyframe(0.0f, 0), new Keyframe(1.0f, 1));

    /// <summary>
    /// Spread of the two angled forward rays. CalculateEscaping converts it to a sideways width of
    /// tan(angle) × ForwardSensorDistance, for example tan 7° × 10 ≈ 1.23.
    /// </summary>
    [HideInInspector]
    public float ForwardSensorAngle = 7f;
    [HideInInspector]
    public float ForwardSensorWide;

    /// <summary>
    /// Diagonal side rays decide whether left or right is free. Their sideways width is
    /// tan(SideSensorAngle) × distance, so the defaults give tan 30° × 5 ≈ 2.89.
    /// </summary>
    [HideInInspector]
    public float SideSensorDistance = 5f;
    [HideInInspector]
    public float SideSensorAngle = 30f;
    [HideInInspector]
    public float SideSensorWide;
    /// <summary>
    /// Length of the two sideways obstacle rays cast along the distance point's local x.
    /// </summary>
    [HideInInspector]
    public float WallSensorDistance = 1f;

    [HideInInspector]
    public float ReverseSensorDistance = 1f;
    private float ReverseSensorAngle = 45f;
    private float ReverseSensorWide;

    /// <summary>
    /// While true, OnCollisionStay does nothing and the obstacle rays are skipped.
    /// </summary>
    [HideInInspector]
    public bool m_AIReversing;
    [HideInInspector]
    public bool ReverseLockedbyObstacle;

    /// <summary>
    /// While true, FixedUpdate only updates distance and Speed. No radar, route, steering or brake
    /// update happens.
    /// </summary>
    public bool m_Sleep;

    /// <summary>
    /// Cleared when nothing is ahead or braking takes over. While it is false, DecideBreaking
    /// brakes for any threat under 0.5 s.
    /// </summary>
    public bool AICanEscape = true;
    /// <summary>
    /// Set by ExecuteRadar when CalculateSteer returns nonzero, and by CalculateEscaping when a
    /// side is free. Every FixedUpdate with it true calls changeTrack and forces a new escape
    /// point.
    /// </summary>
    public bool AIWillAvoid;
    /// <summary>
    /// Together with AIWillAvoid it makes ThinkNewEscapePoint probe the sides. It also makes
    /// CalculateSteerSmoothing skip smoothing.
    /// </summary>
    public bool AIWillEscape;
    /// <summary>
    /// Results of the diagonal racer rays: true when no racer was hit on that side.
    /// </summary>
    private bool LeftSensorOK = true;
    private bool RightSensorOK = true;
    /// <summary>
    /// Colliders, other than our own, inside DedectionRadius at the last radar pass. It is null
    /// until the first pass, and OnCollisionStay returns early while it is null.
    /// </summary>
    private List<Collider> m_DetectedObjects;
    /// <summary>
    /// RouteManagers owning those colliders, found through each collider's topmost parent. A rival
    /// with several colliders is added once per collider.
    /// </summary>
    private List<RouteManager> ThreatRivals;
    /// <summary>
    /// Avoidance steering added to RGKSteerFirst. CalculateSteer sets it on each radar pass, and
    /// OnCollisionStay and DecideObstacleAvoid may overwrite or adjust it.
    /// </summary>
    [HideInInspector]
    public float SteerFactor;

    /// <summary>
    /// Speed in km/h, rounded to a whole number. FixedUpdate writes it from the rigidbody through
    /// the Speed setter.
    /// </summary>
    [HideInInspector]
    private float m_VehicleSpeed;

    /// <summary>
    /// Working values of ThinkNewEscapePoint. m_CalculatedEscape keeps the shift it was given,
    /// which EscapeDistance exposes.
    /// </summary>
    private float m_DecidedEscape;
    private float m_CalculatedEscape;

    /// <summary>
    /// Branch ThinkNewEscapePoint took: 1 avoid only, 2 sideways escape, 3 not avoiding.
    /// </summary>
    protected int m_DebugStateThinkNewEscapePoint;

    protected Rigidbody myRigidbody;

    /// <summary>
    /// Requests a new escape point on the next CalculateRoute. Reaching a waypoint or a track
    /// change sets it, and it is cleared once a recalculation runs.
    /// </summary>
    [HideInInspector]
    protected bool m_AIWillRecalculate = true;
    /// <summary>
    /// Seconds to the nearest approach with the rival ahead, from PredictNearestApproachTime.
    /// </summary>
    float m_PredictedAiCollisionTime;
    /// <summary>
    /// Radius of the rival search sphere. It is also the predicted separation below which
    /// CalculateSteer treats a rival as a threat.
    /// </summary>
    public float DedectionRadius = 16f;
    /// <summary>
    /// Seconds between radar passes. ReCalculateDedection changes it only while it is above 0; at 0
    /// or below, NextDedectionCycle never stays positive, so a pass runs every FixedUpdate.
    /// </summary>
    public float DedectionFrequency = 1f;
    [HideInInspector]
    public bool ObstacleAvoidingEnabled = true;
    /// <summary>
    /// Obstacle escape sides: true when the diagonal obstacle ray on that side hit nothing.
    /// </summary>
    [HideInInspector]
    public bool ObstacleAvoidToLeft;
    [HideInInspector]
    public bool ObstacleAvoidToRight;
    [HideInInspector]
    public bool ObstacleIsAvoiding;
    /// <summary>
    /// Range of the forward and angled obstacle rays.
    /// </summary>
    [HideInInspector]
    public float ObstacleDetectionDistance = 15f;
    /// <summary>
    /// Steer amount DecideObstacleAvoid sets, adds or subtracts.
    /// </summary>
    [HideInInspector]
    public float ObstacleAvoidFactor = 0.2f;
    /// <summary>
    /// Turned into m_CollisionAvoidCos on each radar pass. Headings within this angle of parallel
    /// count as the same direction, and within it of anti-parallel as opposite; cos 5° ≈ 0.996.
    /// </summary>
    [HideInInspector]
    public float CollisionAvoidAngle = 5f;
    [HideInInspector]
    private float m_CollisionAvoidCos = 0.707f;
    /// <summary>
    /// Only rivals predicted to meet within this many seconds can become the threat.
    /// </summary>
    [HideInInspector]
    public float CollisionAvoidTime = 4f;
    /// <summary>
    /// Sideways steer used to step away from a threat. OnCollisionStay adds 0.1 or 0.2 on top of
    /// it.
    /// </summary>
    [HideInInspector]
    public float CollisionAvoidFactor = 0.08f;
    /// <summary>
    /// Counts from the last DetectAIs pass, stored as floats.
    /// </summary>
    [HideInInspector]
    public float OverlappedCount;
    [HideInInspector]
    public float DedectedRacerCount;

    /// <summary>
    /// Result of CalculateSteer, reset to 0 at the start of each call.
    /// </summary>
    private float SteerCoef;

    public bool DrawCollisonGizmo = true;
    public bool ShowNavDebugLines = true;
    /// <summary>
    /// Lerp rate bounds for CalculateSteerSmoothing. Each is divided by 10 and a random value is
    /// drawn between them, so the defaults give 1 to 2 per second.
    /// </summary>
    [HideInInspector]
    public float SteerSmoothingLow = 10;
    [HideInInspector]
    public float SteerSmoothingHigh = 20;
    /// <summary>
    /// Sideways shift along world x applied to the waypoint being steered to. It persists between
    /// recalculations.
    /// </summary>
    float m_EscapeDistance;
    /// <summary>
    /// When true, ThinkNewEscapePoint flips a positive shift while on the Right and a negative one
    /// while on the Left.
    /// </summary>
    [HideInInspector]
    public bool UseSideCorrection;


    //Tracking Player
    [HideInInspector]
    public GamePlayer gamePlayer;
    /// <summary>
    /// The three tracks, found by name in Awake. changeTrack moves slow to normal, normal to fast
    /// and fast back to normal.
    /// </summary>
    public WayPointManager slowWayTrackManager;
    public WayPointManager normalWayTrackManager;
    public WayPointManager fastWayTrackManager;

    public int trackCount = 1;

    /// <summary>
    /// Reused buffer of forward hits, sorted by distance to pick the nearest.
    /// </summary>
    private List<RaycastHit> lDist = new List<RaycastHit>();

    
    #region States
    /// <summary>
    /// Obstacle handling alternates on it. A hit while it is 0 stores the predicted time and
    /// re-probes both sides; the next hit only resets it to 0 and keeps the previous side results.
    /// </summary>
    float PredictedCollisionTimeOld;

    
    /// <summary>
    /// How far ahead, along our forward, the touching collider's transform lies. Positive means it
    /// is in front.
    /// </summary>
    float m_WatchingColliderCenterOffset;
    /// <summary>
    /// Touching collider that the radar had detected. OnCollisionExit with this same collider
    /// clears soft braking.
    /// </summary>
    UnityEngine.Collider m_WatchingCollider;
    /// <summary>
    /// Nearest of the forward racer hits from the last CalculateEscaping.
    /// </summary>
    UnityEngine.RaycastHit TargetHit;

    /// <summary>
    /// Distances of the straight, left and right forward hits. Each stays 0 when that ray missed or
    /// hit a trigger.
    /// </summary>
    float DistHit1;
    float DistHit2;
    float DistHit3;
    #endregion

    /// <summary>
    /// Named objects GameManager, _WayPointManagerSlow, _WayPointManagerNormal and
    /// _WayPointManagerFast must exist. A missing one throws a NullReferenceException here.
    /// </summary>
    void Awake()
    {
        myRigidbody = GetComponent<Rigidbody>();
        m_MyRootTransform = transform;
        bikeScript = GetComponent<BikeControl>();

        GameObject theGameMgr = GameObject.Find("GameManager");
        _wayPointManager = GameObject.Find("_WayPointManagerSlow").transform;
        
        gameManagerTransform = theGameMgr.transform;
        gameManager = theGameMgr.transform.GetComponent<MatchScene>();
        slowWayTrackManager = GameObject.Find("_WayPointManagerSlow").GetComponent<WayPointManager>();
        normalWayTrackManager = GameObject.Find("_WayPointManagerNormal").GetComponent<WayPointManager>();
        fastWayTrackManager = GameObject.Find("_WayPointManagerFast").GetComponent<WayPointManager>();

        // Start on the slow track. GetWaypoints must fill m_WPItems before calRaceDistance reads
        // its element 0.
        wayPointManagerScript = slowWayTrackManager;


        GetWaypoints();

        AICurrentRoadPosition = eAIRoadPosition.UnKnown;
        AIOldRoadPosition = eAIRoadPosition.UnKnown;

        //Store some variables for further processing
        DedectionFrequencyOriginal = DedectionFrequency;
        ForwardSensorDistanceOriginal = ForwardSensorDistance;

        //Generate random behaviors
        if (RandomizeBehaviors)
        {
            // Integer Random.Range excludes its maximum, so each value is 0, 1 or 2.
            AILevelBehavior = (eAIProLevel)(UnityEngine.Random.Range(0, 3));
            AIStateBehavior = (eAIBehavior)(UnityEngine.Random.Range(0, 3));
        }

        // Found by child name under this transform only; a missing _DistancePoint surfaces later,
        // in CalculateEscaping.
        m_CachedDistanceTransform = m_MyRootTransform.Find("_DistancePoint");
        m_CachedReverseTransform = m_MyRootTransform.Find("_ReversePoint");

        if (m_CachedReverseTransform == null) Debug.Log("Reverse Point Missing!");


        // Filled once; colliders added to the bike later aren't excluded from detection.
        m_MyColliders = new List<Collider>();
        Collider[] AllMyColliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < AllMyColliders.Length; i++)
        {
            m_MyColliders.Add(AllMyColliders[i]);
        }

        // Measured from where the bike stands at Awake, so its first leg depends on the spawn
        // point.
        totalDistance = calRaceDistance();
    }

    /// <summary>
    /// Runs every frame, but only reshapes the forward sensor range, and only while the bike isn't
    /// Stopped.
    /// </summary>
    void Update()
    {
        if (bikeScript.Stopped)
        {
            return;
        }


        //Force front sensor distance to be longer with proportional speed!
        //We use an acceleration curve so we can adjust how the distance will increase
        //For example higher than linear to give more time to vehicle to slow down
        //Or Lower than linear so vehicle won't slow down so much in high speeds
        //It is up tp user to decide by using ForwardSensoSpeedCurve
        if (!AIBrakingForForwardCollision)
        {
            //Calculate front sensor distance by using hith speend curve we provided from inspector
            ForwardSensorDistance = ForwardSensorDistanceHighSpeed * ForwardSensorSpeedCurve.Evaluate(Speed / 150);
            //By all means distance of front sensor can not be smaller than original distance!
            if (ForwardSensorDistance < ForwardSensorDistanceOriginal)
            {
                ForwardSensorDistance = ForwardSensorDistanceOriginal;
            }
            //Obviously we have to keep it in limits no matter what speed we have
            if (ForwardSensorDistance > ForwardSensorDistanceHighSpeed)
            {
                ForwardSensorDistance = ForwardSensorDistanceHighSpeed;
            }
        }


    }
    /// <summary>
    /// Exceptions are logged and swallowed, so a failing step doesn't stop later steps. The order
    /// matters: the radar sets the avoid flags, changeTrack reloads waypoints, CalculateRoute
    /// recomputes the target and steer, and the finish check and brake output follow.
    /// </summary>
    void FixedUpdate()
    {
        try
        {
            if (bikeScript.Stopped)
            {
                return;
            }

            // deviceSpeed is in km/h; dividing by 3.6 gives m/s, and multiplying by the step gives
            // metres. For example, 36 km/h over a 0.02 s step adds 0.2 m.
            distance += bikeScript.deviceSpeed / 3.6f * Time.deltaTime;

            // The rigidbody speed in km/h, rounded; 8.3 m/s gives 29.88, which rounds to 30.
            // Sensors and braking all use this value.
            Speed = Mathf.Round(myRigidbody.velocity.magnitude * 3.6f);


            if (!m_Sleep)
            {
                //Check Next WayPoint Distance and get the next one
                ExecuteRadar();

                // Each step with AIWillAvoid set reloads another track and forces a new escape
                // point. Repeated steps therefore alternate between the normal and fast tracks,
                // and m_CurrentWaypointIndex keeps its number on the new list.
                if (AIWillAvoid)
                {
                    m_AIWillRecalculate = true;
                    changeTrack();
                }
                CalculateRoute();

                checkRaceFinished();

                //Smooth the steering for more realistic experience. Mathf.Lerp is awesome but eats up CPU!
                bikeScript.steer = Mathf.MoveTowards(
                    bikeScript.steer,
                    RGKSteerFirst + SteerFactor,
                    .1f); //Max steer delta

                // Braking lasts only while a flag is set; clearing all three releases the brake on
                // the next step.
                if (AISoftBraking || AIHardBraking || AISuperBraking)
                {
                    bikeScript.shouldBrake = true;
                }
                else
                {
                    bikeScript.shouldBrake = false;
                }
            }
        }
        catch(Exception ex)
        {
            Debug.Log(ex.Message + " " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Steers toward the current waypoint shifted by m_EscapeDistance. The shift is recalculated
    /// only when requested and while the race runs. On arrival the index advances, and the end of
    /// the list is handled by match type.
    /// </summary>
    private void CalculateRoute()
    {
        WayPointItem item;
        // Calculate steering
        Vector3 NextPos = m_WPItems[m_CurrentWaypointIndex].position;

        // Before the start or after the finish, the old escape shift is kept and steering still
        // follows it.
        WillReCalculate = (!gameManager.IsRaceFinished && gameManager.IsRaceStared);

        if (m_AIWillRecalculate && WillReCalculate)
        {
            // Each waypoint needs a WayPointItem; its LeftWide and RightWide bound the escape
            // shift.
            item = m_WPItems[m_CurrentWaypointIndex].GetComponent<WayPointItem>();

            float WideLeft = item.LeftWide;
            float WideRight = item.RightWide;

            ProbableWaypointPosition.Set(NextPos.x, transform.position.y, NextPos.z);
            // The flattened waypoint in local space; its x tells ThinkNewEscapePoint which side
            // the waypoint is on.
            RelativeWaypointPosition = transform.InverseTransformPoint(ProbableWaypointPosition);

            //Get next WayPoint distance
            m_NextWPDistance = Vector3.Distance(m_MyRootTransform.position, ProbableWaypointPosition);

            // The new shift is derived from the previous one, so it carries across waypoints until
            // recalculated.
            m_EscapeDistance = ThinkNewEscapePoint(WideLeft, WideRight, m_CurrentWaypointIndex, m_EscapeDistance, RelativeWaypointPosition.x, AIOldRoadPosition, RelativeWaypointPosition);
            m_AIWillRecalculate = false;
        }

        //Use calculated escape point and recalculate steering
        ProbableWaypointPositionNew.Set(NextPos.x + m_EscapeDistance, transform.position.y, NextPos.z);
        RelativeWaypointPositionNew = transform.InverseTransformPoint(ProbableWaypointPositionNew);

        //Calculate Steer Smoothing
        CalculateSteerSmoothing();

        //Next WayPoint Distance IF it enters the area. nextWPCoef can be changin in different path builds
        float _nextWPCoef = UnityEngine.Random.Range(nextWPCoef, nextWPCoef + 1.0f);

        // Arrival is judged against the shifted target, not the waypoint itself.
        if (RelativeWaypointPositionNew.magnitude <= _nextWPCoef)
        {
            m_CurrentWaypointIndex++;

            // Passing the last waypoint completes a lap; every branch below wraps the index to 0.
            if (m_CurrentWaypointIndex >= m_WPItems.Count)
            {
                // The lap just completed, numbered from the stored count. In a lap race (matchType
                // 1) with matchLoop 3 and a stored count of 2, this gives 3, which isn't above 3,
                // so 3 is stored. At the next wrap it gives 4, which is above 3, and the race
                // ends.
                int CurrentLoop = GameDataManager.getInstance().CurrentLoop + 1;

                MatchInfo matchInfo = GameDataManager.getInstance().MatchInfo;

                if(matchInfo.matchType == 1)
                {
                    if (matchInfo.matchLoop < CurrentLoop)
                    {
                        // Only the locally controlled bike ends the race or writes the shared loop
                        // count; other bikes just wrap.
                        if (this.bikeScript.activeControl)
                        {
                            gameManager.IsRaceFinished = true;
                            bikeScript.Stopped = true;
                        }
                        m_CurrentWaypointIndex = 0;
                    }
                    else
                    {
                        m_CurrentWaypointIndex = 0;
                        if (this.bikeScript.activeControl)
                        {
                            GameDataManager.getInstance().CurrentLoop = CurrentLoop;
                        }
                    }
                }
                else if (matchInfo.matchType == 3)
                {
                    //練習單局不會有loop的概念
                    m_CurrentWaypointIndex = 0;
                }
                else
                {
                    m_CurrentWaypointIndex = 0;
                    if (this.bikeScript.activeControl)
                    {
                        processLoopResult();
                    }
                }
            }

            // gamePlayer must be assigned before the first waypoint is reached, or this throws.
            gamePlayer.currentWaypointIndex = m_CurrentWaypointIndex;
            // The slope is recomputed and sent at every waypoint, for the leg that now starts.
            calSlope();

            // A new waypoint gets a new escape point on the next step.
            m_AIWillRecalculate = true;
        }
    }

    /// <summary>
    /// Rebuilds the waypoint list and distancesAndAltitudes from wayPointManagerScript. For
    /// waypoints at (0,0,0), (3,0,4) and (3,2,10), the x values are 0, 5 and 5 + √40 ≈ 11.32, and
    /// the y values are 0, 0 and 2.
    /// </summary>
    private void GetWaypoints()
    {
        //Add waypoints to list
        m_WPItems = new List<Transform>();
        distancesAndAltitudes.Clear();
        float routeDistance = 0f;
        foreach (WayPointItem point in wayPointManagerScript.GetWaypointItems())
        {
            if (m_WPItems.Count > 0)
            {
                // Full 3D leg length, so climbs add to the cumulative distance.
                routeDistance += Vector3.Distance(m_WPItems[m_WPItems.Count - 1].position, point.transform.position);
            }
            m_WPItems.Add(point.transform);
            distancesAndAltitudes.Add(new Vector2(routeDistance, point.transform.position.y));
        }


    }

    /// <summary>
    /// Sets RGKSteerFirst from the target's local x divided by its distance.
    /// </summary>
    private void CalculateSteerSmoothing()
    {
        // Without escaping, small ratios are used directly. A target 2 right and 8 ahead gives
        // 2/√68 ≈ 0.243, which is below 0.25. Larger ratios are eased toward.
        if (!AIWillEscape)
        {
            //GVC Smoothing
            if (Mathf.Abs(RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude) < 0.25f)
            {
                RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
            }
            else
            {
                float GVCessionSteer = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
                //Steer factor kontrolu. Farklý dönerse önce 0 yap yarata
                if ((GVCessionSteer < 0 && RGKSteerFirst > 0) || (RGKSteerFirst < 0 && GVCessionSteer > 0))
                {
                    // On a sign flip the eased value restarts from 0 instead of swinging through
                    // the old side.
                    RGKSteerFirst = 0;
                }
                // The Lerp fraction is deltaTime times a random 1 to 2 with the defaults, so a
                // 0.02 s step closes 2 to 4 percent of the gap.
                RGKSteerFirst = Mathf.Lerp(RGKSteerFirst, GVCessionSteer,
                    Time.deltaTime * UnityEngine.Random.Range(SteerSmoothingLow / 10, SteerSmoothingHigh / 10));
            }
        }
        else
        {
            RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
        }
    }

    /// <summary>
    /// Distance left in the lap: from the bike to the current waypoint, then waypoint to waypoint
    /// up to the last one. All points are taken at the bike's height, so climbs don't count. For
    /// example, 4 m to the current waypoint plus legs of 10 and 6 gives 20.
    /// </summary>
    public float calRemindDistance()
    {
        float distance = 0f;

        Vector3 lastPos = _wayPointManager.TransformPoint(m_WPItems[m_CurrentWaypointIndex].localPosition);
        Vector3 curPos = new Vector3(lastPos.x, this.transform.position.y, lastPos.z);
        distance += Vector3.Distance(this.transform.position, curPos);
        lastPos = curPos;

        // Waypoint positions come from _wayPointManager.TransformPoint of each localPosition.
        for (int i = m_CurrentWaypointIndex+1; i < m_WPItems.Count; i++)
        {
            Vector3 waypos = _wayPointManager.TransformPoint(m_WPItems[i].localPosition);
            curPos = new Vector3(waypos.x, this.transform.position.y, waypos.z);
            distance += Vector3.Distance(lastPos, curPos);
            lastPos = curPos;
        }
        return distance;
    }

    
    /// <summary>
    /// The same horizontal sum as calRemindDistance but starting at waypoint 0. It ends at the last
    /// waypoint without the leg back to the first.
    /// </summary>
    public float calRaceDistance()
    {
        float distance = 0f;

        Vector3 lastPos = _wayPointManager.TransformPoint(m_WPItems[0].localPosition);
        Vector3 curPos = new Vector3(lastPos.x, this.transform.position.y, lastPos.z);
        distance += Vector3.Distance(this.transform.position, curPos);
        lastPos = curPos;

        for (int i = 1; i < m_WPItems.Count; i++)
        {
            Vector3 waypos = _wayPointManager.TransformPoint(m_WPItems[i].localPosition);
            curPos = new Vector3(waypos.x, this.transform.position.y, waypos.z);
            distance += Vector3.Distance(lastPos, curPos);
            lastPos = curPos;
        }
        return distance;
    }


    /// <summary>
    /// Chooses the sideways shift for the target. Avoiding without escaping keeps the given shift
    /// unchanged. Avoiding with escaping tries the left side first, then the right. Not avoiding
    /// clamps the previous shift to the waypoint widths or jitters it by up to 0.1.
    /// </summary>
    protected float ThinkNewEscapePoint(float WideLeft, float WideRight, int CurrentWaypointIndex, float CalculatedEscape,
        float CurrentRelativePos, eAIRoadPosition AIRoadPosition, Vector3 CurrentWaypointPosition)
    {
        m_DecidedEscape = 0;
        m_CalculatedEscape = CalculatedEscape;
        m_DecidedEscape = CalculatedEscape;

        m_DebugStateThinkNewEscapePoint = 0;
        //Think where might be a safe way to escape.
        if (AIWillAvoid && !AIWillEscape)
        {
            m_DebugStateThinkNewEscapePoint = 1;
        }
        else if (AIWillAvoid && AIWillEscape)
        {
            // A blocked side leaves m_DecidedEscape equal to the given shift.
            bool LeftSideIsMentioned = false;
            bool ICanGo = true;

            if (LeftSensorOK)
            {
                RaycastHit hitSide;
                // Two short rays, starting 0.5 either side of the bike in world x, point to the
                // bike's left and reach 0.5.
                Vector3 StartLeftSensorFront = m_MyRootTransform.position + new Vector3(-0.5f, 0.0f, 0.0f);
                Vector3 StartRightSensorFront = m_MyRootTransform.position + new Vector3(0.5f, 0.0f, 0.0f);
                Vector3 LeftSidesensorDirection = m_MyRootTransform.TransformDirection(-1.0f, 0, 0);
                if (ShowNavDebugLines)
                {
                    Debug.DrawRay(StartLeftSensorFront, LeftSidesensorDirection, Color.green);
                    Debug.DrawRay(StartRightSensorFront, LeftSidesensorDirection, Color.green);
                }

                if (Physics.Raycast(StartLeftSensorFront, LeftSidesensorDirection, out hitSide, 0.5f, AIRacerDedectionLayer) ||
                    Physics.Raycast(StartRightSensorFront, LeftSidesensorDirection, out hitSide, 0.5f, AIRacerDedectionLayer))
                {
                    if (ShowNavDebugLines)
                    {
                        Debug.DrawRay(StartLeftSensorFront, LeftSidesensorDirection, Color.black);
                        Debug.DrawRay(StartRightSensorFront, LeftSidesensorDirection, Color.black);
                    }
                    GameObject theParent = GetParent(hitSide.transform);
                    // Only a hit whose root carries a RouteManager blocks the side; any other hit
                    // leaves it open.
                    if (theParent.GetComponent(typeof(RouteManager)) != null)
                    {
                        ICanGo = false;
                    }
                }
                if (ICanGo)
                {
                    // With WideLeft 4 this picks 3 to 5; the sign is made negative below, so the
                    // shift moves left.
                    m_DecidedEscape = UnityEngine.Random.Range(WideLeft / 2, WideLeft) + 1;
                }
                LeftSideIsMentioned = true;
            }
            else if (RightSensorOK)
            {
                RaycastHit hitSide;
                // When the left sensor reported a racer, two rays starting 3 either side of the
                // bike in world x are cast along local right, reaching 3.
                Vector3 StartLeftSensorFront = m_MyRootTransform.position + new Vector3(-3f, 0.0f, 0.0f);
                Vector3 StartRightSensorFront = m_MyRootTransform.position + new Vector3(3f, 0.0f, 0.0f);
                Vector3 RightSidesensorDirection = m_MyRootTransform.TransformDirection(3.0f, 0, 0);
                if (ShowNavDebugLines)
                {
                    Debug.DrawRay(StartLeftSensorFront, RightSidesensorDirection, Color.yellow);
                    Debug.DrawRay(StartRightSensorFront, RightSidesensorDirection, Color.yellow);
                }

                if (Physics.Raycast(StartLeftSensorFront, RightSidesensorDirection, out hitSide, 3f, AIRacerDedectionLayer) ||
                    Physics.Raycast(StartRightSensorFront, RightSidesensorDirection, out hitSide, 3f, AIRacerDedectionLayer))
                {
                    if (ShowNavDebugLines)
                    {
                        Debug.DrawRay(StartLeftSensorFront, RightSidesensorDirection, Color.black);
                        Debug.DrawRay(StartRightSensorFront, RightSidesensorDirection, Color.black);
                    }
                    GameObject theParent = GetParent(hitSide.transform);
                    if (theParent.GetComponent(typeof(RouteManager)) != null)
                    {
                        ICanGo = false;
                    }
                }
                if (ICanGo)
                {
                    // With WideRight 4 this picks +3 to +5, toward the right.
                    m_DecidedEscape = UnityEngine.Random.Range(WideRight / 2, WideRight) + 1;
                }
            }
            // Only a successful left choice is negated; right choices stay positive.
            if (ICanGo && LeftSideIsMentioned)
            {
                m_DecidedEscape *= -1;
            }
            m_DebugStateThinkNewEscapePoint = 2;
        }
        else //AIWillAvoid False
        {
            // The previous shift is clamped to the side widths. With WideRight 3, a shift of 5
            // becomes 3; a shift of -1 within WideLeft becomes a random value from -1 to -0.9.
            if (m_CalculatedEscape > 0 &&
                Mathf.Abs(m_CalculatedEscape) > WideRight)
            {
                m_DecidedEscape = WideRight;
            }
            else if (m_CalculatedEscape < 0 &&
                     Mathf.Abs(m_CalculatedEscape) > WideLeft)
            {
                m_DecidedEscape = WideLeft * -1;
            }
            else
            {
                m_DecidedEscape = UnityEngine.Random.Range(CalculatedEscape, CalculatedEscape + 0.1f);
            }
            m_DebugStateThinkNewEscapePoint = 3;
        }
        // With side correction, on the Right lane a positive shift is flipped, and on the Left
        // lane a negative one is.
        if (UseSideCorrection)
        {
            if (AICurrentRoadPosition == eAIRoadPosition.Right && m_DecidedEscape > 0)
            {
                m_DecidedEscape *= -1;
            }
            if (AICurrentRoadPosition == eAIRoadPosition.Left && m_DecidedEscape < 0)
            {
                m_DecidedEscape *= -1;
            }
        }
        return m_DecidedEscape;
    }

    /// <summary>
    /// Every Transform within 5 units in front of the bike, excluding its own hierarchy. Each call
    /// scans all Transforms in the scene.
    /// </summary>
    public IList<Transform> findPlayersAroundMe()
    {
        IList<Transform> players = PhysisUtils.GetTListByDirectionAndDistance<Transform>(this.transform, 5);
        return players;
    }


    public void checkNeedback()
    {




    }
    
    /// <summary>
    /// Refills both lists from an OverlapSphere around the bike, skipping our own colliders. A
    /// collider counts as a rival when its root carries a RouteManager other than ours.
    /// </summary>
    void DetectAIs()
    {
        if (m_DetectedObjects == null)
        {
            m_DetectedObjects = new List<Collider>();
        }
        m_DetectedObjects.Clear();
        if (ThreatRivals == null)
        {
            ThreatRivals = new List<RouteManager>();
        }
        ThreatRivals.Clear();
        Collider[] detected = Physics.OverlapSphere(transform.position, DedectionRadius, AIRacerDedectionLayer);
        foreach (Collider detectedCol in detected)
        {
            if (!m_MyColliders.Contains(detectedCol))
            {
                m_DetectedObjects.Add(detectedCol);
                
                GameObject parent=null;
                parent = GetParent(detectedCol.transform);
                // GetParent returns the root, so a RouteManager on a child object isn't found.
                RouteManager detectedAi = parent.GetComponent<RouteManager>();
                if (detectedAi != null && parent != this.gameObject)
                {
                    ThreatRivals.Add(detectedAi);
                }
            }
        }

        OverlappedCount = m_DetectedObjects.Count;
        DedectedRacerCount = ThreatRivals.Count;
    }

    /// <summary>
    /// Recursively climbs to the scene root object of the hierarchy and returns it.
    /// </summary>
    GameObject GetParent(Transform ParentSeekingObject)
    {
        if (ParentSeekingObject.transform.parent != null)
        {
            return GetParent(ParentSeekingObject.transform.parent.transform);
        }
        return ParentSeekingObject.gameObject;
    }


    /// <summary>
    /// Runs a radar pass at most once per DedectionFrequency seconds. The order is: find rivals,
    /// steer from the threat, run the escape sensors, then retune the interval.
    /// </summary>
    public void ExecuteRadar()
    {
        // Recomputed on every call, so inspector changes to CollisionAvoidAngle apply at once.
        m_CollisionAvoidCos = Mathf.Cos(CollisionAvoidAngle * Mathf.Deg2Rad);

        NextDedectionCycle -= Time.deltaTime;
        if (NextDedectionCycle <= 0)
        {
            NextDedectionCycle = DedectionFrequency;
            DetectAIs();
            SteerFactor = CalculateSteer();
            // AIWillAvoid comes from the threat steer here, but CalculateEscaping, which runs
            // next, can set it true again.
            if (SteerFactor != 0)
            {
                AIWillAvoid = true;
            }
            else
            {
                AIWillAvoid = false;
            }

            CalculateEscaping();

            ReCalculateDedection(false);
        }
    }
    /// <summary>
    /// Retunes the radar interval from the base value. For a base of 1 s: exactly one rival while
    /// escaping gives 0.5 s, more than two rivals give 0.33 s, anything else gives 1 s, and
    /// ForceHalf gives 0.5 s. Duplicate entries in ThreatRivals count toward these numbers.
    /// </summary>
    void ReCalculateDedection(bool ForceHalf)
    {
        if (DedectionFrequency > 0)
        {
            if (ForceHalf == false)
            {
                if (ThreatRivals.Count == 1 && AIWillEscape)
                {
                    DedectionFrequency = DedectionFrequencyOriginal / 2;
                }
                else if (ThreatRivals.Count > 2)
                {
                    DedectionFrequency = DedectionFrequencyOriginal / 3;
                }
                else
                {
                    DedectionFrequency = DedectionFrequencyOriginal;
                }
            }
            else
            {
                DedectionFrequency = DedectionFrequencyOriginal / 2;
            }
        }
    }
    /// <summary>
    /// Reads the ObstacleAvoidTo flags and AICurrentRoadPosition. A side is usable when it is free
    /// of obstacles and the rival being passed isn't on it.
    /// </summary>
    private void DecideObstacleAvoid(bool CanAvoidToLeft, bool CaAvoidToRight, eAIRivalPosition AvoidingRivalPosition)
    {
        bool CanHardBrake = false;
        bool CanLeftAvoid = false;
        bool CanRightAvoid = false;
        if (ObstacleAvoidToLeft)
        {
            if (AvoidingRivalPosition == eAIRivalPosition.Left)
            {
                CanLeftAvoid = false;
            }
            else
            {
                CanLeftAvoid = true;
            }
        }
        if (ObstacleAvoidToRight)
        {
            if (AvoidingRivalPosition == eAIRivalPosition.Right)
            {
                CanRightAvoid = false;
            }
            else
            {
                CanRightAvoid = true;
            }
        }

        // With both sides usable the lane decides: on the Left lane SteerFactor is set to the
        // factor, on the Right lane the factor is subtracted, and otherwise nothing changes. With
        // one side usable the steer moves toward it: subtract for left, add for right.
        if (CanRightAvoid && CanLeftAvoid)
        {
            if (AICurrentRoadPosition == eAIRoadPosition.Left)
            {
                SteerFactor = ObstacleAvoidFactor;
            }
            else if (AICurrentRoadPosition == eAIRoadPosition.Right)
            {
                SteerFactor -= ObstacleAvoidFactor;
            }
        }
        else if (CanLeftAvoid && !CanRightAvoid)
        {
            SteerFactor -= ObstacleAvoidFactor;
        }
        else if (CanRightAvoid && !CanLeftAvoid)
        {
            SteerFactor += ObstacleAvoidFactor;
        }
        else
        {
            CanHardBrake = true;
        }

        // No usable side sets hard braking here; CalculateEscaping clears it later.
        if (CanHardBrake)
        {
            AIHardBraking = true;
        }
    }

    /// <summary>
    /// Picks one threat among the rivals, then returns a sidestep that depends on how the two
    /// headings compare.
    /// </summary>
    protected float CalculateSteer()
    {
        SteerCoef = 0;

        RouteManager threat = null;
        float leastCollisionTime = CollisionAvoidTime;
        Vector3 threatHisPosition = Vector3.zero;

        // A rival qualifies when its predicted meeting time lies in [0, least so far) and the
        // straight-line separation at that time is under DedectionRadius. The earliest such rival
        // wins.
        foreach (RouteManager rival in ThreatRivals)
        {
            if (rival != this)
            {
                float minSeparationDistance = DedectionRadius;

                float collisionTime = PredictCollisionTime(rival.gameObject);
                if (collisionTime >= 0 && collisionTime < leastCollisionTime)
                {
                    Vector3 ourPosition = Vector3.zero;
                    Vector3 hisPosition = Vector3.zero;

                    float separationDistance = ComputeNearestApproachPositions(rival, collisionTime, ref ourPosition, ref hisPosition);
                    if (separationDistance < minSeparationDistance)
                    {
                        leastCollisionTime = collisionTime;
                        threat = rival;
                        threatHisPosition = hisPosition;
                    }
                }
            }
        }



        if (threat != null)
        {

            // The threat's gamePlayer and user must be set, or this throws.
            Debug.Log("threat:" + threat.gamePlayer.user.userId);

            // The dot of the two forward vectors. Below -cos the bikes face opposite ways, above
            // +cos they face the same way, and otherwise they cross.
            float dotProduct = 0;
            if (threat.CachedTransform != null)
            {
                dotProduct = Vector3.Dot(gameObject.transform.forward, threat.CachedTransform.forward);
            }

            //Both AI running at the same way
            if (dotProduct < -m_CollisionAvoidCos)
            {
                // Opposite headings: step away from his predicted position; if he'll be on our
                // right, steer -CollisionAvoidFactor (left).
                Vector3 delta = threatHisPosition - Position;
                float tempDot = Vector3.Dot(delta, gameObject.transform.right);
                SteerCoef = tempDot > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;
            }
            //GET OUT TO FRONT OTHER RACER
            else if (dotProduct > m_CollisionAvoidCos)
            {
                // Same heading: step away from where he is now, and record his side for
                // DecideObstacleAvoid.
                Vector3 delta = threat.Position - Position;
                float tempDot = Vector3.Dot(delta, gameObject.transform.right);
                SteerCoef = tempDot > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;

                this.AIAvoidingRivalPosition = tempDot > 0 ? eAIRivalPosition.Right : eAIRivalPosition.Left;
            }
            else
            {

                // Crossing paths: steer 0.4 against his sideways motion, whether we are slower (or
                // he is stopped) or faster. Equal nonzero speeds leave SteerCoef at 0.
                if (this.Speed < threat.Speed || threat.Speed == 0)
                {
                    float tempDot = Vector3.Dot(gameObject.transform.right, threat.Velocity);
                    if (tempDot > 0)
                    {
                        SteerCoef = -0.4f;
                    }
                    else
                        SteerCoef = 0.4f;
                }
                else
                {

                    if (this.Speed > threat.Speed)
                    {
                        float tempDot = Vector3.Dot(gameObject.transform.right, threat.Velocity);
                        if (tempDot > 0)
                        {
                            SteerCoef = -0.4f;
                        }
                        else
                            SteerCoef = 0.4f;
                    }
                }
                Debug.Log("steerCoef:" + SteerCoef);
            }

        }
        else
        {
            AIAvoidingRivalPosition = eAIRivalPosition.NoRival;
        }
        return SteerCoef;
    }

    /// <summary>
    /// Time until the closest approach of two bikes: our position minus his, projected on the
    /// relative velocity and divided by the relative speed. If he is 10 m ahead at 5 m/s while we
    /// ride at 10 m/s, the projection is 10 and the speed 5, giving 2 s. A positive result means
    /// the gap is still closing.
    /// </summary>
    public float PredictNearestApproachTime(RouteManager other)
    {
        Vector3 myVelocity = this.Velocity;
        Vector3 otherVelocity = other.Velocity;
        Vector3 relVelocity = otherVelocity - myVelocity;
        float relSpeed = relVelocity.magnitude;

        // Equal velocities give 0 instead of dividing by zero.
        if (relSpeed == 0) return 0;

        Vector3 relTangent = relVelocity / relSpeed;

        Vector3 relPosition = Position - other.Position;
        float projection = Vector3.Dot(relTangent, relPosition);

        return projection / relSpeed;
    }

    /// <summary>
    /// The same projection as PredictNearestApproachTime, except that the other object's velocity
    /// is taken as its forward unit vector.
    /// </summary>
    public float PredictCollisionTime(GameObject other)
    {
        Vector3 myVelocity = this.Velocity;
        Vector3 otherVelocity = other.transform.forward;
        Vector3 relVelocity = otherVelocity - myVelocity;
        float relSpeed = relVelocity.magnitude;

        if (relSpeed == 0) return 0;

        Vector3 relTangent = relVelocity / relSpeed;

        Vector3 relPosition = Position - other.transform.position;
        float projection = Vector3.Dot(relTangent, relPosition);

        return projection / relSpeed;
    }

    /// <summary>
    /// Uses our current Speed and forward vector.
    /// </summary>
    protected float ComputeNearestApproachPositions(RouteManager other, float time, ref Vector3 ourPosition, ref Vector3 hisPosition)
    {
        return ComputeNearestApproachPositions(other, time, ref ourPosition, ref hisPosition, Speed, m_MyRootTransform.forward);
    }

    /// <summary>
    /// Straight-line extrapolation: both bikes move along their forward at Speed/3.6 m/s for the
    /// given time. For example, 36 km/h for 2 s covers 20 m. It returns the distance between the
    /// two predicted points, or 0 when the rival has no transform.
    /// </summary>
    protected float ComputeNearestApproachPositions(RouteManager other, float time, ref Vector3 ourPosition, ref Vector3 hisPosition, float ourSpeed, Vector3 ourForward)
    {
        if (other.CachedTransform == null) return 0;

        Vector3 myTravelDistance = ourForward * ourSpeed / 3.6f * time;
        Vector3 otherTravelDistance = other.CachedTransform.forward * other.Speed / 3.6f * time;

        ourPosition = Position + myTravelDistance;
        hisPosition = other.Position + otherTravelDistance;

        return Vector3.Distance(ourPosition, hisPosition);
    }





    /// <summary>
    /// Reacts only to a collider found by the last radar pass. A moving rival that is ahead and not
    /// slower than us by 5 km/h or more makes the bike steer away and soft-brake. If it is
    /// alongside or behind, the bike only steers away. A stopped rival or a non-rival makes it
    /// steer away and turn to face the current waypoint.
    /// </summary>
    void OnCollisionStay(Collision collisionInfo)
    {
        if (m_DetectedObjects == null)
        {
            return;
        }

        if (!m_AIReversing)
        {

            m_WatchingColliderCenterOffset = 0;
            // Find returns the collider or null, which Unity's object-to-bool conversion tests.
            if (m_DetectedObjects.Find(x => x == collisionInfo.collider))
            {
                m_WatchingCollider = collisionInfo.collider;

                Vector3 CenterDirection = collisionInfo.transform.position - Position;
                m_WatchingColliderCenterOffset = Vector3.Dot(CenterDirection, gameObject.transform.forward);
                RouteManager collisionRouteManager = (RouteManager)GetParent(m_WatchingCollider.transform).GetComponent(typeof(RouteManager));
                if (collisionRouteManager != null && collisionRouteManager.Speed > 0)
                {
                    // A rival more than 5 km/h slower and ahead by more than 0.2 takes neither
                    // branch, so nothing changes.
                    if (collisionRouteManager.Speed + 5 > Speed && m_WatchingColliderCenterOffset > 0.2f)
                    {
                        Vector3 delta = collisionInfo.transform.position - Position;
                        float tempDot = Vector3.Dot(delta, gameObject.transform.right);
                        // With a factor of 0.08, a collider on our right gives -0.18 and one on
                        // our left gives +0.18.
                        SteerFactor = tempDot > 0 ? -CollisionAvoidFactor - 0.1f : CollisionAvoidFactor + 0.1f;
                        AISoftBraking = true;
                    }
                    else if (m_WatchingColliderCenterOffset < 0.2f)
                    {
                        // The same sidestep without braking for a collider at or behind our
                        // centre.
                        Vector3 delta = collisionInfo.transform.position - Position;
                        float tempDot = Vector3.Dot(delta, gameObject.transform.right);
                        SteerFactor = tempDot > 0 ? -CollisionAvoidFactor - 0.1f : CollisionAvoidFactor + 0.1f;
                    }
                }
                else
                {
                    Vector3 delta = collisionInfo.transform.position - Position;
                    float tempDot = Vector3.Dot(delta, gameObject.transform.right);
                    // Here a collider on the right gives -0.28 and one on the left gives +0.08
                    // with the default factor.
                    SteerFactor = tempDot > 0 ? -CollisionAvoidFactor - 0.2f : CollisionAvoidFactor;
                    // Snaps the bike to face the current waypoint.
                    gameObject.transform.LookAt(m_WPItems[m_CurrentWaypointIndex]);
                }
            }
        }
    }

    /// <summary>
    /// Only the watched collider releases soft braking; other contacts ending change nothing.
    /// </summary>
    void OnCollisionExit(Collision collisionInfo)
    {
        if (m_WatchingCollider == collisionInfo.collider)
        {
            AISoftBraking = false;
            m_WatchingCollider = null;
        }
    }



    /// <summary>
    /// Casts sensor rays from _DistancePoint. Three forward rays on the racer layer decide braking
    /// or escaping for the nearest rival ahead. When enabled, five rays on the obstacle layer
    /// decide obstacle avoidance. Finding nothing ahead on the racer layer clears every brake and
    /// escape flag.
    /// </summary>
    void CalculateEscaping()
    {
        DistHit1 = 0;
        DistHit2 = 0;
        DistHit3 = 0;

        //Calculate sensor positions by multiplying angle with distance
        SideSensorWide = Mathf.Tan(SideSensorAngle * Mathf.Deg2Rad) * SideSensorDistance;
        // The widths use the current ForwardSensorDistance, which Update stretches with speed.
        ForwardSensorWide = Mathf.Tan(ForwardSensorAngle * Mathf.Deg2Rad) * ForwardSensorDistance;

        //==================Get new version of positions==================
        //== Get distance point position
        Transform DistanceTrans = m_CachedDistanceTransform;
        //== Calculate start positions of left different to distance transform, otherwise there will be two same side ray vectors!
        Vector3 StartSideSensorLeft = DistanceTrans.position +
                                      DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x - 0.35f));
        Vector3 StartSideSensorRight = DistanceTrans.position +
                                       DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x + 0.35f));

        //== Calculate WIDE vectors for front sensor
        Vector3 ForwardSensorDirection = DistanceTrans.TransformDirection(Vector3.forward * ForwardSensorDistance);
        // Raycast takes these as directions only; its max distance argument sets the range.
        Vector3 LeftSidesensorDirection = DistanceTrans.TransformDirection(Vector3.left * ForwardSensorWide + Vector3.forward * ForwardSensorDistance);
        Vector3 RightSidesensorDirection = DistanceTrans.TransformDirection(Vector3.right * ForwardSensorWide + Vector3.forward * ForwardSensorDistance);

        Vector3 StartObstacleSensorLeft = DistanceTrans.position +
                                          DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x - 0.5f));
        Vector3 StartObstacleSensorRight = DistanceTrans.position +
                                           DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x + 0.5f));

        Vector3 ObstacleLeftSidesensorDirection = DistanceTrans.TransformDirection(Vector3.left * SideSensorWide + Vector3.forward * SideSensorDistance);
        Vector3 ObstacleRightSidesensorDirection = DistanceTrans.TransformDirection(Vector3.right * SideSensorWide + Vector3.forward * SideSensorDistance);

        //Repeat for reverse.
        Vector3 StartReverseSensorLeft = DistanceTrans.position +
                                         DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x - 0.5f));
        Vector3 StartReverseSensorRight = DistanceTrans.position +
                                          DistanceTrans.TransformDirection(Vector3.right * (DistanceTrans.localPosition.x + 0.5f));
        // Sideways rays along the distance point's local x, each WallSensorDistance long.
        Vector3 ReverseLookLeft = DistanceTrans.TransformDirection(-WallSensorDistance, 0, 0);
        Vector3 ReverseLookRight = DistanceTrans.TransformDirection(WallSensorDistance, 0, 0);

        //==================Get new version of positions==================

        if (ShowNavDebugLines)
        {
            Debug.DrawRay(DistanceTrans.position, ForwardSensorDirection, Color.blue);

            Debug.DrawRay(StartSideSensorLeft, LeftSidesensorDirection, Color.blue);
            Debug.DrawRay(StartSideSensorRight, RightSidesensorDirection, Color.blue);

            Debug.DrawRay(StartReverseSensorLeft, ReverseLookLeft, Color.magenta);
            Debug.DrawRay(StartReverseSensorRight, ReverseLookRight, Color.magenta);
        }

        RaycastHit forwardHit;
        RaycastHit leftForwardHit;
        RaycastHit rightForwardHit;
        RaycastHit leftSideHit;
        RaycastHit rightSideHit;

        bool ObstacleIsBlocking = false;

        // Each ray writes its own hit; a ray that misses leaves a default hit whose transform is
        // null.
        if (Physics.Raycast(DistanceTrans.position, ForwardSensorDirection, out forwardHit, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            ObstacleIsBlocking = true;
        }
        if (Physics.Raycast(StartSideSensorLeft, LeftSidesensorDirection, out leftForwardHit, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            ObstacleIsBlocking = true;
        }
        if (Physics.Raycast(StartSideSensorRight, RightSidesensorDirection, out rightForwardHit, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            ObstacleIsBlocking = true;
        }

        if (ObstacleIsBlocking)
        {
            // Trigger colliders are ignored, and their distance stays 0.
            if (forwardHit.transform != null && !forwardHit.collider.isTrigger)
                DistHit1 = forwardHit.distance;
            if (leftForwardHit.transform != null && !leftForwardHit.collider.isTrigger)
                DistHit2 = leftForwardHit.distance;
            if (rightForwardHit.transform != null && !rightForwardHit.collider.isTrigger)
                DistHit3 = rightForwardHit.distance;

            // Only hits with a distance above 0 are candidates.
            lDist.Clear();
            if (DistHit1 > 0)
                lDist.Add(forwardHit);
            if (DistHit2 > 0)
                lDist.Add(leftForwardHit);
            if (DistHit3 > 0)
                lDist.Add(rightForwardHit);

            if (lDist.Count > 0)
            {
                // Ascending order, so the nearest hit comes first.
                lDist.Sort((RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
                TargetHit = lDist[0];

                m_LastDedectedObjectName = TargetHit.collider.name;
                GameObject parent = GetParent(TargetHit.transform);
                RouteManager routeItem = (RouteManager)parent.GetComponent(typeof(RouteManager));
                // Hits whose root has no RouteManager change no flags in this branch.
                if (routeItem != null)
                {
                    // Only while we are faster does the approach time choose between braking and
                    // escaping.
                    if (this.Speed - routeItem.Speed > 0)
                    {
                        m_PredictedAiCollisionTime = PredictNearestApproachTime(routeItem);
                        // DecideBreaking also halves the radar interval whenever the time is 0.5 s
                        // or more.
                        if (DecideBreaking(m_PredictedAiCollisionTime))
                        {
                            //毫無生氣，碰撞時間少於一定時間，速度大於上限，就踩煞車
                            if (m_PredictedAiCollisionTime <= 0.55f && Speed > 30)
                            {
                                // For example, 0.3 s at 40 km/h ends with only hard braking set,
                                // and 0.1 s with only super braking.
                                AISoftBraking = true;
                                if (m_PredictedAiCollisionTime <= 0.4f)
                                {
                                    AISoftBraking = false;
                                    AIHardBraking = true;
                                }
                                if (m_PredictedAiCollisionTime <= 0.2f)
                                {
                                    AISoftBraking = false;
                                    AIHardBraking = false;
                                    AISuperBraking = true;
                                }

                                AIBrakingForForwardCollision = true;
                            }
                        }
                        else
                        {
                            // With the meeting under 1 s, the diagonal racer rays look for a free
                            // side. If either is free the bike escapes; if neither is, escaping is
                            // turned off.
                            if (m_PredictedAiCollisionTime < 1)
                            {
                                LeftSensorOK = true;
                                RightSensorOK = true;
                                if (Physics.Raycast(StartObstacleSensorLeft, ObstacleLeftSidesensorDirection, out leftSideHit, SideSensorDistance,
                                    AIRacerDedectionLayer))
                                {
                                    LeftSensorOK = false;
                                }
                                if (Physics.Raycast(StartObstacleSensorRight, ObstacleRightSidesensorDirection, out rightSideHit, SideSensorDistance,
                                    AIRacerDedectionLayer))
                                {
                                    RightSensorOK = false;
                                }
                                if (LeftSensorOK || RightSensorOK)
                                {
                                    AIWillAvoid = true;
                                    AICanEscape = true;
                                    AIWillEscape = true;
                                }
                                else
                                {
                                    AICanEscape = false;
                                    AIWillEscape = false;
                                }

                            }
                            // Above 30 km/h, under 0.65 s, braking overrides any escape that was
                            // just chosen.
                            if (m_PredictedAiCollisionTime <= 0.65f && Speed > 30)
                            {
                                AICanEscape = false;
                                AIWillEscape = false;

                                AISoftBraking = true;
                                if (m_PredictedAiCollisionTime <= 0.4f)
                                {
                                    AISoftBraking = false;
                                    AIHardBraking = true;
                                }
                                if (m_PredictedAiCollisionTime <= 0.2f)
                                {
                                    AISoftBraking = false;
                                    AIHardBraking = false;
                                    AISuperBraking = true;
                                }



                                AIBrakingForForwardCollision = true;
                            }
                        }
                    }
                    else
                    {
                        // When we are not faster than the rival ahead, all brakes and escapes are
                        // released. Soft braking comes back only for a positive approach time of
                        // at most 0.03 s above 20 km/h.
                        if (AISoftBraking)
                        {
                            AISoftBraking = false;
                        }

                        if (AIHardBraking)
                        {
                            AIHardBraking = false;
                        }
                        if (AISuperBraking)
                        {
                            AISuperBraking = false;
                        }
                        AICanEscape = false;
                        AIWillEscape = false;
                        AIBrakingForForwardCollision = false;

                        m_PredictedAiCollisionTime = PredictNearestApproachTime(routeItem);
                        if (m_PredictedAiCollisionTime > 0 && m_PredictedAiCollisionTime <= 0.03f && Speed > 20)
                        {
                            AISoftBraking = true;
                        }

                    }
                }
            }
        }
        else
        {
            // With nothing ahead the sensor shrinks back to its inspector length; Update stretches
            // it again next frame.
            ForwardSensorDistance = ForwardSensorDistanceOriginal;

            if (AISoftBraking)
            {
                AISoftBraking = false;
            }
            if (AIHardBraking)
            {
                AIHardBraking = false;
            }
            if (AISuperBraking)
            {
                AISuperBraking = false;
            }
            AICanEscape = false;
            AIWillEscape = false;
            AIBrakingForForwardCollision = false;

        }

        // The rays are tried in order, and the first hit fills obstacleHit.
        if (ObstacleAvoidingEnabled && !m_AIReversing)
        {
            RaycastHit obstacleHit;
            if (Physics.Raycast(DistanceTrans.position, ForwardSensorDirection, out obstacleHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||
                Physics.Raycast(StartSideSensorLeft, LeftSidesensorDirection, out obstacleHit, ObstacleDetectionDistance,
                    ObstacleDedectionLayer) ||
                Physics.Raycast(StartSideSensorRight, RightSidesensorDirection, out obstacleHit, ObstacleDetectionDistance,
                    ObstacleDedectionLayer) ||
                Physics.Raycast(StartReverseSensorLeft, ReverseLookLeft, out obstacleHit, WallSensorDistance, ObstacleDedectionLayer) ||
                Physics.Raycast(StartReverseSensorRight, ReverseLookRight, out obstacleHit, WallSensorDistance, ObstacleDedectionLayer))
            {
                // The prediction uses the obstacle's forward vector as its velocity.
                float PredictedCollisionTime = PredictCollisionTime(obstacleHit.transform.gameObject);
                // Side probes run only on a hit while the stored time is 0. The next hit just
                // clears it, keeping ObstacleIsAvoiding and the side flags.
                if (PredictedCollisionTimeOld == 0)
                {
                    PredictedCollisionTimeOld = PredictedCollisionTime;

                    ObstacleIsAvoiding = true;

                    if (ShowNavDebugLines)
                    {
                        Debug.DrawRay(StartObstacleSensorLeft, ObstacleLeftSidesensorDirection, Color.magenta);
                        Debug.DrawRay(StartObstacleSensorRight, ObstacleRightSidesensorDirection, Color.magenta);
                    }
                    ObstacleAvoidToLeft = true;
                    ObstacleAvoidToRight = true;
                    if (Physics.Raycast(StartObstacleSensorLeft, ObstacleLeftSidesensorDirection, out leftSideHit, SideSensorDistance, ObstacleDedectionLayer))
                    {
                        ObstacleAvoidToLeft = false;
                    }
                    if (Physics.Raycast(StartObstacleSensorRight, ObstacleRightSidesensorDirection, out rightSideHit, SideSensorDistance,
                        ObstacleDedectionLayer))
                    {
                        ObstacleAvoidToRight = false;
                    }
                }
                else
                {
                    PredictedCollisionTimeOld = 0;
                }
            }
            else
            {
                ObstacleIsAvoiding = false;
            }
            // Runs on every pass while avoiding, so SteerFactor can change by ObstacleAvoidFactor
            // each pass.
            if (ObstacleIsAvoiding)
            {
                DecideObstacleAvoid(ObstacleAvoidToLeft, ObstacleAvoidToRight, AIAvoidingRivalPosition);
            }
        }
    }

    /// <summary>
    /// Under 0.5 s it brakes for an UnConfident bike, a Stressed AllRounder, or whenever escaping
    /// isn't possible; otherwise it doesn't. For example, 0.4 s with AICanEscape false brakes.
    /// </summary>
    bool DecideBreaking(float PredictedColTime)
    {
        bool DecideItBreaks = false;
        if (PredictedColTime < 0.5f)
        {
            if (AIStateBehavior == eAIBehavior.UnConfident)
            {
                DecideItBreaks = true;
            }
            else if (AIStateBehavior == eAIBehavior.AllRounder && AIStressBehavior == eAIStress.Stressed)
            {
                DecideItBreaks = true;
            }
            if (!AICanEscape)
            {
                DecideItBreaks = true;
            }
        }
        else
        {
            // A meeting 0.5 s or more away halves the radar interval.
            ReCalculateDedection(true);
        }

        return DecideItBreaks;
    }




    /// <summary>
    /// Takes the waypoint index from gamePlayer, turns the bike to face that waypoint and sends its
    /// slope. Call it after gamePlayer.currentWaypointIndex is set.
    /// </summary>
    public void CalCurrentIndex() {
        this.m_CurrentWaypointIndex = this.gamePlayer.currentWaypointIndex;

        // The last index and any higher one wrap to 0; with 10 waypoints, 9 becomes 0.
        if (this.m_CurrentWaypointIndex >= this.m_WPItems.Count - 1)
        {
            this.m_CurrentWaypointIndex = 0;
        }

        this.transform.LookAt(this.m_WPItems[this.m_CurrentWaypointIndex]);
        Debug.Log("m_CurrentWaypointIndex:" + m_CurrentWaypointIndex);

        calSlope();
    }

    //Puts the bike on the road: the road height between the waypoint behind and the one ahead
    public void OnGroundCheck()
    {
        Vector3 ahead = m_WPItems[m_CurrentWaypointIndex].position;
        float height = ahead.y;
        // At index 0 there is no waypoint behind, so the height of waypoint 0 is used.
        if (m_CurrentWaypointIndex > 0)
        {
            Vector3 behind = m_WPItems[m_CurrentWaypointIndex - 1].position;
            Vector3 road = new Vector3(ahead.x - behind.x, 0f, ahead.z - behind.z);
            Vector3 ridden = new Vector3(transform.position.x - behind.x, 0f, transform.position.z - behind.z);
            float length2 = Vector3.Dot(road, road);
            // t measures how far along the leg from behind to ahead the bike has come, in the
            // ground plane, clamped to 0..1. A zero-length leg uses the height ahead. With behind
            // at (0,1,0), ahead at (10,3,0) and the bike at x = 4, t is 0.4 and the height 1.8.
            float t = length2 > 0f ? Mathf.Clamp(Vector3.Dot(ridden, road) / length2, 0f, 1f) : 1f;
            height = Mathf.Lerp(behind.y, ahead.y, t);
        }
        transform.position = new Vector3(transform.position.x, height, transform.position.z);
    }

    #region Accessor
    /// <summary>
    /// Forward times Speed in m/s, for example 36 km/h gives 10 m/s along forward. It comes from
    /// the rounded km/h value, not the rigidbody.
    /// </summary>
    public Vector3 Velocity
    {
        get
        {
            if (transform == null) return Vector3.zero;
            return m_MyRootTransform.forward * m_VehicleSpeed / 3.6f;
        }
    }

    /// <summary>
    /// Rounded km/h; FixedUpdate writes it, and rivals read it through this property.
    /// </summary>
    public float Speed
    {
        get { return m_VehicleSpeed; }
        set { m_VehicleSpeed = value; }
    }

    public Transform CachedTransform
    {
        get { return transform; }
    }

    public GameObject CachedGameObject
    {
        get { return gameObject; }
    }

    public Vector3 Position
    {
        get { return transform.position; }
    }

    /// <summary>
    /// The shift passed into the last ThinkNewEscapePoint call, not the one it returned.
    /// </summary>
    public float EscapeDistance
    {
        get { return m_CalculatedEscape; }
    }

    #endregion

    #region Result
    /// <summary>
    /// Sends a lap-finished message (610) to the game server. It carries session and player ids
    /// from GameDataManager and an 8-byte body: the match id as Int32, then the race time as a
    /// float.
    /// </summary>
    private void processLoopResult()
    {
        NetPackage netPackage;

        netPackage = new NetPackage();
        netPackage.Header = 0xBD;//(0xbd = 1011 1101)
        netPackage.SessionId = GameDataManager.getInstance().SessionID;
        // The current millisecond, so ids lie between 0 and 999.
        netPackage.MessageId = System.DateTime.Now.Millisecond;
        netPackage.MessageType = (int)MessageType.CMD_3D_GAME_LOOP_FINISHED;
        netPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        // 8 bytes are one 4-byte int plus one 4-byte float. Each write returns the offset for the
        // next write.
        byte[] byteData = new byte[8];

        int offset = 0;
        offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, byteData, offset);
        offset = NetPackage.writeFloat(this.gameManager.RaceTime, byteData, offset);

        netPackage.ByteData = byteData;

        netPackage.populateNetPackage();

        NetworkManager.getInstance().SendServerMessage(netPackage.netPackageBytes());
    }
    #endregion

    #region CalSlope
    /// <summary>
    /// Slope of the leg from the current waypoint to the next one, wrapping to 0 after the last:
    /// rise over horizontal run. For example, 1 m up over 20 m gives 0.05. It is set on BikeControl
    /// and sent as JSON in a type-3 client packet.
    /// </summary>
    private void calSlope() {
        //calculate slope
        Vector3 currentPosition = m_WPItems[m_CurrentWaypointIndex].position;
        int nextIndex = m_CurrentWaypointIndex + 1;
        if (m_CurrentWaypointIndex == m_WPItems.Count - 1)
        {
            nextIndex = 0;
        }
        Vector3 nextPosition = m_WPItems[nextIndex].position;
        bikeScript.slope = (nextPosition.y - currentPosition.y) / new Vector3(nextPosition.x - currentPosition.x, 0f, nextPosition.z - currentPosition.z).magnitude;

        ClientPacket clientPacket = new ClientPacket();
        clientPacket.head = 0xBD;
        clientPacket.type = 3;
        // Invariant culture keeps a dot as the decimal separator on any device locale, so the JSON
        // number stays readable.
        string jsonStr = "{\"slope\":" + this.bikeScript.slope.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        clientPacket.data = jsonStr;
        clientPacket.length = jsonStr.Length + 7;
        NetworkManager.getInstance().SendClientMessage(clientPacket.netPackageBytes());
    }

    /// <summary>
    /// Distance races (matchType 3) end for the controlled bike once ridden metres reach
    /// matchMiles. With 5000, the race ends at the first step where distance reaches 5000.
    /// </summary>
    private void checkRaceFinished() {
        MatchInfo matchInfo = GameDataManager.getInstance().MatchInfo;
        if (matchInfo.matchType == 3 && this.distance >= matchInfo.matchMiles && this.bikeScript.activeControl)
        {
            gameManager.IsRaceFinished = true;
            bikeScript.Stopped = true;
        }
    }

    #endregion


    //算最近航點
    private int GetClosestWayPoint () {
        int result = m_CurrentWaypointIndex;
        if (result!=m_WPItems.Count - 1) {
            float closeDistance = 0;
            for (int i = m_CurrentWaypointIndex; i < m_WPItems.Count; i++)
            {
                Vector3 currentPosition = m_WPItems[i].position;
                ProbableWaypointPositionNew = new Vector3(currentPosition.x, transform.position.y, currentPosition.z + m_EscapeDistance);
                RelativeWaypointPositionNew = transform.InverseTransformPoint(ProbableWaypointPositionNew);

                float inFront = Vector3.Dot(transform.forward, RelativeWaypointPositionNew);
                if (inFront > 0) {
                    float distance = Vector3.Distance(transform.position, RelativeWaypointPositionNew);
                    if (closeDistance == 0)
                    {
                        closeDistance = distance;
                        result = i;
                    }
                    if (distance < closeDistance)
                    {
                        closeDistance = distance;
                        result = i;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Moves slow to normal, normal to fast, and fast (or any other track) to normal, then reloads
    /// the waypoint list.
    /// </summary>
    private void changeTrack() {
        if (wayPointManagerScript == normalWayTrackManager)
        {
            wayPointManagerScript = fastWayTrackManager;
        }
        else if (wayPointManagerScript == slowWayTrackManager)
        {
            wayPointManagerScript = normalWayTrackManager;
        }
        else
        {
            wayPointManagerScript = normalWayTrackManager;
        }
        GetWaypoints();
    }
}
