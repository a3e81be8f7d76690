/*
 * Simulates a rider's bicycle on a Rigidbody with two generated WheelColliders and steers it along
 * a waypoint loop while sensing rivals and obstacles. Outside code feeds throttle, device speed
 * and cadence through ChangeBikeData; FixedUpdate turns them into gears, rpm, wheel torque,
 * braking, friction and effects, cutting throttle when the simulated speed runs ahead of the
 * device speed. Update smooths steer toward the waypoint plus the radar's SteerFactor, leans the
 * visual body, then runs the radar, route and finish checks. Awake needs scene objects GameManager
 * and _WayPointManager, and both update loops idle while stoped is true, as Awake leaves it.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using EvdeDor.Entites;
public class BikeControl : MonoBehaviour
{
    /// <summary>
    /// Chooses how FixedUpdate builds accel while activeControl is true: simple follows mythrottle
    /// unless speed runs ahead of deviceSpeed, touch takes accelFwd or accelBack and eases steer
    /// toward steerAmount by 0.07 per step.
    /// </summary>
    public ControlMode controlMode = ControlMode.simple;
    /// <summary>
    /// Selects the controlMode branch in FixedUpdate, and only a bike with this set marks the race
    /// finished, advances CurrentLoop or sends loop results in CalculateRoute and
    /// checkRaceFinished.
    /// </summary>
    public bool activeControl;
    /// <summary>
    /// Any positive value puts 60000 brake torque on both wheels for one physics step; FixedUpdate
    /// zeroes it after the wheel loop.
    /// </summary>
    private float brakeValue;
    private float lastAccel;
    /// <summary>
    /// Speed reported by ChangeBikeData; while it is 0 the simulated speed reads 0, and otherwise
    /// throttle is withheld when the floored simulated speed is ahead of it.
    /// </summary>
    public float deviceSpeed;
    public bool gameStarted;

    #region Wheels Setup
    [System.Serializable]
    public class BikeWheels
    {
        public ConnectWheel wheels;
        public WheelSetting setting;
    }
    [System.Serializable]
    public class ConnectWheel
    {
        public Transform wheelFront;
        public Transform wheelBack;
        public Transform AxleFront;
        public Transform AxleBack;
    }
    [System.Serializable]
    public class WheelSetting
    {
        public float Radius = 0.3f;
        public float Weight = 1000;
        /// <summary>
        /// Serves as the WheelCollider suspension distance and as the range the visual axle may
        /// move above or below its rest height; an airborne wheel drops to the lower end.
        /// </summary>
        public float Distance = 0.2f;
    }
    #endregion

    #region Bike Components
    [System.Serializable]
    public class BikeLights
    {
        public Light[] brakeLights;
    }
    [System.Serializable]
    public class BikeSounds
    {
        public AudioSource lowCrash;
        public AudioSource nitro;
        public AudioSource switchGear;
    }
    [System.Serializable]
    public class BikeParticles
    {
        public GameObject brakeParticlePrefab;
        public ParticleSystem shiftParticle1;
        public ParticleSystem shiftParticle2;
    }
    [System.Serializable]
    public class HitGround
    {
        /// <summary>
        /// When the surface under a wheel matches this entry and grounded is set, the wheel emits
        /// particles and plays its ground sound above speed 5 unless braking.
        /// </summary>
        public bool grounded;
        /// <summary>
        /// Compared with CompareTag against the collider under each grounded wheel; if several
        /// entries match, the last one decides sound, colour and grounded.
        /// </summary>
        public string tag = "street";
        public AudioClip brakeSound;
        public AudioClip groundSound;
        public Color brakeColor;
    }
    [System.Serializable]
    public class BikeSetting
    {
        public bool showNormalGizmos;
        public HitGround[] hitGround;
        public Transform bikerMan;
        /// <summary>
        /// Fixed camera transforms that BikeCamera copies when its Switch selects one.
        /// </summary>
        public List<Transform> cameraSwitchView;
        public Transform MainBody;
        public Transform bikeSteer;
        public Transform bikerPlayer;
        /// <summary>
        /// Upper clamp in degrees for the visual wheelie pitch, which grows at speedWheelie × 1.3
        /// per second while power-shifting and falls back twice as fast.
        /// </summary>
        public float maxWheelie = 40f;
        public float speedWheelie = 30;
        /// <summary>
        /// Rear-wheel slip target while braking under throttle; rear forward and sideways stiffness
        /// become stiffness / slip, so 3 leaves a third of the grip.
        /// </summary>
        public float slipBrake = 3;
        public float springs = 35000f;
        public float dampers = 4000f;
        public float bikePower = 120f;
        public float shiftPower = 150f;
        public float brakePower = 8000f;
        /// <summary>
        /// Rigidbody centre of mass while not crashed; FixedUpdate also rewrites its z between
        /// -0.25 and 0.25 while braking in a low gear, so the stored setting itself changes at
        /// runtime.
        /// </summary>
        public Vector3 shiftCentre = new Vector3(0, -0.6f, 0);
        /// <summary>
        /// Front wheel's largest steer angle, also the divisor and upper clamp of the speed factor
        /// that narrows steering, and the scale from steer to the visual lean angle.
        /// </summary>
        public float maxSteerAngle = 30;
        public float maxTurn = 1.5f;
        /// <summary>
        /// Automatic shifting goes down below shiftDownRPM above gear 1 and up above shiftUpRPM;
        /// the span from idleRPM to shiftUpRPM also maps motorRPM onto engine pitch.
        /// </summary>
        public float shiftDownRPM = 1500f;
        public float shiftUpRPM = 8000f;
        public float idleRPM = 700;
        public bool automaticGear = true;
        /// <summary>
        /// Ratios indexed by currentGear, index 0 being the negative one; engine rpm and wheel
        /// torque are multiplied by the selected ratio, and torque below zero is floored at 0.
        /// </summary>
        public float[] gears = new float[] { 
            -10, 9, 6f, 4.5f, 3f, 2.5f
        };
        public float stiffness = 1;
        /// <summary>
        /// Speed caps for gear 0 and for gears above 0; past them the drive wheel gets no motor
        /// torque and 2000 brake torque.
        /// </summary>
        public float LimitBackwardSpeed = 60f;
        public float LimitForwardSpeed = 220f;
    }
    #endregion

    #region Wheels
    /// <summary>
    /// Per-wheel runtime record linking the visual wheel and axle to the WheelCollider made for it;
    /// rotation is the accumulated spin angle of the mesh and startPos the axle's rest position for
    /// suspension clamping.
    /// </summary>
    private class WheelComponent
    {
        public Transform wheel;
        public Transform axle;
        public WheelCollider collider;
        public Vector3 startPos;
        public float rotation;
        public float maxSteer;
        public bool drive;
        public float pos_y;
    }
    #endregion  

    #region Object Parts Variables
    [HideInInspector]
    public bool crash;
    [HideInInspector]
	public float steer;
    [HideInInspector]
	public  bool brake;
    public bool shouldBrake;//set by the route AI
    /// <summary>
    /// Divides rear-wheel friction stiffness; above 1 it softens grip, and it eases back toward 1
    /// whenever the wheel is not braking.
    /// </summary>
    private float slip;
    [HideInInspector]
    public bool Backward;
    [HideInInspector]
	public  float steer2;
    private float accel;
    private Quaternion SteerRotation;
    private float MotorRotation;
    /// <summary>
    /// Allows the power shift only while set: cleared when powerShift hits 0 and set again once
    /// powerShift refills past 20.
    /// </summary>
    private bool shifmotor;
    [HideInInspector]
	public  bool shift;
    private float flipRotate;
    [HideInInspector]
	public float speed;

    /// <summary>
    /// Time since level load before which ShiftUp and ShiftDown do nothing; set 1 s ahead after an
    /// up-shift and 0.1 s after a down-shift.
    /// </summary>
    private float shiftDelay;
	public Transform wheelSteer;
	public Transform modelWheelSteer;
	private AudioSource audioSource;
	[HideInInspector]
	public int currentGear;
	[HideInInspector]
	public float motorRPM;
	/// <summary>
	/// Target rpm smoothed toward 5500 × accel; a drive wheel spinning faster than it gets no motor
	/// torque, and braking drops it to 0.
	/// </summary>
	private float wantedRPM;
	/// <summary>
	/// Spin angle saved while a wheel is not braking; a braking wheel is reset to it before the
	/// step's spin is added.
	/// </summary>
	private float w_rotate;
	private Rigidbody myRigidbody;
	private bool shifting;
	/// <summary>
	/// Visual pitch in degrees on MainBody; while nonzero, ground effects and suspension follow
	/// only the rear wheel.
	/// </summary>
	private float Wheelie;
	private Quaternion deltaRotation1;
	private Quaternion deltaRotation2;
	/// <summary>
	/// Drives the rider animation speed as cad / 30, so 60 plays the running clip at twice its
	/// rate.
	/// </summary>
	public float cad;//车轮cad
    /// <summary>
    /// Rise over horizontal run from the current waypoint to the next, set by calSlope.
    /// </summary>
    public float slope;//当前坡度斜率
    public bool LimitEngineSpeed;

    [HideInInspector]
    public float accelFwd;
    [HideInInspector]
    public float accelBack;
    [HideInInspector]
    public float steerAmount;
    /// <summary>
    /// Throttle value copied into accel when the speed check allows it.
    /// </summary>
    public float mythrottle;
    public BikeWheels bikeWheels;
	public BikeLights bikeLights;
	public BikeSounds bikeSounds;
	public BikeParticles bikeParticles;
	public BikeSetting bikeSetting;

    private Animator playerAnimator;
    /// <summary>
    /// Index 0 is the steered, undriven front wheel; index 1 the driven rear wheel that also gets
    /// braking-only and slip handling.
    /// </summary>
    private WheelComponent[] wheels;

    [HideInInspector]
    public bool grounded = true;

    [HideInInspector]
    public float curTorque = 100;
    [HideInInspector]
    public float powerShift = 100f;

    public float EngineMinRPM = 1000f;
    public float EngineMaxRPM = 8000f;
    public float GearDownRPM = 4500f;
    public float GearUpRPM = 7000f;
    public float ClutchTime = 0.2f;


    /// <summary>
    /// Torque-curve parameters read by CalcEngineTorque: peak torque at EngineTorqueRPM and peak
    /// power in kW at EnginePowerRPM.
    /// </summary>
    public float EngineMaxTorque = 350f;
    public float EngineTorqueRPM = 4000f;
    public float EngineMaxPowerKw = 75f;
    public float EnginePowerRPM = 6500f;
    public float EngineInteria = 1f;//your maximum engine inertia in kg*m^2
    public float EngineFriction = 10f;//Engine internal friction coefficient
    public float EngineRPMFriction = 1f;//Dissipation of power for revving the engine
    public float LimitSpeedTo = 100f;
    public float[] Gears = new float[] { -4.0f, 0f/* 空挡*/, 4.0f, 2.5f, 1.78f, 1.36f, 1.1f, 0.89f };
    /// <summary>
    /// Torque factor indexed by motorRPM / 250; entries 7 and 8 (1750 to 2250 rpm) give the full
    /// 1.0 and the last gives 0.05. Example: motorRPM 1800 gives index 7 and factor 1.0; 5300 gives
    /// index 21 and 0.05.
    /// </summary>
    private float[] efficiencyTable = new float[] { 
	    		0.6f,0.65f,0.7f,0.75f,0.8f,0.85f,0.9f,1.0f,1.0f,0.95f //--- 0 - 2500
	    		,0.8f ,0.7f ,0.6f ,0.5f ,0.45f ,0.4f ,0.36f ,0.33f ,0.3f ,0.2f //    250 <-> 5000
	    		,0.1f ,0.05f  //--- 5250 - 5500 
    };
	    private float efficiencyTableStep = 250f;// //--- rpm step 
	                                             //true=neutral / false =! Neutral
	[HideInInspector]
    public bool NeutralGear = true;
    /// <summary>
    /// Particle objects per wheel, indexed by loop position and created on first ground contact;
    /// two wheels use the first two slots.
    /// </summary>
    private GameObject[] Particle = new GameObject[4];
    [HideInInspector]
    public bool stoped = true;
	/// <summary>
	/// A waypoint counts as reached when the shifted target lies within a random distance between
	/// nextWPCoef and nextWPCoef + 1, re-drawn each frame.
	/// </summary>
	public float nextWPCoef = 3f;
    [HideInInspector]
    public float SteerSmoothingLow = 10f, SteerSmoothingHigh = 20f;
    #endregion

    //===================AI=================
    #region AI Variables       
    public string m_LastMessage = string.Empty;
    /// <summary>
    /// Name of the collider the nearest forward racer ray hit in the last CalculateEscaping.
    /// </summary>
    public string m_LastDedectedObjectName = string.Empty;

    //=============
    public Transform _wayPointManager= null;
    WayPointManager wayPointManagerScript = null;

    public bool ShowNavDebugLines = true;
    public bool DrawCollisonGizmo = true;

    [HideInInspector]
    private List<Transform> m_WPItems;
    private int m_CurrentWaypointIndex;
    public Vector3 ProbableWaypointPosition;
    public Vector3 RelativeWaypointPosition;
    public Vector3 ProbableWaypointPositionNew;
    public Vector3 RelativeWaypointPositionNew;
    /// <summary>
    /// Steer toward the current target, as the target's local x divided by its distance, so roughly
    /// -1 to 1.
    /// </summary>
    public float RGKSteerFirst = 0;
    private float RGKSteerCorrectionFactor;
    public bool m_IsSteeringLocked;
    private float m_NextWPDistance;
    private float m_DirectionFactor;
    //=====
    private bool WillReCalculate = false;

    //====

    // Radar
    [HideInInspector]
    public bool RandomizeBehaviors = false;
    [HideInInspector]
    public eAIProLevel AILevelBehavior = eAIProLevel.Pro;
    [HideInInspector]
    public eAIBehavior AIStateBehavior = eAIBehavior.Confident;
    [HideInInspector]
    public eAIStress AIStressBehavior = eAIStress.Normal;
    public bool m_RandomizeSpeedFactorOnStart = true;
    public LayerMask AIRacerDedectionLayer;
    public LayerMask ObstacleDedectionLayer;
    [HideInInspector]
    private float DedectionFrequencyOriginal = 0;
    [HideInInspector]
    private float NextDedectionCycle = 0;
    /// <summary>
    /// Read by ThinkNewEscapePoint and DecideObstacleAvoid to flip or pick the avoidance side;
    /// Awake sets it to UnKnown.
    /// </summary>
    public eAIRoadPosition AICurrentRoadPosition;
    [HideInInspector]
    protected eAIRoadPosition AIOldRoadPosition; // it is useful for deciding left or right AND CORRECT CALCULATION ERROR
    public eAIRivalPosition AIAvoidingRivalPosition;
    public eAIRoadPosition AIAvoidingRivalRoadPosition;

    /* Avoid Speed Factor */
    public bool m_EnableThrottleBonus = false;
    public float AISpeedFactorMin = 1.0f, AISpeedFactorMax = 1.0f;
    public bool m_RandomizeSpeedFactor = false;

    /// <summary>
    /// Braking tiers set and cleared by CalculateEscaping, DecideObstacleAvoid and the collision
    /// callbacks; while AIBrakingForForwardCollision is set, the forward sensor length stops
    /// following speed and ExecuteRadar runs CalculateEscaping every frame.
    /// </summary>
    protected bool AISoftBraking = false, AIHardBraking = false, AISuperBraking = false, AIBrakingForForwardCollision = false;
    [HideInInspector]
    public float AISpeedFactor = 1.0f, AISteerFactor = 1.0f, AIEscapeFactor = 1.0f, AISoftBrakeFactor = -0.1f, AIHardBrakeFactor = -0.3f;

    /* Sensor Distances */
    [HideInInspector]
    private float ForwardSensorDistanceOriginal = 0;
    public float ForwardSensorDistance = 10f, ForwardSensorDistanceHighSpeed = 25f;
    /// <summary>
    /// Maps Speed / 150 to a fraction of ForwardSensorDistanceHighSpeed; with the default straight
    /// line, Speed 75 gives 0.5 × 25 = 12.5.
    /// </summary>
    public AnimationCurve ForwardSensorSpeedCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
    [HideInInspector]
    public float ForwardSensorAngle = 7f;
    [HideInInspector]
    public float ForwardSensorWide = 0;
    [HideInInspector]
    public float SideSensorWide = 0;
    [HideInInspector]
    public float SideSensorDistance = 5f;
    /// <summary>
    /// Side escape rays reach tan(30°) × 5, about 2.89 sideways, over SideSensorDistance.
    /// </summary>
    [HideInInspector]
    public float SideSensorAngle = 30f;
    [HideInInspector]
    public float WallSensorDistance = 1f;
    [HideInInspector]
    public float ReverseSensorDistance = 1f;
    private float ReverseSensorWide = 0;
    private float ReverseSensorAngle = 45f;
    [HideInInspector]
    public bool m_AIReversing = false;
    [HideInInspector]
    public bool ReverseLockedbyObstacle = false;
    public bool AICanEscape = true;
    /// <summary>
    /// Set by the side rays in CalculateEscaping when a collision is near; ThinkNewEscapePoint
    /// checks left first, then right.
    /// </summary>
    bool LeftSensorOK = true, RightSensorOK = true;
    public bool AIWillAvoid = false;
    public bool AIWillEscape = false;
    //ai数组
    private List<Collider> m_DetectedObjects;

	/// <summary>
	/// Root BikeControls of the detected colliders; CalculateStress counts them and CalculateSteer
	/// picks the threat among them.
	/// </summary>
	List<BikeControl> ThreatRivals;

    [HideInInspector]
    public float SteerFactor = 0;
    [HideInInspector]
    private float m_VehicleSpeed = 0;
    private float m_PredictedAiCollisionTime = 0;
    [HideInInspector]
    public bool ObstacleAvoidingEnabled = true;
    [HideInInspector]
    public float ObstacleDetectionDistance = 15f;
    [HideInInspector]
    public float ObstacleAvoidFactor = 0.2f;
    [HideInInspector]
    public bool ObstacleAvoidToLeft = false, ObstacleAvoidToRight = false, ObstacleIsAvoiding = false;

    [HideInInspector]
    public float OverlappedCount = 0;
    [HideInInspector]
    public float DedectedRacerCount = 0;
    private float SteerCoef = 0;

    [HideInInspector]
    public bool UseSideCorrection = false;

    /// <summary>
    /// Radius of the rival scan and also the predicted separation under which a rival counts as a
    /// collision threat.
    /// </summary>
    public float DedectionRadius = 4.0f;
    /// <summary>
    /// Seconds between radar cycles; ReCalculateDedection shortens it when rivals crowd in.
    /// </summary>
    public float DedectionFrequency = 0.4f;

    [HideInInspector]
    public float CollisionAvoidAngle = 10f;
    [HideInInspector]
    private float m_CollisionAvoidCos = 0.707f;
    [HideInInspector]
    public float CollisionAvoidTime = 1.0f;
    [HideInInspector]
    public float CollisionAvoidFactor = 0.04f;
    [HideInInspector]
    protected bool m_AIWillRecalculate = true;

    /// <summary>
    /// While true, Update skips radar, route and finish checks but still steers and leans.
    /// </summary>
    public bool m_Sleep = false;
    public TextAsset AiConfigFile;
    public bool EnableDebugMessages = false;

    private float m_DecidedEscape = 0.0f;
    private float m_CalculatedEscape = 0.0f;
    protected int m_DebugStateThinkNewEscapePoint = 0;
    private float m_EscapeDistance = 0.0f;
    /// <summary>
    /// Alternates obstacle handling: a detection with this at 0 stores the time and probes the
    /// sides; the next detection resets it to 0 without probing.
    /// </summary>
    private float PredictedCollisionTimeOld = 0f;
    [HideInInspector]
    private Transform m_CachedDistanceTransform = null;
    [HideInInspector]
    private Transform m_CachedReverseTransform = null;
    [HideInInspector]
    private Transform m_MyRootTransform = null;
    /// <summary>
    /// All colliders under this bike, excluded from the rival scan.
    /// </summary>
    private List<Collider> m_MyColliders = null;
    /// <summary>
    /// How far ahead (positive) or behind (negative) a touching detected collider lies along our
    /// forward; CalculateSteer drops same-direction steering when it is below 0.2.
    /// </summary>
    private float m_WatchingColliderCenterOffset = 0f;
    private Collider m_WatchingCollider = null;
    private RaycastHit TargetHit;
    private float DistHit1, DistHit2, DistHit3;
    #endregion

    //=====================
    public float Mythrottle
    {
        get
        {
            return mythrottle;
        }

        set
        {
            mythrottle = value;
        }
    }

    /// <summary>
    /// Takes device readings for the next FixedUpdate: throttle becomes the accel request, speed
    /// caps it and a zero speed forces the simulated speed to 0, cadence sets animation speed.
    /// </summary>
    public void ChangeBikeData(float throttle, float speed, float cadence)
    {
        mythrottle = throttle;
        deviceSpeed = speed;
        cad = cadence;
    }

    public bool Stopped
    {
        get
        {
            return stoped;
        }

        set
        {
            stoped = value;
        }
    }

    /// <summary>
    /// Reused buffer for sorting forward ray hits by distance.
    /// </summary>
    List<RaycastHit> lDist = new List<RaycastHit>();


    #region Bike Control Function
    /// <summary>
    /// Creates a child GameObject with a WheelCollider at the wheel's position and the bike's
    /// rotation and pairs it with the wheel and axle. The pos_y argument is replaced by the new
    /// collider's local height before it is stored.
    /// </summary>
    private WheelComponent SetWheelComponent(Transform wheel, Transform axle, bool drive, float maxSteer, float pos_y)
    {
        WheelComponent result = new WheelComponent();
        GameObject wheelCol = new GameObject(wheel.name + "WheelCollider");

        wheelCol.transform.parent = transform;
        wheelCol.transform.position = wheel.position;
        wheelCol.transform.eulerAngles = transform.eulerAngles;
        pos_y = wheelCol.transform.localPosition.y;

        wheelCol.AddComponent(typeof(WheelCollider));

        result.drive = drive;
        result.wheel = wheel;
        result.axle = axle;
        result.collider = wheelCol.GetComponent<WheelCollider>();
        result.pos_y = pos_y;
        result.maxSteer = maxSteer;
        // Axle rest position; FixedUpdate clamps suspension travel around its y.
        result.startPos = axle.transform.localPosition;

        return result;
    }

    /// <summary>
    /// Torque for an engine rpm: below EngineTorqueRPM a parabola rising from 0 at 0 rpm to
    /// EngineMaxTorque; above it a second parabola through that peak and the torque matching
    /// EngineMaxPowerKw at EnginePowerRPM, floored at 0; above EngineMaxRPM a 0.6% cut per rpm; 0
    /// for negative rpm. With the defaults, 2000 rpm gives 350 × (1 − 0.25) = 262.5.
    /// </summary>
    protected float CalcEngineTorque(float RPM)
    {
        float T;
        if (RPM < EngineTorqueRPM)
        {
            T = EngineMaxTorque * (-Sqr((RPM / EngineTorqueRPM) - 1.0f) + 1.0f);
        }
        else
        {
            // Torque that yields EngineMaxPowerKw at EnginePowerRPM, from power divided by angular
            // speed: 75000 / (6500 × 2π / 60) ≈ 110 N·m with the defaults.
            float HorsePower = EngineMaxPowerKw * 1000 / (EnginePowerRPM * 2f * Mathf.PI / 60f);
            // The denominator equals −(EnginePowerRPM − EngineTorqueRPM)², so k ≈ −240 / 6,250,000
            // ≈ −3.8e-5 and the curve passes through 350 at 4000 rpm and 110 at 6500; it reaches 0
            // near 7020 rpm.
            float k = (EngineMaxTorque - HorsePower) / (2 * EngineTorqueRPM * EnginePowerRPM - Sqr(EnginePowerRPM) - Sqr(EngineTorqueRPM));
            float T2 = k * Sqr(RPM - EngineTorqueRPM) + EngineMaxTorque;
            T = T2 > 0 ? T2 : 0;
        }
        if (RPM > EngineMaxRPM)
        {
            // Example: 8100 rpm keeps 1 − 100 × 0.006 = 40% of the torque; from about 8167 rpm it
            // is 0.
            T *= 1.0f - ((RPM - EngineMaxRPM) * 0.006f);
            if (T < 0) T = 0;
        }
        if (RPM < 0f)
        {
            T = 0;
        }

        return T;
    }

    protected float Sqr(float x)
    {
        return x * x;
    }

    /// <summary>
    /// Moves one gear up when shiftDelay has passed and a higher ratio exists, plays the gear sound
    /// and blocks shifting for 1 s. In manual mode gear 0 passes through neutral: from gear 0 out
    /// of neutral one call sets NeutralGear, the next goes to gear 1 and clears it.
    /// </summary>
    public void ShiftUp()
    {
        float time = Time.timeSinceLevelLoad;

        if (time >= shiftDelay)
        {
            if (currentGear < bikeSetting.gears.Length - 1)
            {
                bikeSounds.switchGear.GetComponent<AudioSource>().Play();

                if (!bikeSetting.automaticGear)
                {
                    if (currentGear == 0)
                    {
                        if (NeutralGear)
                        {
                            currentGear++;
                            NeutralGear = false;
                        }
                        else
                        {
                            NeutralGear = true;
                        }
                    }
                    else
                    {
                        currentGear++;
                    }
                }
                else
                {
                    currentGear++;
                }
                shiftDelay = time + 1;
            }
        }
    }

    /// <summary>
    /// Moves one gear down after the delay, with a 0.1 s block. In manual mode gear 1 drops to gear
    /// 0 in neutral, and a further call leaves neutral while staying in gear 0; automatic mode just
    /// decrements.
    /// </summary>
    public void ShiftDown()
    {
        float time = Time.timeSinceLevelLoad;
        if (time >= shiftDelay)
        {
            // Gear 0 can still shift while in neutral, so the manual sequence can leave neutral;
            // otherwise gear 0 is the floor.
            if (currentGear > 0 || NeutralGear)
            {
                bikeSounds.switchGear.GetComponent<AudioSource>().Play();

                if (!bikeSetting.automaticGear)
                {
                    if (currentGear == 1)
                    {
                        if (!NeutralGear)
                        {
                            currentGear--;
                            NeutralGear = true;
                        }
                    }
                    else if (currentGear == 0)
                    {
                        NeutralGear = false;
                    }
                    else
                    {
                        currentGear--;
                    }
                }
                else
                {
                    currentGear--;
                }
                shiftDelay = time + 0.1f;
            }
        }
    }

    /// <summary>
    /// Plays the crash sound for every collision the Rigidbody reports, whatever it touches.
    /// </summary>
    public void OnCollisionEnter(Collision collision)
    {
        bikeSounds.lowCrash.Play();
    }

    /// <summary>
    /// Physics step: derives speed, picks accel by control mode, shifts gears, then per wheel sets
    /// brake, friction, power-shift state, spin, effects and suspension, and finally motor torque,
    /// steering and engine sound.
    /// </summary>
    void FixedUpdate()
    {
        if (stoped)
        {
            return;
        }

        // speed of the bike
        if (myRigidbody.velocity.magnitude > 0.002f && deviceSpeed > 0)
        {
            // Speed in km/h scaled by 4, the same factor the distance sums use; 2 m/s reads 28.8.
            // A device speed of 0 forces 0 even while the body moves.
            speed = myRigidbody.velocity.magnitude * 3.6f * 4f;
        }
        else
        {
            speed = 0;
        }

        if (crash)
        {
            // A crashed bike may rotate freely about its own origin; otherwise only Z rotation is
            // frozen and the mass centre sits at shiftCentre.
            myRigidbody.constraints = RigidbodyConstraints.None;
            myRigidbody.centerOfMass = Vector3.zero;
        }
        else
        {
            myRigidbody.constraints = RigidbodyConstraints.FreezeRotationZ;
            myRigidbody.centerOfMass = bikeSetting.shiftCentre;
        }

        if (speed > 1)
        {
            // The state check keeps Play from restarting the clip every step; only the first step
            // above speed 1 switches to Running.
            if (playerAnimator.GetInteger("PlayerState") != 1)
            {
                playerAnimator.Play("Running");
                playerAnimator.SetInteger("PlayerState", 1);
            }
            playerAnimator.speed = cad / 30f;
        }
        else if (playerAnimator.GetInteger("PlayerState") != 0)
        {
            playerAnimator.SetInteger("PlayerState", 0);
            playerAnimator.speed = 1;
            playerAnimator.Play("Idle");
        }

        if (activeControl)
        {
            if (controlMode == ControlMode.simple)
            {
                accel = 0;
                shift = false;
                brake = false;

                if (!crash)
                {
                    if (!stoped)
                    {
                        // Throttle is cut when the simulated speed leads by more than 1 after
                        // flooring: speed 23.7 against device 21.2 gives 2, so accel is 0; against
                        // 22.5 it gives 1 and the throttle passes.
                        if (Math.Floor(speed) - Math.Floor(deviceSpeed) > 1)
                        {
                            accel = 0;
                        }
                        else
                        {
                            accel = mythrottle;
                        }
                    }
                }
                else
                {
                    // A crashed bike gets no throttle and straight steering here; Update still
                    // overwrites steer each frame.
                    steer = 0;
                }
            }
            else if (controlMode == ControlMode.touch)
            {
                if (accelFwd != 0)
                {
                    accel = accelFwd;
                }
                else
                {
                    accel = accelBack;
                }
                steer = Mathf.MoveTowards(steer, steerAmount, 0.07f);
            }
        }
        else
        {
            if (!stoped)
            {
                // Without active control the cut is stricter: any lead after flooring, such as
                // 22.1 against 21.9, stops the throttle.
                if (Math.Floor(deviceSpeed) < Math.Floor(speed))
                {
                    accel = 0;
                }
                else
                {
                    accel = mythrottle;
                }
            }
            shift = false;
            brake = false;
        }

        lastAccel = accel;

        foreach (Light brakeLight in bikeLights.brakeLights)
        {
            // Brake lights ease 10% per step toward 8 when reversing or nearly stopped and toward
            // 0 otherwise.
            if (accel < 0 || speed < 1)
            {
                brakeLight.intensity = Mathf.Lerp(brakeLight.intensity, 8, 0.1f);
            }
            else
            {
                brakeLight.intensity = Mathf.Lerp(brakeLight.intensity, 0, 0.1f);
            }
        }

        // automatic gear shifting
        if (bikeSetting.automaticGear && (currentGear == 1) && (accel < 0.0f))
        {
            // Automatic shifting takes at most one branch per step: gear 1 with negative accel
            // below speed 1 drops to gear 0; gear 0 with throttle below speed 5 goes up; high rpm
            // with throttle above speed 100 and no brake goes up; low rpm above gear 1 goes down.
            // shiftDelay can still refuse the call.
            if (speed < 1.0f)
            {
                ShiftDown();
            }
        }
        else if (bikeSetting.automaticGear && (currentGear == 0) && (accel > 0.0f))
        {
            if (speed < 5.0f)
            {
                ShiftUp();
            }
        }
        else if (bikeSetting.automaticGear && (motorRPM > bikeSetting.shiftUpRPM) && (accel > 0.0f) && speed > 100.0f && !brake)
        {
            ShiftUp();
        }
        else if (bikeSetting.automaticGear && (motorRPM < bikeSetting.shiftDownRPM) && (currentGear > 1))
        {
            ShiftDown();
        }

        if (speed < 1.0f)
        {
            // Backward is latched near standstill and released as soon as the bike leaves gear 0.
            Backward = true;
        }

        if (currentGear == 0 && Backward)
        {
            // With Backward latched in gear 0 the sign of accel flips below −10 × ratio, 100 for
            // the default −10; accel 0.5 at speed 40 becomes −0.5, which the wheel loop treats as
            // braking.
            if (speed < bikeSetting.gears[0] * -10)
            {
                accel = -accel;
            }
        }
        else
        {
            Backward = false;
        }

        // Each step moves wantedRPM 10% of the way to 5500 × accel: from 0 at full throttle it
        // goes 550, 1045, 1490.
        wantedRPM = (5500.0f * accel) * 0.1f + wantedRPM * 0.9f;

        float rpm = 0.0f;
        int motorizedWheels = 0;
        int currentWheel = 0;

        if (wheels == null)
        {
            return;
        }

        foreach (WheelComponent w in wheels)
        {
            WheelHit hit;
            WheelCollider col = w.collider;

            if (w.drive)
            {
                // Braking in gear 0 or 1 outside neutral: engine rpm follows accel × idleRPM and
                // the mass centre rocks along z between −0.25 and 0.25 at a rate set by accel.
                if (!NeutralGear && brake && currentGear < 2)
                {
                    rpm += accel * bikeSetting.idleRPM;

                    if (rpm > 1)
                    {
                        bikeSetting.shiftCentre.z = Mathf.PingPong(Time.time * (accel * 10), 0.5f) - 0.25f;
                    }
                    else
                    {
                        bikeSetting.shiftCentre.z = 0.0f;
                    }
                }
                else if (!NeutralGear)
                {
                    // In gear, engine rpm follows the drive wheel's own rpm.
                    rpm += col.rpm;
                }
                else
                {
                    // In neutral the engine only revs with throttle: full accel at idleRPM 700
                    // adds 1400.
                    rpm += bikeSetting.idleRPM * 2.0f * accel;
                }

                motorizedWheels++;
            }

            if (crash)
            {
                // After a crash the wheel colliders switch off and the wheel meshes' own colliders
                // take over, so the bike tumbles on its wheel shapes.
                w.collider.enabled = false;
                w.wheel.GetComponent<Collider>().enabled = true;
            }
            else
            {
                w.collider.enabled = true;
                w.wheel.GetComponent<Collider>().enabled = false;
            }

            if (brake || accel < 0.0f)
            {
                // Negative accel brakes both wheels; the brake flag alone brakes only the rear
                // wheel.
                if ((accel < 0.0f) || (brake && w == wheels[1]))
                {
                    if (brake && (accel > 0.0f))
                    {
                        // Braking under throttle eases slip toward slipBrake by accel × 1% per
                        // step; other braking eases it back to 1, more slowly above speed 1.
                        slip = Mathf.Lerp(slip, bikeSetting.slipBrake, accel * 0.01f);
                    }
                    else if (speed > 1.0f)
                    {
                        slip = Mathf.Lerp(slip, 1.0f, 0.002f);
                    }
                    else
                    {
                        slip = Mathf.Lerp(slip, 1.0f, 0.02f);
                    }

                    // Zeroing wantedRPM removes motor torque from any wheel still turning in the
                    // second loop.
                    wantedRPM = 0.0f;
                    col.brakeTorque = bikeSetting.brakePower;
                    w.rotation = w_rotate;
                }
            }
            else
            {
                // Coasting wheels get 3000 brake torque as rolling drag; under throttle they get
                // none.
                col.brakeTorque = accel == 0 ? 3000 : 0;

                slip = Mathf.Lerp(slip, 1.0f, 0.02f);
                w_rotate = w.rotation;
            }

            WheelFrictionCurve fc = col.forwardFriction;

            if (w == wheels[1])
            {
                // Rear grip is stiffness / slip on both friction curves; slip 2 halves it.
                fc.stiffness = bikeSetting.stiffness / slip;
                col.forwardFriction = fc;
                fc = col.sidewaysFriction;
                fc.stiffness = bikeSetting.stiffness / slip;
                col.sidewaysFriction = fc;
            }

            // Power shift needs the shift request, a gear above 1, speed above 100 and shifmotor;
            // powerShift > 0 keeps curTorque at shiftPower until it drains.
            if (shift && (currentGear > 1 && speed > 100.0f) && shifmotor)
            {
                shifting = true;
                if (powerShift == 0)
                {
                    shifmotor = false;
                }

                // Drains 10 per second, so a full reserve of 100 lasts 10 s.
                powerShift = Mathf.MoveTowards(powerShift, 0.0f, Time.deltaTime * 10.0f);

                bikeSounds.nitro.volume = Mathf.Lerp(bikeSounds.nitro.volume, 1.0f, Time.deltaTime * 10.0f);

                if (!bikeSounds.nitro.isPlaying)
                {
                    bikeSounds.nitro.GetComponent<AudioSource>().Play();
                }

                curTorque = powerShift > 0 ? bikeSetting.shiftPower : bikeSetting.bikePower;
                bikeParticles.shiftParticle1.emissionRate = Mathf.Lerp(bikeParticles.shiftParticle1.emissionRate, powerShift > 0 ? 50 : 0, Time.deltaTime * 10.0f);
                bikeParticles.shiftParticle2.emissionRate = Mathf.Lerp(bikeParticles.shiftParticle2.emissionRate, powerShift > 0 ? 50 : 0, Time.deltaTime * 10.0f);
            }
            else
            {
                shifting = false;

                // After an exhausted boost, shifting is re-armed only once the reserve refills
                // past 20, about 4 s at 5 per second.
                if (powerShift > 20)
                {
                    shifmotor = true;
                }

                // Nitro fades at 2 per second and stops once silent.
                bikeSounds.nitro.volume = Mathf.MoveTowards(bikeSounds.nitro.volume, 0.0f, Time.deltaTime * 2.0f);

                if (bikeSounds.nitro.volume == 0)
                {
                    bikeSounds.nitro.Stop();
                }

                powerShift = Mathf.MoveTowards(powerShift, 100.0f, Time.deltaTime * 5.0f);
                curTorque = bikeSetting.bikePower;
                bikeParticles.shiftParticle1.emissionRate = Mathf.Lerp(bikeParticles.shiftParticle1.emissionRate, 0, Time.deltaTime * 10.0f);
                bikeParticles.shiftParticle2.emissionRate = Mathf.Lerp(bikeParticles.shiftParticle2.emissionRate, 0, Time.deltaTime * 10.0f);
            }

            // Collider rpm × 6 gives degrees per second, wrapped to 0–360: 120 rpm turns the mesh
            // 720° per second, 14.4° in a 0.02 s step.
            w.rotation = Mathf.Repeat(w.rotation + Time.deltaTime * col.rpm * 360.0f / 60.0f, 360.0f);
            w.wheel.localRotation = Quaternion.Euler(w.rotation, 0.0f, 0.0f);

            Vector3 lp = w.axle.localPosition;

            // Ground handling covers the rear wheel always and the front wheel only without a
            // wheelie; a front wheel in a wheelie takes the airborne branch.
            if (col.GetGroundHit(out hit) && (w == wheels[1] || (w == wheels[0] && Wheelie == 0)))
            {
                if (bikeParticles.brakeParticlePrefab)
                {
                    // The particle object, with an added AudioSource, is made on first contact and
                    // then reused for that wheel slot.
                    if (Particle[currentWheel] == null)
                    {
                        Particle[currentWheel] = Instantiate(bikeParticles.brakeParticlePrefab, w.wheel.position, Quaternion.identity);
                        Particle[currentWheel].name = "WheelParticle";
                        Particle[currentWheel].transform.parent = transform;
                        Particle[currentWheel].AddComponent<AudioSource>();
                    }

                    ParticleSystem pc = Particle[currentWheel].GetComponent<ParticleSystem>();
                    AudioSource particleAudio = Particle[currentWheel].GetComponent<AudioSource>();
                    bool wheelGrounded = false;

                    for (int i = 0; i < bikeSetting.hitGround.Length; i++)
                    {
                        if (hit.collider.CompareTag(bikeSetting.hitGround[i].tag))
                        {
                            wheelGrounded = bikeSetting.hitGround[i].grounded;

                            // Skid sound while braking or sliding sideways above 0.5 at speed over
                            // 1; otherwise the ground sound is swapped in only when nothing is
                            // playing, so a skid clip is not cut off.
                            if ((brake || Mathf.Abs(hit.sidewaysSlip) > 0.5f) && speed > 1)
                            {
                                particleAudio.clip = bikeSetting.hitGround[i].brakeSound;
                            }
                            else if (particleAudio.clip != bikeSetting.hitGround[i].groundSound && !particleAudio.isPlaying)
                            {
                                particleAudio.clip = bikeSetting.hitGround[i].groundSound;
                            }

                            pc.startColor = bikeSetting.hitGround[i].brakeColor;
                        }
                    }

                    // Priority: rolling dust on a grounded surface above speed 5 without braking,
                    // then skid effects when braking or sliding past 0.6, else emission off and
                    // volume fading.
                    if (wheelGrounded && speed > 5 && !brake)
                    {
                        pc.enableEmission = true;
                        particleAudio.volume = 0.5f;

                        if (!particleAudio.isPlaying)
                        {
                            particleAudio.Play();
                        }
                    }
                    else if ((brake || Mathf.Abs(hit.sidewaysSlip) > 0.6f) && speed > 1)
                    {
                        // Skid effects show on negative accel for any wheel, or for the rear wheel
                        // when braking or sliding.
                        if ((accel < 0.0f) || ((brake || Mathf.Abs(hit.sidewaysSlip) > 0.6f) && (w == wheels[1])))
                        {
                            if (!particleAudio.isPlaying)
                            {
                                particleAudio.Play();
                            }
                            pc.enableEmission = true;
                            particleAudio.volume = Mathf.Clamp(speed / 60, 0, 1);
                        }
                    }
                    else
                    {
                        pc.enableEmission = false;
                        particleAudio.volume = Mathf.Lerp(particleAudio.volume, 0, Time.deltaTime * 10.0f);
                    }
                }

                // Moves the axle so the wheel rests on the hit point: if the wheel centre is 0.35
                // above the ground along the bike's up and the radius is 0.3, the axle drops 0.05.
                // The result is kept within Distance of the rest height.
                lp.y -= Vector3.Dot(w.wheel.position - hit.point, transform.TransformDirection(0, 1, 0)) - (col.radius);
                lp.y = Mathf.Clamp(lp.y, w.startPos.y - bikeWheels.setting.Distance, w.startPos.y + bikeWheels.setting.Distance);

                if (!crash)
                {
                    // High angular drag steadies a grounded bike; a crashed or airborne one gets
                    // none.
                    myRigidbody.angularDrag = 10.0f;
                }
                else
                {
                    myRigidbody.angularDrag = 0.0f;
                }

                grounded = true;

                if (w.collider.GetComponent<WheelSkidmarks>())
                {
                    w.collider.GetComponent<WheelSkidmarks>().enabled = true;
                }
            }
            else
            {
                grounded = false;

                if (w.collider.GetComponent<WheelSkidmarks>())
                {
                    w.collider.GetComponent<WheelSkidmarks>().enabled = false;
                }

                if (Particle[currentWheel] != null)
                {
                    ParticleSystem pc = Particle[currentWheel].GetComponent<ParticleSystem>();
                    pc.enableEmission = false;
                }

                // An airborne wheel hangs at full extension and adds 1000 N of downward force each
                // step.
                lp.y = w.startPos.y - bikeWheels.setting.Distance;

                myRigidbody.angularDrag = 0.0f;
                myRigidbody.AddForce(0, -1000, 0);
            }

            currentWheel++;
            w.axle.localPosition = lp;
        }

        if (motorizedWheels > 1)
        {
            // Averages engine rpm over driven wheels when more than one is driven.
            rpm = rpm / motorizedWheels;
        }

        // Engine rpm eases 5% per step toward |wheel rpm × ratio|: a rear wheel at 100 rpm in gear
        // 2 (ratio 6) aims at 600, moving 30 on the first step from 0. Above 5500 it is pulled
        // back to 5200.
        motorRPM = 0.95f * motorRPM + 0.05f * Mathf.Abs(rpm * bikeSetting.gears[currentGear]);
        if (motorRPM > 5500.0f)
        {
            motorRPM = 5200.0f;
        }

        // The index is clamped to the table's ends; exactly 5500 rpm, which the cap above lets
        // through, gives 22 and is clamped to 21.
        int index = (int)(motorRPM / efficiencyTableStep);
        if (index >= efficiencyTable.Length)
        {
            index = efficiencyTable.Length - 1;
        }
        if (index < 0)
        {
            index = 0;
        }

        // Drive torque is curTorque × ratio × efficiency and 0 without throttle: 120 × 9 × 1.0 =
        // 1080 in gear 1 at 1800 rpm. A negative product is floored at 0.
        float newTorque = accel == 0 ? 0 : curTorque * bikeSetting.gears[currentGear] * efficiencyTable[index];
        newTorque = newTorque < 0 ? 0 : newTorque;

        foreach (WheelComponent w in wheels)
        {
            WheelCollider col = w.collider;

            if (w.drive)
            {
                // A drive wheel already turning faster than wantedRPM gets no motor torque.
                if (Mathf.Abs(col.rpm) > Mathf.Abs(wantedRPM))
                {
                    col.motorTorque = 0;
                }
                else
                {
                    float curTorqueCol = col.motorTorque;

                    if (!brake && accel != 0 && NeutralGear == false)
                    {
                        // Gears above 0 are capped by LimitForwardSpeed, gear 0 by
                        // LimitBackwardSpeed.
                        if ((speed < bikeSetting.LimitForwardSpeed && currentGear > 0) ||
                            (speed < bikeSetting.LimitBackwardSpeed && currentGear == 0))
                        {
                            // Blends 90% of last step's torque with the full new value, so a
                            // steady newTorque N approaches 10 × N: 1080 settles toward 10800.
                            col.motorTorque = curTorqueCol * 0.9f + newTorque * 1.0f;
                        }
                        else
                        {
                            col.motorTorque = 0;
                            col.brakeTorque = 2000;
                        }
                    }
                    else
                    {
                        col.motorTorque = 0;
                    }
                }
            }

            // A brake request overrides whatever brake torque the wheel loop set.
            if (brakeValue > 0)
            {
                col.brakeTorque = 60000;
            }

            // Steering narrows with speed: speedFactor = clamp(speed / maxSteerAngle, 1,
            // maxSteerAngle); with 30, speed 90 gives 3 and the front wheel turns at most 10°, and
            // below speed 30 it gets the full 30°. The rear wheel's maxSteer is 0.
            float speedFactor = Mathf.Clamp(speed / bikeSetting.maxSteerAngle, 1.0f, bikeSetting.maxSteerAngle);
            col.steerAngle = steer * (w.maxSteer / speedFactor);
        }

        brakeValue = 0;

        if (audioSource != null)
        {
            // Pitch = 1 + (motorRPM − idleRPM) / (shiftUpRPM − idleRPM), clamped to 1–10: 2000 rpm
            // with 700 and 8000 gives about 1.18. Volume moves 0.01 per step toward 0.5 + |accel|.
            float audioPitch = Mathf.Clamp(1.0f + ((motorRPM - bikeSetting.idleRPM) / (bikeSetting.shiftUpRPM - bikeSetting.idleRPM)), 1.0f, 10.0f);
            audioSource.pitch = audioPitch;
            audioSource.volume = Mathf.MoveTowards(audioSource.volume, 0.5f + Mathf.Abs(accel), 0.01f);
        }
    }

    void OnDrawGizmos()
    {
        // Draws the body box and mass centre only in the editor when not playing and
        // showNormalGizmos is set.
        if (!bikeSetting.showNormalGizmos || Application.isPlaying)
        {
            return;
        }

        Matrix4x4 rotationMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);

        Gizmos.matrix = rotationMatrix;
        Gizmos.color = new Color(1, 0, 0, 0.5f);

        Gizmos.DrawCube(Vector3.up / 1.6f, new Vector3(0.5f, 1.0f, 2.5f));
        Gizmos.DrawSphere(bikeSetting.shiftCentre, 0.2f);
    }

    #endregion

    #region Main Function
    /// <summary>
    /// Sets up wheels, friction, animator, scene lookups and waypoints; the route distance is
    /// computed last because it needs the waypoint list.
    /// </summary>
    void Awake()
    {
        if (bikeSetting.automaticGear)
        {
            // Automatic gearing starts out of neutral; the shift methods only change NeutralGear
            // in manual mode.
            NeutralGear = false;
        }

        //Init
        myRigidbody = transform.GetComponent<Rigidbody>();
        SteerRotation = bikeSetting.bikeSteer.localRotation;
        // Both update loops idle until Stopped is set to false.
        Stopped = true;

        //SetWheelColliders()
        wheels = new WheelComponent[2];
        // Front wheel steers up to maxSteerAngle and is not driven; the rear wheel is driven and
        // its zero maxSteer keeps its steer angle at 0.
        wheels[0] = SetWheelComponent(bikeWheels.wheels.wheelFront, bikeWheels.wheels.AxleFront, false, bikeSetting.maxSteerAngle, bikeWheels.wheels.AxleFront.localPosition.y);
        wheels[1] = SetWheelComponent(bikeWheels.wheels.wheelBack, bikeWheels.wheels.AxleBack, true, 0, bikeWheels.wheels.AxleBack.localPosition.y);
        //force not lateral slips
        wheels[0].collider.transform.localPosition = new Vector3(0, wheels[0].collider.transform.localPosition.y, wheels[0].collider.transform.localPosition.z);
        // Both wheel colliders are moved onto local x = 0 so they sit on the bike's centre line
        // whatever the wheel meshes' side offsets.
        wheels[1].collider.transform.localPosition = new Vector3(0, wheels[1].collider.transform.localPosition.y, wheels[1].collider.transform.localPosition.z);

        playerAnimator = bikeSetting.bikerPlayer.GetComponent<Animator>();
        playerAnimator.SetInteger("PlayerState", 0);

        foreach (WheelComponent wheel in wheels)
        {
            WheelCollider wh = wheel.collider;

            // Suspension, radius, mass and friction come from the shared settings and are
            // identical for both wheels; sideways grip has a higher asymptote than forward grip.
            wh.suspensionDistance = bikeWheels.setting.Distance;

            JointSpring js = wh.suspensionSpring;
            js.spring = bikeSetting.springs;
            js.damper = bikeSetting.dampers;
            wh.suspensionSpring = js;

            wh.radius = bikeWheels.setting.Radius;
            wh.mass = bikeWheels.setting.Weight;

            WheelFrictionCurve wheelFriction = wh.forwardFriction;
            wheelFriction.asymptoteValue = 0.5f;
            wheelFriction.extremumSlip = 0.4f;
            wheelFriction.asymptoteSlip = 0.8f;
            wheelFriction.stiffness = bikeSetting.stiffness;
            wh.forwardFriction = wheelFriction;

            wheelFriction = wh.sidewaysFriction;
            wheelFriction.asymptoteValue = 0.75F;
            wheelFriction.extremumSlip = 0.2F;
            wheelFriction.asymptoteSlip = 0.5F;
            wheelFriction.stiffness = bikeSetting.stiffness;
            wh.sidewaysFriction = wheelFriction;
        }

        // Engine audio is optional; without an AudioSource the pitch and volume update is skipped.
        audioSource = (AudioSource)GetComponent(typeof(AudioSource));
        if (audioSource == null)
        {
            Debug.Log("No audio please add one");
        }

        // 获取必须的变量

        m_MyRootTransform = transform;
        // Requires scene objects named GameManager with a MatchScene and _WayPointManager with a
        // WayPointManager; without them Awake fails here.
        GameObject gameManagerObject = GameObject.Find("GameManager");
        _wayPointManager = GameObject.Find("_WayPointManager").transform;

        gameManagerTransform = gameManagerObject.transform;
        gameManager = gameManagerObject.transform.GetComponent<MatchScene>();
        wayPointManagerScript = _wayPointManager.GetComponent<WayPointManager>();
        // Must run before calRaceDistance and the first CalculateRoute, which both index the list;
        // an empty list makes calRaceDistance throw in Awake.
        GetWaypoints(); // 获取路点
        AICurrentRoadPosition = eAIRoadPosition.UnKnown;
        AIOldRoadPosition = eAIRoadPosition.UnKnown;

        DedectionFrequencyOriginal = DedectionFrequency;
        ForwardSensorDistanceOriginal = ForwardSensorDistance;

        if (RandomizeBehaviors)
        {
            // Integer Random.Range excludes its upper bound, so the first three enum values can be
            // drawn.
            AILevelBehavior = (eAIProLevel)UnityEngine.Random.Range(0, 3);
            AIStateBehavior = (eAIBehavior)UnityEngine.Random.Range(0, 3);
        }
        // _DistancePoint is the origin of the sensor rays; only a missing _ReversePoint is logged.
        m_CachedDistanceTransform = m_MyRootTransform.Find("_DistancePoint");
        m_CachedReverseTransform = m_MyRootTransform.Find("_ReversePoint");
        if (m_CachedReverseTransform == null)
        {
            Debug.Log("Reverse Point Missing!");
        }
        m_MyColliders = new List<Collider>();
        Collider[] colliders = this.GetComponentsInChildren<Collider>();//获取自己的子集
        for (int i = 0; i < colliders.Length; i++)
        {
            m_MyColliders.Add(colliders[i]);
        }
        // Length from the start position through every waypoint, flattened and × 4 like speed.
        totalDistance = calRaceDistance();
    }
    #endregion
    #region Update
    // Update is called once per frame
    void Update()
    {

        if (stoped) 
        {
            return;
        }

        //========
        if (!AIBrakingForForwardCollision)
        {
            // Forward sensor length grows with speed between the base length and
            // ForwardSensorDistanceHighSpeed: at Speed 30 the curve gives 5, which is raised to
            // the base 10; at 75 it gives 12.5.
            ForwardSensorDistance = ForwardSensorDistanceHighSpeed * ForwardSensorSpeedCurve.Evaluate(this.Speed / 150);
            if (ForwardSensorDistance < ForwardSensorDistanceOriginal)
            {
                ForwardSensorDistance = ForwardSensorDistanceOriginal;
            }
            if (ForwardSensorDistance > ForwardSensorDistanceHighSpeed)
            {
                ForwardSensorDistance = ForwardSensorDistanceHighSpeed;
            }
        }
        //============       
        steer = Mathf.MoveTowards(steer, RGKSteerFirst + SteerFactor, 0.1f);

        // steer has just moved at most 0.1 per frame toward waypoint steer plus SteerFactor;
        // steer2 is the lean target, −steer × maxSteerAngle, so steer 0.5 with 30 aims at −15°.
        steer2 = Mathf.LerpAngle(steer2, steer * -bikeSetting.maxSteerAngle, Time.deltaTime * 10);
        // Lean grows with speed up to 100: at speed 50, −15 × maxTurn 1.5 × 0.5 = −11.25°.
        MotorRotation = Mathf.LerpAngle(MotorRotation, steer2 * bikeSetting.maxTurn * Mathf.Clamp(speed / 100, 0, 1), Time.deltaTime * 5);
        if (bikeSetting.bikeSteer)
        {
            // Handlebars copy the front collider's angle, which FixedUpdate sets from steer.
            bikeSetting.bikeSteer.localRotation = SteerRotation * Quaternion.Euler(0, wheels[0].collider.steerAngle, 0);
        }

        if (!crash)
        {
            // 180 when the bike is upside down (roll between 90° and 270°), so the roll reset
            // keeps it inverted instead of swinging it over.
            flipRotate = ((transform.eulerAngles.z > 90 && transform.eulerAngles.z < 270) ? 180 : 0);
            Wheelie = Mathf.Clamp(Wheelie, 0, bikeSetting.maxWheelie);

            if (shifting)
            {
                // Rises 39° per second with speedWheelie 30 while power-shifting; otherwise falls
                // at 78° per second.
                Wheelie += bikeSetting.speedWheelie * Time.deltaTime * 1.3f;
            }
            else
            {
                Wheelie = Mathf.MoveTowards(Wheelie, 0, bikeSetting.speedWheelie * 2f * Time.deltaTime * 1.3f);
            }

            // The rigidbody's roll is cancelled each frame by deltaRotation2, while the MainBody
            // child alone shows the wheelie pitch and the speed-scaled lean.
            deltaRotation1 = Quaternion.Euler(-Wheelie, 0, flipRotate - transform.localEulerAngles.z + MotorRotation);
            deltaRotation2 = Quaternion.Euler(0, 0, flipRotate - transform.localEulerAngles.z);
            myRigidbody.MoveRotation(myRigidbody.rotation * deltaRotation2);
            bikeSetting.MainBody.localRotation = deltaRotation1;
        }
        else
        {
            bikeSetting.MainBody.localRotation = Quaternion.identity;
            Wheelie = 0;
        }

        // Any exception from the AI steps is logged, so the steering and lean already done this
        // frame stand and the component keeps running.
        try
        {
            // Speed for the AI, unlike speed, ignores deviceSpeed and is rounded: 5.02 m/s gives
            // round(72.29) = 72.
            Speed = Mathf.Round(GetComponent<Rigidbody>().velocity.magnitude * 3.6f * 4f);
            /***ai***/
            if (!m_Sleep)
            {

                ExecuteRadar();
                // Escaping forces CalculateRoute to choose a new offset this frame.
                if (AIWillEscape && AICanEscape)
                {
                    m_AIWillRecalculate = true;
                }
                CalculateRoute();
                checkRaceFinished();
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.Message + " " + e.StackTrace);
        }
    }
    
    /// <summary>
    /// Drives toward the current waypoint: when flagged and the race is running it recalculates the
    /// escape offset, then each frame adds that offset to the waypoint, updates the steer, and
    /// advances the index when the target is close, handling lap ends on wrap.
    /// </summary>
    void CalculateRoute()
    {
        WayPointItem _CurrentAdvancedWWaypoint;
        Vector3 _CurrentWaypointPosition = m_WPItems[m_CurrentWaypointIndex].position; // This is the current waypoint HardForward (position = x y z)

        // Recalculation only happens between race start and finish; outside it the last offset
        // stays in use.
        WillReCalculate = !gameManager.IsRaceFinished && gameManager.IsRaceStared;

        if (m_AIWillRecalculate && WillReCalculate)
        {
            _CurrentAdvancedWWaypoint = m_WPItems[m_CurrentWaypointIndex].GetComponent<WayPointItem>();// this is the current waypoint has path euler angles 
            float WideLeft = _CurrentAdvancedWWaypoint.LeftWide;
            float WideRight = _CurrentAdvancedWWaypoint.RightWide;

            ProbableWaypointPosition = new Vector3(_CurrentWaypointPosition.x, transform.position.y, _CurrentWaypointPosition.z);
            RelativeWaypointPosition = transform.InverseTransformPoint(ProbableWaypointPosition);
            m_NextWPDistance = Vector3.Distance(m_MyRootTransform.position, ProbableWaypointPosition);
            // Uses the target's local x as an angle in degrees: x = 10 at 20 away gives sin(10°) ×
            // 20 ≈ 3.47.
            m_EscapeDistance = Mathf.Sin(RelativeWaypointPosition.x * Mathf.Deg2Rad) * m_NextWPDistance;


            //NextWaypoint Angle
            if (m_WPItems[m_CurrentWaypointIndex].eulerAngles.y > 180 && m_WPItems[m_CurrentWaypointIndex].eulerAngles.y < 360)
            {
                // Waypoints yawed between 180° and 360° flip the offset and enable the road-side
                // correction in ThinkNewEscapePoint.
                m_EscapeDistance *= -1;
                UseSideCorrection = true;
            }
            else
            {
                UseSideCorrection = false;
            }

            // The last argument passes the relative waypoint position; the result is the offset
            // kept until the next recalculation.
            m_EscapeDistance = ThinkNewEscapePoint(WideLeft, WideRight, m_CurrentWaypointIndex, m_EscapeDistance, RelativeWaypointPosition.x, AIOldRoadPosition, RelativeWaypointPosition);
            m_AIWillRecalculate = false;
        }

        // The offset is added to the waypoint's world z.
        ProbableWaypointPositionNew = new Vector3(_CurrentWaypointPosition.x, transform.position.y, _CurrentWaypointPosition.z + m_EscapeDistance);
        RelativeWaypointPositionNew = transform.InverseTransformPoint(ProbableWaypointPositionNew);

        CalculateSteerSmoothing();

        // Check whether the waypoint has been reached. If so, set the next waypoint to the next in the array.
        float WaypointNearCalAdd = UnityEngine.Random.Range(nextWPCoef, nextWPCoef + 1);
        // The reach radius is re-drawn each frame: with nextWPCoef 3 the target counts as reached
        // within 3 to 4.
        if (RelativeWaypointPositionNew.magnitude <= WaypointNearCalAdd)
        {
		   
            m_CurrentWaypointIndex++;
            if (m_CurrentWaypointIndex >= m_WPItems.Count)
            {
                // On wrap in lap races (type 1): with matchLoop 3 and CurrentLoop 2, finishedLoop
                // 3 is not above 3 so CurrentLoop becomes 3; on the next wrap finishedLoop 4 marks
                // an active bike's race finished and stops it.
                int finishedLoop = GameDataManager.getInstance().CurrentLoop + 1;
                MatchInfo m = GameDataManager.getInstance().MatchInfo;
                if (m.matchType == 1)
                {
                    if (m.matchLoop < finishedLoop)
                    {
                        if (activeControl)
                        {
                            gameManager.IsRaceFinished = true;
                            Stopped = true;
                        }
                        m_CurrentWaypointIndex = 0;
                    }
                    else
                    {
                        m_CurrentWaypointIndex = 0;
                        if (activeControl)
                        {
                            GameDataManager.getInstance().CurrentLoop = finishedLoop;
                        }
                    }
                }
                else
                {
                    m_CurrentWaypointIndex = 0;
                    // Other match types just wrap; all except type 3 report the loop to the server
                    // for the active bike.
                    if (m.matchType != 3 && activeControl) //mile  check it somewhere deal
                    {
                        processLoopResult();
                    }
                }
                // Slope is refreshed only on wrap here and in calCurrentIndex, so within a lap it
                // keeps the value from the last refresh.
                calSlope();
            }
            // Each reached waypoint triggers a new escape offset for the next one.
            m_AIWillRecalculate = true;
        }
    }

    /// <summary>
    /// Copies the waypoint transforms in the manager's order; list order is the driving order.
    /// </summary>
    private void GetWaypoints()
    {
        m_WPItems = new List<Transform>();
        List<WayPointItem> itemList = wayPointManagerScript.GetWaypointItems();

        foreach (WayPointItem item in itemList)
        {
            m_WPItems.Add(item.transform);
        }
    }

    /// <summary>
    /// Steer target is the sine of the angle to the target, x / distance. Within ±0.25 (about
    /// 14.5°) it is taken directly; beyond, a sign change first resets the steer to 0, then it
    /// eases toward the target at a random rate of 1 to 2 per second.
    /// </summary>
    private void CalculateSteerSmoothing()//优化 记算函数的提出
    {
        if (Mathf.Abs(RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude) < 0.25f)
        {
            RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
        }
        else
        {
            float steerTarget = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
            if ((steerTarget < 0 && RGKSteerFirst > 0) || (RGKSteerFirst < 0 && steerTarget > 0))
            {
                RGKSteerFirst = 0;
            }
            RGKSteerFirst = Mathf.Lerp(RGKSteerFirst, steerTarget, Time.deltaTime * UnityEngine.Random.Range(SteerSmoothingLow / 10, SteerSmoothingHigh / 10));
        }
    }

    /// <summary>
    /// Remaining path length: bike to current waypoint, then along each later waypoint to the last
    /// in the list, all at the bike's height, × 4 like speed. Waypoint positions come from
    /// localPosition through the _wayPointManager transform.
    /// </summary>
    public float calRemindDistance()//每帧都计算
    {
        float remindleng = 0;

        Vector3 _CurrentWaypointPosition = _wayPointManager.TransformPoint(m_WPItems[m_CurrentWaypointIndex].localPosition);
        Vector3 _WaypointPosition = new Vector3(_CurrentWaypointPosition.x, transform.position.y, _CurrentWaypointPosition.z);
        remindleng += Vector3.Distance(transform.position, _WaypointPosition);
        _CurrentWaypointPosition = _WaypointPosition;
        for (int i = m_CurrentWaypointIndex + 1; i < m_WPItems.Count; i++)
        {
            Vector3 _CurrentWaypointPosition2 = _wayPointManager.TransformPoint(m_WPItems[i].localPosition);
            Vector3 _WaypointPosition2 = new Vector3(_CurrentWaypointPosition2.x, transform.position.y, _CurrentWaypointPosition2.z);
            remindleng += Vector3.Distance(_CurrentWaypointPosition, _WaypointPosition2);
            _CurrentWaypointPosition = _WaypointPosition2; 
        }
        return remindleng * 4;
    }

    /// <summary>
    /// Full path length from the bike's current position through waypoint 0 to the last, on the
    /// same × 4 scale; Awake stores it as totalDistance.
    /// </summary>
    public float calRaceDistance()
    {
        float allLenght = 0;

        Vector3 _CurrentWaypointPosition = _wayPointManager.TransformPoint(m_WPItems[0].localPosition);
        Vector3 _WaypointPosition = new Vector3(_CurrentWaypointPosition.x, transform.position.y, _CurrentWaypointPosition.z);
        allLenght += Vector3.Distance(transform.position, _WaypointPosition);
        _CurrentWaypointPosition = _WaypointPosition;
        for (int i = 1; i < m_WPItems.Count; i++)
        {
            Vector3 _CurrentWaypointPosition2 = _wayPointManager.TransformPoint(m_WPItems[i].localPosition);
            Vector3 _WaypointPosition2 = new Vector3(_CurrentWaypointPosition2.x, transform.position.y, _CurrentWaypointPosition2.z);
            allLenght += Vector3.Distance(_CurrentWaypointPosition, _WaypointPosition2);
            _CurrentWaypointPosition = _WaypointPosition2;
        }
        return allLenght * 4;
    }

    #endregion
    //==================================左右转弯逃生============
    protected float ThinkNewEscapePoint(float WideLeft, float WideRight, int CurrentWaypointIndex, float CalculatedEscape, float CurrentRelativePos, eAIRoadPosition AIRoadPosition, Vector3 CurrentWaypointPosition)
    {

        // Chooses the offset for the target: avoiding without escape keeps the calculated value;
        // escaping tries the left side, else the right, and picks a random offset in the outer
        // half of that side; otherwise the calculated value is clamped to the road widths.
        m_DecidedEscape = 0f;
        m_CalculatedEscape = CalculatedEscape;
        m_DecidedEscape = CalculatedEscape;

        m_DebugStateThinkNewEscapePoint = 0;
        if (AIWillAvoid == true && AIWillEscape == false) //只回避和躲逃都不是 那么直接开进去
        {
            m_DebugStateThinkNewEscapePoint = 1;
        }
        else if (AIWillAvoid == true && AIWillEscape == true) //只回避和躲逃都是true的情况下
        {
            bool isleft = false;
            bool hasspace = true;
            // Left is tried whenever its sensor is clear, and then right is not probed even if the
            // left side turns out blocked.
            if (LeftSensorOK)
            {
                RaycastHit LeftHit;
                // Probe rays start 3 units along world x on each side of the bike and run 3 units
                // along the bike's left, or its right in the other branch.
                Vector3 LeftNavPoint1 = m_MyRootTransform.position + new Vector3(-3, 0, 0);
                Vector3 LeftNavPoint2 = m_MyRootTransform.position + new Vector3(3, 0, 0);
                Vector3 fwd = m_MyRootTransform.TransformDirection(-3, 0, 0);
                if (ShowNavDebugLines)
                {
                    Debug.DrawRay(LeftNavPoint1, fwd, Color.green);
                    Debug.DrawRay(LeftNavPoint2, fwd, Color.green);
                }
                if (Physics.Raycast(LeftNavPoint1, fwd, out LeftHit, 3, AIRacerDedectionLayer) || Physics.Raycast(LeftNavPoint2, fwd, out LeftHit, 3, AIRacerDedectionLayer))
                {
                    if (ShowNavDebugLines)
                    {
                        Debug.DrawRay(LeftNavPoint1, fwd, Color.black);
                        Debug.DrawRay(LeftNavPoint2, fwd, Color.black);
                    }

                    GameObject parent = GetParent(LeftHit.transform);
                    // The side counts as blocked only when the hit object's root carries a
                    // RouteManager.
                    if (parent.GetComponent(typeof(RouteManager)) != null)
                    {
                        hasspace = false;
                    }
                }
                if (hasspace)
                {
                    // Random offset between half and all of the left width; with WideLeft 4 it
                    // lies in 2 to 4 and is made negative below.
                    m_DecidedEscape = UnityEngine.Random.Range(WideLeft / 2, WideLeft);
                    Debug.Log("decided to escape left");
                }
                isleft = true;
            }
            else if (RightSensorOK)
            {

                RaycastHit RightHit;
                Vector3 RightNavPoint1 = m_MyRootTransform.position + new Vector3(-3, 0, 0);
                Vector3 RightNavPoint2 = m_MyRootTransform.position + new Vector3(3, 0, 0);
                Vector3 fwd = m_MyRootTransform.TransformDirection(3, 0, 0);
                if (ShowNavDebugLines)
                {
                    Debug.DrawRay(RightNavPoint1, fwd, Color.yellow);
                    Debug.DrawRay(RightNavPoint2, fwd, Color.yellow);
                }
                if (Physics.Raycast(RightNavPoint1, fwd, out RightHit, 3, AIRacerDedectionLayer) || Physics.Raycast(RightNavPoint2, fwd, out RightHit, 3, AIRacerDedectionLayer))
                {
                    if (ShowNavDebugLines)
                    {
                        Debug.DrawRay(RightNavPoint1, fwd, Color.black);
                        Debug.DrawRay(RightNavPoint2, fwd, Color.black);
                    }

                    GameObject parent = GetParent(RightHit.transform);
                    if (parent.GetComponent(typeof(RouteManager)) != null)
                    {
                        hasspace = false;
                    }
                }
                if (hasspace)
                {
                    m_DecidedEscape = UnityEngine.Random.Range(WideRight / 2, WideRight);
                    Debug.Log("decided to escape right");
                }

            }

            if ((hasspace) && (isleft))
            {
                // Left offsets are negative; when the left side is blocked the calculated value
                // stays unchanged before side correction.
                m_DecidedEscape = m_DecidedEscape * -1;
            }
            m_DebugStateThinkNewEscapePoint = 2;

        }
        else
        {
            // Clamp to the road: WideRight 4 turns 6 into 4; WideLeft 3 turns −5 into −3.
            if ((m_CalculatedEscape > 0) && (Mathf.Abs(m_CalculatedEscape) > WideRight))
            {
                m_DecidedEscape = WideRight;
            }
            else if ((m_CalculatedEscape < 0) && (Mathf.Abs(m_CalculatedEscape) > WideLeft))
            {
                m_DecidedEscape = WideLeft * -1;
            }
            else
            {
                m_DecidedEscape = CalculatedEscape;
            }
            m_DebugStateThinkNewEscapePoint = 3;
        }
        /* Always revert escape point on the right position */

        if (UseSideCorrection == true)
        {
            // With side correction on, a bike on the Right gets a negative offset and one on the
            // Left a positive one.
            if (AICurrentRoadPosition == eAIRoadPosition.Right && m_DecidedEscape > 0)
            {
                m_DecidedEscape = m_DecidedEscape * -1;
            }
            if (AICurrentRoadPosition == eAIRoadPosition.Left && m_DecidedEscape < 0)
            {
                m_DecidedEscape = m_DecidedEscape * -1;
            }
        }

        return m_DecidedEscape;
    }

    /* Find Players Racer AIs <Transform> */
    public IList<Transform> findPlayersAroundMe()
    {
        IList<Transform> playersTrs = PhysisUtils.GetTListByDirectionAndDistance<Transform>(transform, 5.0f);
        return playersTrs;
    }
    /*check Racer can gotover me in the direction.forward*/
    public void checkNeedback()
    {
    }
    //==================================侦测 检查范围内的车辆============
    /* DETECT AIs */
    private void DetectAIs()
    {
        // Scans the Player layer within DedectionRadius: every foreign collider goes into
        // m_DetectedObjects and its root BikeControl into ThreatRivals. A rival with several
        // colliders in range is added once per collider, raising DedectedRacerCount and the stress
        // level.
        if (m_DetectedObjects == null)
        {
            m_DetectedObjects = new List<Collider>(); // Make new Array if Null
        }
        m_DetectedObjects.Clear();

        if (ThreatRivals == null)//清理威胁者
        {
            ThreatRivals = new List<BikeControl>();

        }
        ThreatRivals.Clear();

        Collider[] detected = Physics.OverlapSphere(transform.position, DedectionRadius, 1 << LayerMask.NameToLayer("Player"));
        foreach (Collider detectedCol in detected)// 遍历碰撞到的 Racer
        {
            if (!m_MyColliders.Contains(detectedCol))//排除自己
            {
                // if its not same
                m_DetectedObjects.Add(detectedCol);

                GameObject parent = null;
                parent = GetParent(detectedCol.transform);
                BikeControl detectedAi = parent.GetComponent<BikeControl>();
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
    /// Returns the top object of the hierarchy, so rival lookups find a BikeControl only on a root
    /// object.
    /// </summary>
    private GameObject GetParent(Transform ParentSeekingObject)
    {

        if (ParentSeekingObject.transform.parent != null)
        {
            return GetParent(ParentSeekingObject.transform.parent.transform);
        }
        else
        {
            return ParentSeekingObject.gameObject;
        }
    }

    /* Execute Ai Radar */
    public void ExecuteRadar()
    {

        // For if the player inspector changed the value of the [CollisionAvoidAngle] variable
        m_CollisionAvoidCos = Mathf.Cos(CollisionAvoidAngle * Mathf.Deg2Rad);
        ///====侦测的频率=======
        NextDedectionCycle -= Time.deltaTime;
        // Once per interval, in order: scan rivals, set stress from the count, compute avoidance
        // steer, run the forward sensors, then adapt the interval. With the default 0.4 s this
        // runs about 2.5 times per second.
        if (NextDedectionCycle <= 0)
        {
            NextDedectionCycle = DedectionFrequency;
            DetectAIs();
            CalculateStress();
            SteerFactor = CalculateSteer();
            if (SteerFactor != 0)
            {
                // Any nonzero avoidance steer marks the bike as avoiding for ThinkNewEscapePoint.
                AIWillAvoid = true;
            }
            else
            {
                AIWillAvoid = false;
            }
            CalculateEscaping();
            ReCalculateDedection(false);
        }
        if (AIBrakingForForwardCollision) //决定吧紧急状况
        {
            // During forward-collision braking the sensors also run every frame between cycles.
            CalculateEscaping();
        }
    }
    //=====重新计算侦测频率
    private void ReCalculateDedection(bool ForceHalf)//动态侦测频率
    {
        // One rival while escaping halves the base interval (0.4 to 0.2 s), more than two cut it
        // to a third (about 0.133 s), else it returns to the base; ForceHalf halves it. The guard
        // leaves a zero or negative interval untouched.
        if (DedectionFrequency > 0) // To Preventing Frequency == 0 Condition
        {
            if (ForceHalf == false)
            {
                if (ThreatRivals.Count == 1 && AIWillEscape == true)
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
            else // If Ai going on to Backwards
            {
                DedectionFrequency = DedectionFrequencyOriginal / 2;
            }
        }
    }

    private void CalculateStress()
    {
        // No rivals is Normal, one is Awared, two or more Stressed.
        if (ThreatRivals.Count == 0)
        {
            AIStressBehavior = eAIStress.Normal;
        }
        else if (ThreatRivals.Count >= 1 && ThreatRivals.Count < 2)
        {
            AIStressBehavior = eAIStress.Awared;
        }
        else if (ThreatRivals.Count >= 2)
        {
            AIStressBehavior = eAIStress.Stressed;
        }
    }

    /// <summary>
    /// Picks an avoidance side: a side is usable if its sensor was clear and the recorded rival is
    /// not on it. Both usable: on the Left road position the steer becomes +ObstacleAvoidFactor, on
    /// the Right it is reduced by it, otherwise unchanged; one usable side nudges toward it; none
    /// sets hard braking. The side flags are read from the fields.
    /// </summary>
    private void DecideObstacleAvoid(bool CanAvoidToLeft, bool CaAvoidToRight, eAIRivalPosition AvoidingRivalPosition)
    {
        bool ObstacleAvoidFromCollider = false;
        bool ObstacleAvoidToLeft_prop = false, ObstacleAvoidToRight_prop = false;
        if (ObstacleAvoidToLeft)
        {
            if (AvoidingRivalPosition == eAIRivalPosition.Left)
            {
                ObstacleAvoidToLeft_prop = false;
            }
            else
            {
                ObstacleAvoidToLeft_prop = true;
            }
        }
        if (ObstacleAvoidToRight)
        {
            if (AvoidingRivalPosition == eAIRivalPosition.Right)
            {
                ObstacleAvoidToRight_prop = false;
            }
            else
            {
                ObstacleAvoidToRight_prop = true;
            }
        }
        if (ObstacleAvoidToRight_prop && ObstacleAvoidToLeft_prop) //If both sides are available
        {
            if (AICurrentRoadPosition == eAIRoadPosition.Left) /* Avoid Direction can be fixed */
            {
                SteerFactor = ObstacleAvoidFactor;
            }
            else if (AICurrentRoadPosition == eAIRoadPosition.Right)
            {
                SteerFactor = SteerFactor - ObstacleAvoidFactor;
            }
        }
        else if (ObstacleAvoidToLeft_prop && !ObstacleAvoidToRight_prop)
        {
            SteerFactor = SteerFactor - ObstacleAvoidFactor;
        } /* Return to Left Lane */
        else if (ObstacleAvoidToRight_prop && !ObstacleAvoidToLeft_prop)
        {
            SteerFactor = SteerFactor + ObstacleAvoidFactor;
        } /* Return to Right Lane */
        else
        {
            ObstacleAvoidFromCollider = true;
        } /* No Sensors available go to Braking */
        if (ObstacleAvoidFromCollider)
        {
            AIHardBraking = true;
        }
    }

    /* Calculates the amount of steer needed to avoid potential collisions. */
    protected float CalculateSteer()
    {
        // Finds the rival with the earliest approach in [0, CollisionAvoidTime) whose predicted
        // separation then is under DedectionRadius, and steers away by CollisionAvoidFactor only
        // when headings are nearly opposite or nearly equal; crossing rivals give 0.
        SteerCoef = 0f; // Reset Steer Coefficient
        BikeControl threat = null; // Store the most threatening rival
        float minimumTimeToCollision = CollisionAvoidTime;
        Vector3 threatPositionOnThreatMoment = Vector3.zero;// Store where the threat will be when the collision takes place
        foreach (BikeControl rival in ThreatRivals)
        {
            if (rival != this)
            {
                float combinedRadius = DedectionRadius; // We may use the same vehicle sizes if randomized.
                float timeToCollision = PredictNearestApproachTime(rival); // Calculate the time of collision between this line. if it will collide AND if the time is less than prev obstacles then it becomes the threat.
                if (timeToCollision >= 0 && timeToCollision < minimumTimeToCollision)
                {
                    Vector3 ourPosition = Vector3.zero; // Calculate the position of collision then check the distance between two collision positions at the threatning moment, if its less than our runtime collision radius. then target rival becomes the threat
                    Vector3 hisPositionOnThreatMoment = Vector3.zero;
                    float dist = ComputeNearestApproachPositions(rival, timeToCollision, ref ourPosition, ref hisPositionOnThreatMoment);
                    if (dist < combinedRadius)
                    {
                        minimumTimeToCollision = timeToCollision;
                        threat = rival;
                        threatPositionOnThreatMoment = hisPositionOnThreatMoment;
                    }
                }
            }
        }
        //近前候选点
        if (threat != null)
        {
            float otherDotSelf = 0f;
            if (threat.CachedTransform != null)
            {
                otherDotSelf = Vector3.Dot(this.transform.forward, threat.CachedTransform.forward); // |0|
            }
            // Nearly head-on: dot below about −0.985 for 10°; the steer sign is chosen from where
            // the rival will be.
            if (otherDotSelf < -m_CollisionAvoidCos)
            {
                // if we and our threat are moving towards eachother
                Vector3 anticipatedSpearation = threatPositionOnThreatMoment - Position; // Whats the spearation between us
                float steer = Vector3.Dot(anticipatedSpearation, transform.right); // -1|0 for facing eachother
                // A rival to our right (positive dot) gives a negative, leftward nudge.
                SteerCoef = steer > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor; // Calculate Steer coef for Avoiding algorythm - we  steer only when our threat is not direct to us.
            }
            else if (otherDotSelf > m_CollisionAvoidCos)
            {

                // Same direction: the side comes from the rival's current position and is recorded
                // for DecideObstacleAvoid.
                Vector3 anticipatedSpearation = threat.Position - Position;
                float steer = Vector3.Dot(anticipatedSpearation, transform.right);
                SteerCoef = steer > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;
                AIAvoidingRivalPosition = (steer > 0) ? eAIRivalPosition.Left : eAIRivalPosition.Right;
                // Cancels the nudge unless the last touching detected collider was more than 0.2
                // ahead; the initial 0 cancels it too.
                if (m_WatchingColliderCenterOffset < 0.2f) //+: ahead    -: back    0:porpendicular
                {
                    SteerCoef = 0f;
                }
            }
        }
        else
        {
            // With no threat the recorded side is reset, so obstacle avoidance may use either
            // side.
            AIAvoidingRivalPosition = eAIRivalPosition.NoRival;
        }
        return SteerCoef;
    }

    /* finds the predicted time remaining until we achieve the closest point of approach (CPA). */
    public float PredictNearestApproachTime(BikeControl other)
    {
        //Calculate the distance between the Velocity vector of the threat and the position of our vehicle 
        Vector3 relVel = Velocity;
        Vector3 otherVel = other.Velocity;
        Vector3 relPos = otherVel - relVel; // calculating relative velocity on a 2D plane.
        float relSpeed = relPos.magnitude;
        if (relSpeed == 0)
        {
            return 0; // parallel paths, no nearest approach.
        }
        Vector3 relVelDir = relPos / relSpeed;
        Vector3 toCenter = Position - other.Position;// | toC |
        float dotPr = Vector3.Dot(relVelDir, toCenter);//The Dotproduct of the threat away from our vehicle
        return dotPr / relSpeed;
    }

    /// <summary>
    /// Like PredictNearestApproachTime, but the other object's velocity is taken as its forward
    /// unit vector.
    /// </summary>
    public float PredictCollisionTime(GameObject other)
    {
        //Calculate the distance between the Velocity vector of the threat and the position of our vehicle 
        Vector3 relVel = Velocity;
        Vector3 otherVel = other.transform.forward;
        Vector3 relPos = otherVel - relVel; // calculating relative velocity on a 2D plane.
        float relSpeed = relPos.magnitude;
        if (relSpeed == 0)
        {
            return 0; // parallel paths, no nearest approach.
        }
        Vector3 relVelDir = relPos / relSpeed;
        Vector3 toCenter = Position - other.transform.position;// | toC |
        float dotPr = Vector3.Dot(relVelDir, toCenter);//The Dotproduct of the threat away from our vehicle
        return dotPr / relSpeed;
    }

    /* Compute the points of avoide */
    protected float ComputeNearestApproachPositions(BikeControl other, float time, ref Vector3 ourPosition, ref Vector3 hisPosition)
    {
        return ComputeNearestApproachPositions(other, time, ref ourPosition,
                                                               ref hisPosition,
                                                               Speed, m_MyRootTransform.forward);
    }

    /// <summary>
    /// Projects both bikes straight along their forwards at their Speeds for the given time and
    /// returns the distance between the two predicted points.
    /// </summary>
    protected float ComputeNearestApproachPositions(BikeControl other, float time, ref Vector3 ourPosition, ref Vector3 hisPosition, float ourSpeed, Vector3 ourForward)
    {
        if (other.CachedTransform == null)
        {
            return 0;
        }
        Vector3 hisForward = other.CachedTransform.forward;
        Vector3 hisVelocity = hisForward * other.Speed;
        Vector3 ourVelocity = ourForward * ourSpeed;
        Vector3 gainOnSpeedOur = ourVelocity * time; // calculate our gain from speed  <   like | velocity >   <    x    >    < time  >
        Vector3 gainOnSpeedHis = hisVelocity * time; // calculate his gain from speed  <   like | velocity >   <    x    >    < time  >
        ourPosition = Position + gainOnSpeedOur; // predict our posotion
        hisPosition = other.Position + gainOnSpeedHis; // predict his posotion
        return Vector3.Distance(ourPosition, hisPosition); // return the distance between us and the predictions
    }

    /// <summary>
    /// Reacts to ongoing contact only with colliders from the last scan: if the rival is ahead by
    /// more than 0.2 and not over 5 slower than us, steer away and brake softly; if it is beside or
    /// behind, just steer away. The offset is reset on each call while not reversing.
    /// </summary>
    void OnCollisionStay(Collision collisionInfo)
    {
        if (m_DetectedObjects == null)
        {
            return;
        }
        if (!m_AIReversing)
        {
            m_WatchingColliderCenterOffset = 0f;
            // Find returns a Collider, tested through Unity's object-to-bool conversion, so no
            // match means false.
            if (m_DetectedObjects.Find(col => collisionInfo.collider == col))
            {
                m_WatchingCollider = collisionInfo.collider;
                Vector3 WatchedDirection = (collisionInfo.transform.position - Position);
                m_WatchingColliderCenterOffset = Vector3.Dot(WatchedDirection, transform.forward);
                BikeControl racer_humen = (BikeControl)GetParent(m_WatchingCollider.transform).GetComponent(typeof(BikeControl));
                if (racer_humen != null)
                {
                    // Example: our Speed 40 and a rival at 37 gives 42 > 40, so the rival counts
                    // as keeping pace.
                    if (racer_humen.Speed + 5f > Speed && m_WatchingColliderCenterOffset > 0.2f)
                    {
                        Vector3 WatchedDir = (collisionInfo.transform.position - Position);
                        float steerOnWall = Vector3.Dot(WatchedDir, transform.right);
                        SteerFactor = steerOnWall > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;
                        AISoftBraking = true;
                    }
                    else if (m_WatchingColliderCenterOffset < 0.2f)
                    {
                        Vector3 WatchedDir = (collisionInfo.transform.position - Position);
                        float steerOnWall = Vector3.Dot(WatchedDir, transform.right);
                        SteerFactor = steerOnWall > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;
                    }
                }
            }
        }
    }

    void OnCollisionExit(Collision collisionInfo)
    {
        // Only leaving the watched collider ends the soft brake and clears the watch.
        if (m_WatchingCollider == collisionInfo.collider)
        {
            AISoftBraking = false;
            m_WatchingCollider = null;
        }
    }

    /// <summary>
    /// Casts three forward rays for racers, brakes in tiers or prepares an escape by the predicted
    /// approach time to the nearest hit racer we are closing on, then casts obstacle and wall rays
    /// to pick an avoidance side.
    /// </summary>
    private void CalculateEscaping()
    {
        DistHit1 = 0; DistHit2 = 0; DistHit3 = 0;

        // Side and forward spreads from angle and length, recomputed each call because the forward
        // length changes with speed.
        SideSensorWide = Mathf.Tan(SideSensorAngle * Mathf.Deg2Rad) * SideSensorDistance;
        ForwardSensorWide = Mathf.Tan(ForwardSensorAngle * Mathf.Deg2Rad) * ForwardSensorDistance;

        Transform rayPoint = m_CachedDistanceTransform;

        /* Ray Points */
        Vector3 navPoint1 = rayPoint.position + rayPoint.TransformDirection((Vector3.right * (rayPoint.localPosition.x - .35f)));// Left Hand Point
        // The side ray origins are offset along the sensor point's right by its own local x minus
        // or plus 0.35, and their directions splay outward by the forward spread.
        Vector3 navPoint2 = rayPoint.position + rayPoint.TransformDirection((Vector3.right * (rayPoint.localPosition.x + .35f)));// Right Hand Point

        Vector3 fwdHStartPoint = rayPoint.TransformDirection(Vector3.forward * ForwardSensorDistance);
        Vector3 fwdHLeftRayPoint = rayPoint.TransformDirection(Vector3.left * ForwardSensorWide + Vector3.forward * ForwardSensorDistance);
        Vector3 fwdHRightRayPoint = rayPoint.TransformDirection(Vector3.right * ForwardSensorWide + Vector3.forward * ForwardSensorDistance);

        Vector3 SideNavPoint1 = rayPoint.position + (rayPoint.TransformDirection(Vector3.right * (rayPoint.localPosition.x - 0.5f)));
        Vector3 SideNavPoint2 = rayPoint.position + (rayPoint.TransformDirection(Vector3.right * (rayPoint.localPosition.x + 0.5f)));
        Vector3 sideLeftRayPoint = rayPoint.TransformDirection(Vector3.left * SideSensorWide + Vector3.forward * SideSensorDistance);
        Vector3 sideRightRayPoint = rayPoint.TransformDirection(Vector3.right * SideSensorWide + Vector3.forward * SideSensorDistance);

        Vector3 wallsnavPoint1 = rayPoint.position + (rayPoint.TransformDirection(Vector3.right * (rayPoint.localPosition.x - 0.5f)));
        Vector3 wallsnavPoint2 = rayPoint.position + (rayPoint.TransformDirection(Vector3.right * (rayPoint.localPosition.x + 0.5f)));
        Vector3 wallsnavDirectionWall1 = rayPoint.TransformDirection(-WallSensorDistance, 0, 0);
        Vector3 wallsnavDirectionWall2 = rayPoint.TransformDirection(WallSensorDistance, 0, 0);

        if (ShowNavDebugLines)
        {
            Debug.DrawRay(rayPoint.position, fwdHStartPoint, Color.blue);
            Debug.DrawRay(navPoint1, fwdHLeftRayPoint, Color.blue);
            Debug.DrawRay(navPoint2, fwdHRightRayPoint, Color.blue);

            Debug.DrawRay(wallsnavPoint1, wallsnavDirectionWall1, Color.magenta);
            Debug.DrawRay(wallsnavPoint2, wallsnavDirectionWall2, Color.magenta);
        }
        /* Variables */
        RaycastHit SensForward, ForwardLeftRay, ForwardRightRay, LeftSensor, RightSensor;

        bool hits = false;
        // Raycast normalises the direction vectors, so the reach is the max-distance argument, not
        // the vector lengths drawn for debugging.
        if (Physics.Raycast(rayPoint.position, fwdHStartPoint, out SensForward, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            hits = true;
        }
        if (Physics.Raycast(navPoint1, fwdHLeftRayPoint, out ForwardLeftRay, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            hits = true;
        }
        if (Physics.Raycast(navPoint2, fwdHRightRayPoint, out ForwardRightRay, ForwardSensorDistance, AIRacerDedectionLayer))
        {
            hits = true;
        }

        if (hits)
        {
            // A missed ray leaves its hit with a null transform; trigger colliders are ignored as
            // well.
            if (SensForward.transform != null && SensForward.collider.isTrigger == false)
            {
                DistHit1 = SensForward.distance; // Get Distance
            }
            if (ForwardLeftRay.transform != null && ForwardLeftRay.collider.isTrigger == false)
            {
                DistHit2 = ForwardLeftRay.distance;
            }
            if (ForwardRightRay.transform != null && ForwardRightRay.collider.isTrigger == false)
            {
                DistHit3 = ForwardRightRay.distance;
            }

            /* Is Closest Hit1 ?*/ /* Get Target Distance */
            lDist.Clear();
            // Only real hits are sorted by distance, and the nearest becomes TargetHit.
            if (DistHit1 > 0)
            {
                lDist.Add(SensForward);
            }
            if (DistHit2 > 0)
            {
                lDist.Add(ForwardLeftRay);
            }
            if (DistHit3 > 0)
            {
                lDist.Add(ForwardRightRay);
            }
            if (lDist.Count > 0)
            {
                lDist.Sort(delegate (RaycastHit a, RaycastHit b)
                {
                    return a.distance.CompareTo(b.distance);
                }); // distance check in ascending order
                TargetHit = lDist[0];

                /* END of Distance check */
                m_LastDedectedObjectName = TargetHit.collider.name;

                GameObject parent = GetParent(TargetHit.transform);
                BikeControl rival = (BikeControl)parent.GetComponent(typeof(BikeControl));
                if (rival != null)
                {
                    // Only a racer we are gaining on can cause braking or escape.
                    if (Speed - rival.Speed > 0f)
                    {
                        m_PredictedAiCollisionTime = PredictNearestApproachTime(rival); // Calling Dedicated function to prediction

                        if (DecideBreaking(m_PredictedAiCollisionTime)) /* PURE BREAK ZONE */
                        {
                            // Tiered braking above Speed 10: 0.55 or less soft, 0.4 or less hard,
                            // 0.2 or less super; a time of 0.3 ends with only hard braking set
                            // among the three.
                            if (m_PredictedAiCollisionTime <= 0.55f && Speed > 10) // If Prediction time is too low and speed is greater than 10kmh then SoftBrake
                            {
                                AISoftBraking = true;

                                if (m_PredictedAiCollisionTime <= 0.4f) // Prediction was really low and speed is greater than 10kmh so do hard brake
                                {
                                    AISoftBraking = false;

                                    AIHardBraking = true;
                                }

                                if (m_PredictedAiCollisionTime <= 0.2f) // OMG! Super Braaaking!
                                {
                                    
                                    AISoftBraking = false;
                                    AIHardBraking = false;
                                    
                                    AISuperBraking = true;
                                }

                                AIBrakingForForwardCollision = true;
                            }
                        }

                        else //   ELSE NOT DECIDE TO BREAK NOW, AI Desicion  / OTHERWISE CHECK THE SIDES & IF IS POSSIBLE TO ESCAPE
                        {
                            // Below 1.5 the side rays decide whether an escape is possible: either
                            // side free enables it, both blocked disables it.
                            if (m_PredictedAiCollisionTime < 1.5f)
                            {
                                // Escape Sensors Prepare
                                LeftSensorOK = true;
                                RightSensorOK = true;

                                if (Physics.Raycast(SideNavPoint1, sideLeftRayPoint, out LeftSensor, SideSensorDistance, AIRacerDedectionLayer))// Other is Forward
                                {
                                    LeftSensorOK = false;
                                }
                                if (Physics.Raycast(SideNavPoint2, sideRightRayPoint, out RightSensor, SideSensorDistance, AIRacerDedectionLayer))// Other is Forward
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

                            // Very close (0.65 or less above Speed 10) overrides any escape and
                            // brakes in the same tiers.
                            if (m_PredictedAiCollisionTime <= 0.65f && Speed > 10)
                            {
                                // Make sure AI willnt escape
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
                    else /* if Speed Rival is lower than racer Speed */
                    {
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

                        /* If Rival is so close and speed difference does not allow to AI Brake */
                        m_PredictedAiCollisionTime = PredictNearestApproachTime(rival);
                        // Even when not closing, a near-zero approach time at Speed above 20 still
                        // asks for soft braking.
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
            // Nothing ahead: restore the base sensor length and clear all braking and escape
            // state.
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
        /* Obstacle Avoid Sensor - Wall Sensors*/
        if (ObstacleAvoidingEnabled == true)
        {
            if (m_AIReversing == false)
            {
                RaycastHit CenterHit;
                // Same forward rays against the obstacle layer over ObstacleDetectionDistance,
                // plus a short wall ray to each side; evaluation stops at the first hit, which
                // fills CenterHit.
                if (Physics.Raycast(rayPoint.position, fwdHStartPoint, out CenterHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||

                    Physics.Raycast(navPoint1, fwdHLeftRayPoint, out CenterHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||
                    Physics.Raycast(navPoint2, fwdHRightRayPoint, out CenterHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||

                    Physics.Raycast(wallsnavPoint1, wallsnavDirectionWall1, out CenterHit, WallSensorDistance, ObstacleDedectionLayer) ||
                    Physics.Raycast(wallsnavPoint2, wallsnavDirectionWall2, out CenterHit, WallSensorDistance, ObstacleDedectionLayer))// Detected
                {
                    float PredictedCollisionTime = PredictCollisionTime(CenterHit.transform.gameObject);
                    // Sides are probed on one detection and the stored time is cleared on the
                    // next, so while an obstacle stays in view the side flags are refreshed every
                    // other call and avoidance keeps using the last ones.
                    if (PredictedCollisionTimeOld == 0f)
                    {
                        PredictedCollisionTimeOld = PredictedCollisionTime;
                        ObstacleIsAvoiding = true;

                        if (ShowNavDebugLines)
                        {
                            Debug.DrawRay(SideNavPoint1, sideLeftRayPoint, Color.magenta);
                            Debug.DrawRay(SideNavPoint2, sideRightRayPoint, Color.magenta);
                        }

                        ObstacleAvoidToLeft = true;
                        ObstacleAvoidToRight = true;

                        // A side starts usable and is blocked if its side ray hits an obstacle.
                        if (Physics.Raycast(SideNavPoint1, sideLeftRayPoint, out LeftSensor, SideSensorDistance, ObstacleDedectionLayer))// Other is Forward
                        {
                            ObstacleAvoidToLeft = false;
                        }
                        if (Physics.Raycast(SideNavPoint2, sideRightRayPoint, out RightSensor, SideSensorDistance, ObstacleDedectionLayer))// Other is Forward
                        {
                            ObstacleAvoidToRight = false;
                        }
                    }
				else {
                        PredictedCollisionTimeOld = 0f;
                    }
                }
                else
                {
                    ObstacleIsAvoiding = false;
                }

                if (ObstacleIsAvoiding)
                {
                    DecideObstacleAvoid(ObstacleAvoidToLeft, ObstacleAvoidToRight, AIAvoidingRivalPosition);
                }
            }
        }
    }

    /// <summary>
    /// Braking is chosen only under 1: an UnConfident bike always brakes, a Confident one brakes
    /// when Stressed, and any bike brakes when it cannot escape. At 1 or more it halves the radar
    /// interval, but ReCalculateDedection(false) at the end of a radar cycle replaces that value.
    /// </summary>
    private bool DecideBreaking(float PredictedColTime)
    {
        bool DoBreak = false;

        if (PredictedColTime < 1f)
        {
            if (AIStateBehavior == eAIBehavior.UnConfident)
            {
                DoBreak = true;
            }
            else if (AIStateBehavior == eAIBehavior.Confident && AIStressBehavior == eAIStress.Stressed)
            {
                DoBreak = true;
            }

            if (!AICanEscape)
            {
                DoBreak = true;
            }
        }
        else
        {
            ReCalculateDedection(true);
        }
        return DoBreak;
    }

    /* Calculate the new waypoint index to controlling mechanism */
    public void calCurrentIndex()
    {
        // Snaps the index to the nearest waypoint measured in the bike's local space at the bike's
        // height, using −1 as the unset marker; if the nearest is the last one the index restarts
        // at 0. Example: 20 waypoints with 19 nearest gives 0.
        int m_BufferIndex = 0;
        float MinimalMarginToNextWaypoint = -1;

        foreach (Transform item in m_WPItems)
        {
            Vector3 ItemRelWPPosition_ = item.position; // Current Waypoint POS
            Vector3 WPPos = new Vector3(ItemRelWPPosition_.x, m_MyRootTransform.position.y, ItemRelWPPosition_.z); // Fixing the Y
            Vector3 ItemRelWPPosition = transform.InverseTransformPoint(WPPos); // Transform into Localposition too

            if (MinimalMarginToNextWaypoint == -1) // No value assigned YET
            {
                MinimalMarginToNextWaypoint = ItemRelWPPosition.magnitude; // Assign Distance
                m_CurrentWaypointIndex = m_BufferIndex;
            }

            if (MinimalMarginToNextWaypoint > ItemRelWPPosition.magnitude) // Find the closest Distance one & assign
            {
                MinimalMarginToNextWaypoint = ItemRelWPPosition.magnitude;
                m_CurrentWaypointIndex = m_BufferIndex;
            }
            m_BufferIndex++;
        }

        if (m_CurrentWaypointIndex >= m_WPItems.Count-1)
        {
            m_CurrentWaypointIndex = 0; // Refresh Loop for restart
        }
        calSlope();
    }

    /* Velocity Property */
    public Vector3 Velocity
    {
        // Forward direction times Speed; all radar predictions use this, not the rigidbody
        // velocity.
        get
        {
            if (CachedTransform == null)
                return Vector3.zero;
            else
                return m_MyRootTransform.forward * m_VehicleSpeed;
        }
    }

    /* Actual Speed Property */
    public float Speed
    {
        get
        {
            return m_VehicleSpeed;
        }

        set
        {
            m_VehicleSpeed = value;
        }
    }

    public Transform CachedTransform
    {
        get
        {
            return transform;
        }
    }

    public GameObject CachedGameObject
    {
        get
        {
            return transform.gameObject;
        }
    }

    public Vector3 Position // Position Property
    {
        get { return transform.position; }
    }

    /* AVOIDING VARIABLES */
    public float EscapeDistance
    {
        get { return m_CalculatedEscape; }
    }

    // process the  loops
    void processLoopResult()
    {
        // Builds and sends a loop-finished message: session, a message id taken from the current
        // millisecond (0–999), user id, and an 8-byte payload of match id then race time, each
        // written at the offset the previous write returned.
        NetPackage np;
        np = new NetPackage();
        np.Header = 189;

        np.SessionId = GameDataManager.getInstance().SessionID;
        np.MessageId = DateTime.Now.Millisecond;
        np.MessageType = (int)MessageType.CMD_3D_GAME_LOOP_FINISHED;
        np.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] data = new byte[8];
        int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, data, 0);
        offset = NetPackage.writeFloat(gameManager.RaceTime, data, offset);
        np.ByteData = data;
        np.populateNetPackage();

        NetworkManager.getInstance().SendServerMessage(np.netPackageBytes());
    }

    /// <summary>
    /// Rise over horizontal run to the next waypoint, the last pairing with the first: 2 up over 40
    /// across gives 0.05. Two waypoints with the same x and z give a zero run and an infinite or
    /// NaN slope.
    /// </summary>
    void calSlope()
    {
        Vector3 _CurrentWaypointPosition = m_WPItems[m_CurrentWaypointIndex].position; // This is the current waypoint HardForward (position = x y z)
        int _nextIndex = m_CurrentWaypointIndex + 1;
        if(m_CurrentWaypointIndex == m_WPItems.Count-1){
            _nextIndex = 0;
        }
        Vector3 _nextWaypointPosition = m_WPItems[_nextIndex].position;
        slope = (_nextWaypointPosition.y - _CurrentWaypointPosition.y) / new Vector3(_nextWaypointPosition.x - _CurrentWaypointPosition.x, 0f, _nextWaypointPosition.z - _CurrentWaypointPosition.z).magnitude;
        
    }
    //==========check race is Finished===========
    void checkRaceFinished()
    {
        // Distance races (type 3) end for the active bike once distance reaches matchMiles; this
        // runs every Update after the route step.
        MatchInfo m = GameDataManager.getInstance().MatchInfo;
        if (m.matchType == 3 && distance >= m.matchMiles && activeControl) //mile  check it somewhere deal
        {
             gameManager.IsRaceFinished = true;
            Stopped = true;
        }
    }
    /// <summary>
    /// MatchScene from GameManager, read for the race start and finish flags and the race time.
    /// </summary>
    private MatchScene gameManager;
    private Transform gameManagerTransform;
    /// <summary>
    /// Whole-route length from Awake, on the speed × 4 scale.
    /// </summary>
    public float totalDistance;

    public float distance;

    void CalaculateRoute()
    {
    }

    public Transform frontCKPoint;
    public Transform backCKPoint;
    bool overtake;
}
