/*
 * Drives a racer's bike along a waypoint route and steers it around other racers and obstacles. It
 * does this by writing steering and braking values into the BikeControl on the same object. Awake
 * finds the waypoint managers by scene object name, caches the route and this racer's own
 * colliders, and measures the whole route. Each physics step runs the radar on a timer, then
 * routes toward the current waypoint shifted by an escape offset. It then blends path steer with
 * avoidance steer and turns the shared braking flags into a brake request. Passing the last
 * waypoint ends a lap or the race, and slope and lap data go to the server through NetworkManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EvdeDor.Entites;
using UnityEngine;


/// <summary>
/// Needs a Rigidbody, a BikeControl and a NetworkPlayer on the same GameObject. Other racers are
/// recognised by a NetworkPlayerNav found on the root of a detected collider's hierarchy, and their
/// public speed and waypoint fields are read directly.
/// </summary>
public class NetworkPlayerNav : MonoBehaviour {
    
	public Transform _wayPointManager;            // multiplayer race:  Reference for waypoint manager.
	private WayPointManager wayPointManagerScript;
	/// <summary>
	/// Filled by GetWaypoints from wayPointManagerScript in that manager's order. The whole list is
	/// replaced when the track changes, and the index below is not adjusted by the rebuild.
	/// </summary>
	[HideInInspector] private List<Transform> m_WPItems;    // List of Waypoints
	/// <summary>
	/// Index into m_WPItems that wraps to 0 at the end of a lap. Rivals read it to compare progress
	/// in CalculateNeedSteer and resetTrack.
	/// </summary>
	[HideInInspector] public int m_CurrentWaypointIndex = 0;    // Wich waypoint the vehicle is heading at the moment.
	/// <summary>
	/// Lower bound of the waypoint switch distance. CalculateRoute draws the switch distance at
	/// random between this value and this value plus 3, so the default gives 3 to 6 units.
	/// </summary>
	public float		       nextWPCoef           = 3.0f;     // Distance for switching to the next waypoint.
	/// <summary>
	/// Current waypoint moved to the bike's own height, so the distance and direction to it ignore
	/// height differences.
	/// </summary>
	public Vector3 ProbableWaypointPosition = new Vector3 ();
	public Vector3 RelativeWaypointPosition = new Vector3 ();
	/// <summary>
	/// Same flattened waypoint with the escape offset added to its world z. This is the point the
	/// bike actually steers toward.
	/// </summary>
	public Vector3 ProbableWaypointPositionNew = new Vector3 ();
	public Vector3 RelativeWaypointPositionNew = new Vector3 ();
	/// <summary>
	/// Path-following steer, the sine of the bearing to the offset target, in the range -1 to 1.
	/// FixedUpdate adds SteerFactor to it before easing the bike's steer.
	/// </summary>
	public float RGKSteerFirst = 0;
	/// <summary>
	/// Divided by 10 to give the range of the random lerp rate in CalculateSteerSmoothing. The
	/// defaults give 1 to 2 per second.
	/// </summary>
	[HideInInspector] public float SteerSmoothingLow = 10.0f;
	[HideInInspector] public float SteerSmoothingHigh = 20.0f;
	private float RGKSteerCorrectionFactor;
	public bool		    m_IsSteeringLocked   =  false;     // May be used to disable steer temporarily.
	private float	      m_NextWPDistance;
	private float 			    m_DirectionFactor;


	/// <summary>
	/// True only while the race has started and has not finished. Outside that window the escape
	/// offset is not recomputed.
	/// </summary>
	private bool WillReCalculate;
	private BikeControl bikeScript;
	private NetworkPlayer gameManager;
	private Transform gameManagerTransform;
	/// <summary>
	/// Length of the route from the spawn position through every waypoint, computed once in Awake.
	/// </summary>
	public float totalDistance;
	/// <summary>
	/// Distance travelled, summed from deviceSpeed treated as km/h. Distance matches compare it
	/// with matchMiles in checkRaceFinished.
	/// </summary>
	public float distance;
	public Transform frontCKPoint;
	public Transform backCKPoint;
	private bool overtake;

	public string m_LastMessage = string.Empty;
	public string m_LastDedectedObjectName = string.Empty;
	public TextAsset AiConfigFile;
	public bool EnableDebugMessages;
	public bool ShowNavDebugLines = true;
	public bool DrawCollisonGizmo = true;
	/// <summary>
	/// Used both as the OverlapSphere radius in DetectAIs and as the probe radius for the predicted
	/// passing distance in CalculateSteer.
	/// </summary>
	public float DedectionRadius = 100.0f;		// Radius for dedection neighborhood.
	/// <summary>
	/// Seconds between full radar cycles. ReCalculateDedection may shorten it to a half or a third
	/// of the value saved in Awake.
	/// </summary>
	public float DedectionFrequency = 0.5f;
	[HideInInspector] private float DedectionFrequencyOriginal = 0.4f;
	/// <summary>
	/// Child "_DistancePoint". Every forward, side and wall sensor ray starts from it.
	/// </summary>
	[HideInInspector] private Transform m_CachedDistanceTransform;
	[HideInInspector] private Transform m_CachedReverseTransform;
	[HideInInspector] private Transform m_MyRootTransform;
	/// <summary>
	/// Every collider under this racer, collected in Awake, so the overlap sphere never counts the
	/// racer itself.
	/// </summary>
	private List<Collider> m_MyColliders;
	[HideInInspector] public bool			    RandomizeBehaviors =  false;
	[HideInInspector] public eAIProLevel          AILevelBehavior;
	[HideInInspector] public eAIBehavior          AIStateBehavior;
	[HideInInspector] public eAIStress 		    AIStressBehavior;
	public LayerMask	      AIRacerDedectionLayer;	// Racers should share this mask.Don't create mess about this, if possible.
	public LayerMask          ObstacleDedectionLayer;	// LayerMask for deciding ObstacleDedection.
	[HideInInspector] private float 		    NextDedectionCycle;
	public eAIRoadPosition	      AICurrentRoadPosition;
	[HideInInspector] protected eAIRoadPosition	      AIOldRoadPosition;
	public eAIRivalPosition AIAvoidingRivalPosition;
	public eAIRoadPosition    AIAvoidingRivalRoadPosition;
    /// <summary>
    /// Avoidance steer offset. CalculateSteer reassigns it each radar cycle, while
    /// DecideObstacleAvoid and OnCollisionStay adjust it in between.
    /// </summary>
    [HideInInspector] public float SteerFactor;
	/// <summary>
	/// Speed in km/h, rounded to a whole number, written each physics step through the Speed
	/// property.
	/// </summary>
	[HideInInspector] private float                m_VehicleSpeed;              // A variable wich will be used by another classes to keep track racers.
	public bool                       m_EnableThrottleBonus;
	public bool                       m_RandomizeSpeedFactor    =   false;
	/// <summary>
	/// Setting any of the soft, hard or super braking flags makes FixedUpdate set
	/// bikeScript.shouldBrake for that step.
	/// </summary>
	protected bool			      AISoftBraking =		 false;
	protected bool			      AIHardBraking =	         false;
	protected bool			      AISuperBraking =	         false;
	/// <summary>
	/// While set, Update stops rescaling the forward sensor, and ExecuteRadar runs
	/// CalculateEscaping every step instead of once per radar cycle.
	/// </summary>
	protected bool			      AIBrakingForForwardCollision = false;

	/// <summary>
	/// Seconds until nearest approach with the closest racer hit by a forward ray.
	/// </summary>
	private float m_PredictedAiCollisionTime =  0.0f;
	/// <summary>
	/// Saved in Awake as the lower clamp for the speed-scaled forward sensor. CalculateEscaping
	/// also restores the sensor to it when nothing is ahead.
	/// </summary>
	[HideInInspector] private float ForwardSensorDistanceOriginal;
	[HideInInspector] public float ForwardSensorWide;

	[HideInInspector] public float SideSensorWide;

	private float ReverseSensorAngle = 45.0f;
	private float ReverseSensorWide;

	public bool AICanEscape = true;

	/// <summary>
	/// Set by the side rays in CalculateEscaping. ThinkNewEscapePoint tries the left side first and
	/// looks at the right only when the left is blocked.
	/// </summary>
	private bool LeftSensorOK = true;
	private bool RightSensorOK = true;

    [HideInInspector] public bool                   m_AIReversing =       false;
    [HideInInspector] public bool               ReverseLockedbyObstacle =       false;
	/// <summary>
	/// Set each radar cycle when SteerFactor is non-zero, and forced true by CalculateEscaping when
	/// a side is free.
	/// </summary>
	public bool AIWillAvoid = false;
	public bool AIWillEscape = false;
	/// <summary>
	/// Both lists are cleared and refilled on every detection cycle. ThreatRivals can hold the same
	/// rival more than once if several of its colliders are inside the sphere.
	/// </summary>
	private List<Collider>			 m_DetectedObjects;
	private List<NetworkPlayerNav> 		     ThreatRivals;
	public bool		m_RandomizeSpeedFactorOnStart =  true;
	public float			AISpeedFactorMin =     1.0f;
	public float			AISpeedFactorMax =     1.0f;
	public float			AISpeedFactor =    1.0f;
	/// <summary>
	/// When true, CalculateRoute recomputes the escape offset. It is set after each waypoint switch
	/// and on every step while escaping.
	/// </summary>
	[HideInInspector] protected bool			m_AIWillRecalculate =  true;
	[HideInInspector] public float                DedectedRacerCount;
	[HideInInspector] public bool               ObstacleAvoidToLeft;
	[HideInInspector] public bool               ObstacleAvoidToRight;
	[HideInInspector] public bool               ObstacleIsAvoiding;
	[HideInInspector] public float                OverlappedCount;
	private float			SteerCoef = 0.0f;
	[HideInInspector] public float			AISteerFactor =        1.0f;
	[HideInInspector] public float			AIEscapeFactor =       1.0f;
	[HideInInspector] public float			AISoftBrakeFactor =    -0.1f;
	[HideInInspector] public float			AIHardBrakeFactor =    -0.3f;
	[HideInInspector] public float			CollisionAvoidAngle =  30.0f;
	/// <summary>
	/// Recomputed in each ExecuteRadar as cos(CollisionAvoidAngle), which is about 0.866 for 30
	/// degrees. It is the heading threshold that separates opposite, same-direction and crossing
	/// rivals.
	/// </summary>
	[HideInInspector] private float			m_CollisionAvoidCos =  0.707f;
	/// <summary>
	/// Overwritten with 5 at the start of each CalculateSteer, so only rivals whose nearest
	/// approach comes within 5 s are considered.
	/// </summary>
	[HideInInspector] public float			CollisionAvoidTime =   15.0f;
	/// <summary>
	/// Reset to 0.1 whenever CalculateSteer finds a threat. That value then sizes the side steer in
	/// OnCollisionStay as well.
	/// </summary>
	[HideInInspector] public float			CollisionAvoidFactor = 0.15f;
	/// <summary>
	/// Minimum forward sensor length. Update scales the sensor up toward
	/// ForwardSensorDistanceHighSpeed as speed rises.
	/// </summary>
	public float			ForwardSensorDistance = 10.0f;
	public float			ForwardSensorDistanceHighSpeed = 25.0f;
	/// <summary>
	/// Maps Speed/150 to a fraction of the high-speed length. With the default linear curve, 75
	/// km/h gives 25 × 0.5 = 12.5.
	/// </summary>
	public AnimationCurve		ForwardSensorSpeedCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
	[HideInInspector] public float			ForwardSensorAngle = 7.0f;
	[HideInInspector] public float			SideSensorDistance = 5.0f;
	[HideInInspector] public float			SideSensorAngle = 30.0f;
	[HideInInspector] public float			WallSensorDistance = 1.0f;
	[HideInInspector] public float			ReverseSensorDistance = 1.0f;
	[HideInInspector] public bool			ObstacleAvoidingEnabled = true;		// This should not ever change
	[HideInInspector] public float			ObstacleDetectionDistance = 15.0f;		// This should not ever change
	[HideInInspector] public float			ObstacleAvoidFactor = 0.2f;			// This should not ever change
	/// <summary>
	/// Overwritten in CalculateRoute from the current waypoint's yaw on every recalculation.
	/// </summary>
	[HideInInspector]public bool                    UseSideCorrection =     false;		// This handles made mistakes on waypoint path creation
	/// <summary>
	/// Skips radar, routing, steering and braking. Distance and Speed are still updated.
	/// </summary>
	public bool			m_Sleep;
	private float                 m_DecidedEscape;
	private float                 m_CalculatedEscape;
	protected int 		      m_DebugStateThinkNewEscapePoint;
	protected Rigidbody            myRigidbody;
	private float m_EscapeDistance;
	[HideInInspector] public GamePlayer gamePlayer;
	public int trackCount = 1;
	private float resetCheckTimer = 2;
	/// <summary>
	/// Lanes used by changeTrack(int): index 0 is slow, 1 is normal and 2 is fast. Racers compare
	/// wayManagerIndex with each other.
	/// </summary>
	public WayPointManager slowWayTrackManager;
	public WayPointManager normalWayTrackManager;
	public WayPointManager fastWayTrackManager;
    public int wayManagerIndex = 0;
	private bool AINeedSteer;
	private NetworkPlayer playerController;
	private int AINeedSteerTrackIndex = 1;
	/// <summary>
	/// Countdown that clears soft braking after 2 s unless it is refreshed. Each place that sets
	/// AISoftBraking resets it to 2.
	/// </summary>
	private float brakeHoldTime = 2;
	private RaycastHit TargetHit;
	/// <summary>
	/// Reused buffer of forward ray hits, sorted by distance, so the nearest hit is chosen.
	/// </summary>
	private List<RaycastHit> lDist = new List<RaycastHit>();
	///////////////////////////////////////////////////
	//		  AWAKE
	///////////////////////////////////////////////////
	protected virtual void Awake()
	{
		myRigidbody = GetComponent<Rigidbody>();
		m_MyRootTransform = transform;
		bikeScript = GetComponent<BikeControl>();
		GameObject go = GameObject.Find("GameManager");
		playerController = GetComponent<NetworkPlayer>();
		// The NetworkPlayer's player record. The waypoint index is mirrored into it on every
		// switch.
		gamePlayer = playerController.player;
		// Same component as playerController. Race state, current loop and race time are read from
		// and written to it.
		gameManager = GetComponent<NetworkPlayer>();
		// If the scene has "_WayPointManagerNormal", all three lanes are looked up and the normal
		// lane is the object named "_WayPointManager". Otherwise only that single manager is used.
		// Both branches start on the "_WayPointManager" route.
		if (GameObject.Find ("_WayPointManagerNormal") != null) {
			slowWayTrackManager = GameObject.Find ("_WayPointManagerSlow").GetComponent<WayPointManager> ();
			normalWayTrackManager = GameObject.Find ("_WayPointManager").GetComponent<WayPointManager> ();
			fastWayTrackManager = GameObject.Find ("_WayPointManagerFast").GetComponent<WayPointManager> ();
			wayPointManagerScript = normalWayTrackManager;
			_wayPointManager = GameObject.Find ("_WayPointManager").transform;
		} else {
			_wayPointManager = GameObject.Find("_WayPointManager").transform ;
			wayPointManagerScript = _wayPointManager.GetComponent<WayPointManager>();
		}
		// Index 1 matches the normal lane in changeTrack(int).
		wayManagerIndex = 1;
		// Must run before calRaceDistance, which indexes m_WPItems[0], and before the first
		// FixedUpdate, which indexes the current waypoint.
		GetWaypoints();

		AICurrentRoadPosition		= eAIRoadPosition.UnKnown;
		AIOldRoadPosition	        = eAIRoadPosition.UnKnown;

		// Copies of the inspector values, so later shortening of the detection interval and sensor
		// growth can be measured against or reset to them.
		DedectionFrequencyOriginal  = DedectionFrequency;
		ForwardSensorDistanceOriginal = ForwardSensorDistance;
		if (RandomizeBehaviors)
		{
			// Integer Random.Range excludes its maximum, so each behaviour is drawn from the
			// values 0, 1 and 2.
			AILevelBehavior = (eAIProLevel)UnityEngine.Random.Range(0, 3);
			AIStateBehavior = (eAIBehavior)UnityEngine.Random.Range(0, 3);
		}
		m_CachedDistanceTransform = m_MyRootTransform.Find("_DistancePoint");
		m_CachedReverseTransform = m_MyRootTransform.Find("_ReversePoint");
		if (m_CachedReverseTransform == null)
		{
			UnityEngine.Debug.Log("Reverse Point Missing!");
		}
		// Get all colliders for ignoring them
		m_MyColliders = new List<Collider>();
		Collider[] colliders = GetComponentsInChildren<Collider>();
		for (int i = 0; i < colliders.Length; i++)
		{
			m_MyColliders.Add(colliders[i]);
		}

		// Measured from where the bike stands in Awake, so it includes the approach to the first
		// waypoint.
		totalDistance = calRaceDistance ();
	}
	/// <summary>
	/// Scales the forward sensor with speed, then clamps it between the original and the high-speed
	/// length. For example, 60 km/h → 0.4 → 10 with the linear curve, which stays at the 10
	/// minimum.
	/// </summary>
	void Update(){
		if (bikeScript.Stopped) {
			return;
		}

		// While braking for a forward collision the sensor length is frozen. CalculateEscaping
		// restores it once nothing is ahead.
		if (!AIBrakingForForwardCollision)
		{
			ForwardSensorDistance = (ForwardSensorDistanceHighSpeed * ForwardSensorSpeedCurve.Evaluate (Speed / 150));
			if (ForwardSensorDistance < ForwardSensorDistanceOriginal)
				ForwardSensorDistance = ForwardSensorDistanceOriginal;
			if (ForwardSensorDistance > ForwardSensorDistanceHighSpeed)
				ForwardSensorDistance = ForwardSensorDistanceHighSpeed;
		}
	}
	void FixedUpdate()
	{
		// Any exception is logged and the rest of the step is skipped. The next step tries again.
		try
		{
			if (bikeScript.Stopped) {
				return;
			}
			// Converts km/h to m/s and integrates. Inside FixedUpdate, Time.deltaTime returns the
			// fixed step.
			distance += bikeScript.deviceSpeed / 3.6f * Time.deltaTime;
			Speed = Mathf.Round(myRigidbody.velocity.magnitude * 3.6f);

			if (!m_Sleep)
			{
				// Radar runs before routing, so CalculateRoute sees this step's AIWillEscape and
				// SteerFactor.
				ExecuteRadar ();

				// While escaping, the escape offset is recomputed every step instead of once per
				// waypoint.
				if (AIWillEscape && AICanEscape)
					m_AIWillRecalculate = true;
				CalculateRoute ();

				checkRaceFinished ();
				// Steer moves at most 0.1 per physics step toward path steer plus avoidance steer.
				// For example, 0 toward 0.35 goes 0.1, 0.2, 0.3, 0.35.
				bikeScript.steer = Mathf.MoveTowards(bikeScript.steer, RGKSteerFirst + SteerFactor, 0.1f);

				if (AISoftBraking || AIHardBraking || AISuperBraking){
					bikeScript.shouldBrake = true;
				} else {
					bikeScript.shouldBrake = false;
				}
				// Only soft braking expires here. Hard and super braking stay until
				// CalculateEscaping clears them.
				brakeHoldTime -= Time.deltaTime;
				if (brakeHoldTime < 0) {
					brakeHoldTime = 2;
					AISoftBraking = false;
				}
			}
		}
		catch(System.Exception e)
		{
			Debug.Log (e.Message + " " + e.StackTrace);
		}
	}


	///////////////////////////////////////////////////
	///////////////////////////////////////////////////
	private void CalculateRoute()
	{
		Vector3 rPos =  m_WPItems[m_CurrentWaypointIndex].position;
		// Escape recalculation is allowed only while the race is running.
		WillReCalculate = !gameManager.IsRaceFinished && gameManager.IsRaceStared;

		if (m_AIWillRecalculate && WillReCalculate)
		{
			WayPointItem myWPItem = m_WPItems[m_CurrentWaypointIndex].GetComponent<WayPointItem>();
			float WPMaxLeftWide = myWPItem.LeftWide;
			float WPMaxRightWide = myWPItem.RightWide;

			// The waypoint is brought to the bike's height so the relative position and distance
			// are horizontal.
			ProbableWaypointPosition = new Vector3(rPos.x,transform.position.y,rPos.z);
			RelativeWaypointPosition = transform.InverseTransformPoint(ProbableWaypointPosition);
			m_NextWPDistance = Vector3.Distance(m_MyRootTransform.position, ProbableWaypointPosition);
			// The local x is passed to Sin as degrees. For example, x = 10 gives sin(10°) ≈ 0.174,
			// and at 20 units away the offset is about 3.47.
			m_EscapeDistance = Mathf.Sin(RelativeWaypointPosition.x * Mathf.Deg2Rad) * m_NextWPDistance;
            // A waypoint yaw strictly between 180 and 360 flips the offset's sign and turns on
            // side correction in ThinkNewEscapePoint.
            if (m_WPItems[m_CurrentWaypointIndex].eulerAngles.y > 180f && m_WPItems[m_CurrentWaypointIndex].eulerAngles.y < 360f)
            {
                m_EscapeDistance *= -1f;
                UseSideCorrection = true;
            }
            else
            {
                UseSideCorrection = false;
            }
			// Only WideLeft, WideRight and the raw offset affect the result. The decided value
			// also depends on the avoid, escape and sensor fields set by the radar.
			m_EscapeDistance = ThinkNewEscapePoint(WPMaxLeftWide, WPMaxRightWide, m_CurrentWaypointIndex, m_EscapeDistance, RelativeWaypointPosition.x, AIOldRoadPosition,RelativeWaypointPosition);
			m_AIWillRecalculate = false;

			// check wall soft braking
			if (myWPItem.SoftBrakeSpeed > 0 && Speed > 35) {
				AISoftBraking = true;
				brakeHoldTime = 2;
			}
		}

		// Recomputed every step from the stored offset, so the target follows the bike's height
		// even when the offset is not recalculated.
		ProbableWaypointPositionNew = new Vector3(rPos.x,transform.position.y,rPos.z + m_EscapeDistance);
		RelativeWaypointPositionNew = transform.InverseTransformPoint(ProbableWaypointPositionNew);

		CalculateSteerSmoothing();

		// Drawn anew every step, so the exact switch point varies between laps and racers.
		float switchDistance = UnityEngine.Random.Range(nextWPCoef, nextWPCoef + 3f);
		// Measured in local space to the offset target, not to the raw waypoint.
		if (RelativeWaypointPositionNew.magnitude <= switchDistance)
		{
			m_CurrentWaypointIndex++;
			// Passing the last waypoint ends a lap. What happens next depends on the match type.
			if ((m_CurrentWaypointIndex >= m_WPItems.Count))
			{
				int currentLoop = gameManager.CurrentLoop + 1;
				MatchInfo match = GameDataManager.getInstance ().MatchInfo;
				// Lap match: with matchLoop 3, the third wrap gives currentLoop 3 and only
				// advances the lap. The fourth gives 4 > 3 and finishes the race for the actively
				// controlled bike.
				if (match.matchType == 1) {
					if (match.matchLoop < currentLoop) {
						if (bikeScript.activeControl) {
							gameManager.IsRaceFinished = true;
							bikeScript.Stopped = true;
						}
						m_CurrentWaypointIndex = 0;
					} else {
						m_CurrentWaypointIndex = 0; 
						gameManager.CurrentLoop = currentLoop;

					}
				} else if (match.matchType == 3) {
					m_CurrentWaypointIndex = 0;
				} else {
					// save match result
					m_CurrentWaypointIndex = 0; 
					// Every other match type reports each completed lap to the server.
					processLoopResult ();
				}
			}

			// Mirrored into the player record so calCurrentIndex can restore it.
			gamePlayer.currentWaypointIndex = m_CurrentWaypointIndex;
			// Sends the slope of the segment that starts at the new waypoint.
			calSlope ();

			// Forces a fresh escape offset for the new waypoint on the next step.
			m_AIWillRecalculate = true;
		}
	}
	private void GetWaypoints()
	{
		// Takes the transforms of the current manager's items in order. A manager with no items
		// leaves an empty list that later indexing cannot use.
		m_WPItems = new List<Transform>();
		foreach (WayPointItem wp in wayPointManagerScript.GetWaypointItems()){
			m_WPItems.Add (wp.transform);
			}
	}
	
	/// <summary>
	/// Will smoothly increase steer value following way points.
	/// </summary>
	private void CalculateSteerSmoothing()
	{
		// The ratio x/magnitude is the sine of the bearing to the target. Bearings under about
		// 14.5° (ratio 0.25) are applied at once, and larger ones are eased in.
		if (AIWillEscape == false) {
				if (Mathf.Abs (RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude) < 0.25f) {
					RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
				} else {
					float steerTarget = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
					// When the target switches sides, the steer drops to 0 first so the easing
					// does not sweep through the old side.
					if ((steerTarget < 0 && RGKSteerFirst > 0) || (RGKSteerFirst < 0 && steerTarget > 0)){
						RGKSteerFirst = 0;
					}
					// At a 0.02 s step with the defaults, each step moves 2% to 4% of the way
					// toward the target.
					RGKSteerFirst = Mathf.Lerp (RGKSteerFirst, steerTarget, Time.deltaTime * UnityEngine.Random.Range (SteerSmoothingLow / 10, SteerSmoothingHigh / 10));
				}
		}else {
				// While escaping, the full bearing is applied at once so the side move is not
				// delayed.
				RGKSteerFirst = RelativeWaypointPositionNew.x / RelativeWaypointPositionNew.magnitude;
		}
	}

	/// <summary>
	/// Sums the horizontal distance from the bike to the current waypoint, then each following
	/// segment to the last waypoint. It does not add the wrap back to the first.
	/// </summary>
	public float calRemindDistance(){
		float distance = 0;
		// Converts localPosition through _wayPointManager, which gives the world position for
		// waypoints that are direct children of that transform.
		Vector3 currentPos = _wayPointManager.TransformPoint (m_WPItems [m_CurrentWaypointIndex].localPosition);
		Vector3 waypoint = new Vector3 (currentPos.x, transform.position.y, currentPos.z);
		distance += Vector3.Distance (transform.position, waypoint);
		Vector3 prePos = waypoint;

		for (int i = m_CurrentWaypointIndex + 1; i < m_WPItems.Count; i++) {
			Vector3 pos = _wayPointManager.TransformPoint (m_WPItems [i].localPosition);
			waypoint = new Vector3 (pos.x, transform.position.y, pos.z);
			distance += Vector3.Distance (prePos, waypoint);
			prePos = waypoint;
		}

		return distance;
	}
	/// <summary>
	/// Same walk as calRemindDistance, but from the bike to waypoint 0 and over the whole list.
	/// </summary>
	public float calRaceDistance(){
		float distance = 0;
		Vector3 currentPos = _wayPointManager.TransformPoint (m_WPItems [0].localPosition);
		Vector3 waypoint = new Vector3 (currentPos.x, transform.position.y, currentPos.z);
		distance += Vector3.Distance (transform.position, waypoint);
		Vector3 prePos = waypoint;

		for (int i = 1; i < m_WPItems.Count; i++) {
			Vector3 pos = _wayPointManager.TransformPoint (m_WPItems [i].localPosition);
			waypoint = new Vector3 (pos.x, transform.position.y, pos.z);
			distance += Vector3.Distance (prePos, waypoint);
			prePos = waypoint;
		}

		return distance;
	}
	
	/// <summary>
	/// Decide where will the AI escape from colliding or just that someone wants to overtake it.
	/// </summary>
protected float ThinkNewEscapePoint(float WideLeft, float WideRight, int CurrentWaypointIndex, float CalculatedEscape, float CurrentRelativePos,eAIRoadPosition AIRoadPosition,Vector3 CurrentWaypointPosition)
	{
		// The raw offset is kept in m_CalculatedEscape, and EscapeDistance exposes it.
		m_DecidedEscape = 0;
		m_CalculatedEscape = CalculatedEscape;
		m_DecidedEscape = CalculatedEscape;
        m_DebugStateThinkNewEscapePoint = 0;
        // AI decided to avoid obstacle or a racer but can't escape because both side occupied
        if (AIWillAvoid == true && AIWillEscape == false)
        {
            m_DebugStateThinkNewEscapePoint = 1;

        }
        // AI Will and Can Escape (The Overtaking Decision)
        else if (AIWillAvoid == true && AIWillEscape == true)
        {
				// The left side is checked first whenever its sensor is clear. The right is
				// checked only if the left sensor was blocked.
				bool isLeft = false;
				bool hasSpace = true;
				if (LeftSensorOK == true){
					RaycastHit leftHit;
					// Two 0.5-unit rays point to the bike's left from points 0.5 either side on
					// world x. A hit blocks the side only when its root carries a RouteManager.
					Vector3 leftNavPoint1 = m_MyRootTransform.position + new Vector3 (-0.5f, 0, 0);
					Vector3 leftNavPoint2 = m_MyRootTransform.position + new Vector3 (0.5f, 0, 0);
					Vector3 leftDirection = m_MyRootTransform.TransformDirection(-1,0,0);
					if (ShowNavDebugLines)
					{
						Debug.DrawRay(leftNavPoint1, leftDirection, Color.green);
						Debug.DrawRay(leftNavPoint2, leftDirection, Color.green);
					}

					if (Physics.Raycast(leftNavPoint1, leftDirection, out leftHit, 0.5f, AIRacerDedectionLayer) || Physics.Raycast(leftNavPoint2, leftDirection, out leftHit, 0.5f, AIRacerDedectionLayer)) {
						if (ShowNavDebugLines)
						{
							Debug.DrawRay(leftNavPoint1, leftDirection, Color.black);
							Debug.DrawRay(leftNavPoint2, leftDirection, Color.black);
						}
						GameObject parent = this.GetParent (leftHit.transform);
						if (parent.GetComponent (typeof(RouteManager)) != null) {
							hasSpace = false;
						}
					}
					if (hasSpace) {
						// For example, WideLeft 4 gives a value from 2 to 4, plus 1, which is 3 to
						// 5. It is later negated for the left side.
						m_DecidedEscape = UnityEngine.Random.Range (WideLeft / 2, WideLeft) + 1;
					}
					// isLeft is set even without space. In that case the offset stays the raw
					// value, because the negation below also needs hasSpace.
					isLeft = true;
				}
                else if (RightSensorOK == true)
                {
				RaycastHit rightHit;
				// On the right, the start points are 3 units either side on world x. The direction
				// is the bike's right scaled by 3, and the rays reach 3 units.
				Vector3 rightNavPoint1 = m_MyRootTransform.position + new Vector3 (-3f, 0, 0);
				Vector3 rightNavPoint2 = m_MyRootTransform.position + new Vector3 (3f, 0, 0);
				Vector3 rightDirection = m_MyRootTransform.TransformDirection(3,0,0);
				if (ShowNavDebugLines)
				{
					Debug.DrawRay(rightNavPoint1, rightDirection, Color.yellow);
					Debug.DrawRay(rightNavPoint2, rightDirection, Color.yellow);
				}

				if (Physics.Raycast(rightNavPoint1, rightDirection, out rightHit, 3f, AIRacerDedectionLayer) || Physics.Raycast(rightNavPoint2, rightDirection, out rightHit, 3f, AIRacerDedectionLayer)) {
					if (ShowNavDebugLines)
					{
						Debug.DrawRay(rightNavPoint1, rightDirection, Color.black);
						Debug.DrawRay(rightNavPoint2, rightDirection, Color.black);
					}
					GameObject parent = this.GetParent (rightHit.transform);
					if (parent.GetComponent (typeof(RouteManager)) != null) {
						hasSpace = false;
					}
				}

					if (hasSpace == true){
					m_DecidedEscape = UnityEngine.Random.Range(WideRight / 2, WideRight) + 1;
					}
                }
				// Left overtakes are stored as negative offsets and right ones as positive.
				if (hasSpace == true && isLeft == true)
					m_DecidedEscape *= -1;
            m_DebugStateThinkNewEscapePoint = 2;
        }
        else
        {   
            // Do not escape always to the edge
            if (m_CalculatedEscape > 0 && Mathf.Abs(m_CalculatedEscape) > WideRight)
            {
                m_DecidedEscape = WideRight;
            }
            else if (m_CalculatedEscape < 0 && Mathf.Abs(m_CalculatedEscape) > WideLeft)
            {
                m_DecidedEscape = WideLeft*-1;
            }
            else
            {
                m_DecidedEscape = UnityEngine.Random.Range(CalculatedEscape, CalculatedEscape + 0.1f);
            }
            m_DebugStateThinkNewEscapePoint = 3;
        }
        // Handling the made mistakes on waypoint path creation
        if (UseSideCorrection == true)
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
	
	public IList<Transform> findPlayersAroundMe(){
		var playersAroundMe = PhysisUtils.GetTListByDirectionAndDistance<Transform>(transform, 5);
		return playersAroundMe;
	}
	
	public void checkNeedback(){
		
	}
	
	/// <summary>
	/// Executes the collider based dedections.
	/// </summary>
	private void DetectAIs()
	{
		if (m_DetectedObjects == null)
			m_DetectedObjects = new List<Collider>();
		m_DetectedObjects.Clear();
		if (ThreatRivals == null)
			ThreatRivals = new List<NetworkPlayerNav>();
		ThreatRivals.Clear();
		
		// AI Vehicle Detection
		Collider[] detected = Physics.OverlapSphere(transform.position, DedectionRadius, AIRacerDedectionLayer);
		foreach (Collider detectedCol in detected)
		{
			// Don't detect Self!
			if (!m_MyColliders.Contains(detectedCol))
			{
				m_DetectedObjects.Add(detectedCol);
				GameObject parent = null;
				parent = this.GetParent (detectedCol.transform);
				NetworkPlayerNav detectedAi = parent.GetComponent<NetworkPlayerNav>();
				// The root check also excludes this racer when one of its colliders was not
				// captured in Awake.
				if (((detectedAi != null) && parent != this.gameObject))
				{
					ThreatRivals.Add(detectedAi);
				}
			}
		}
		// OverlappedCount counts every non-self collider found. DedectedRacerCount counts rival
		// entries, including duplicates.
		OverlappedCount = m_DetectedObjects.Count;
		DedectedRacerCount = ThreatRivals.Count;
		
	}

	/// <summary>
	/// Recursive method to get the parent gameobject of given detected object. 
	/// </summary>
	private GameObject GetParent(Transform ParentSeekingObject)
	{
		// Climbs to the hierarchy root. A transform with no parent returns its own GameObject.
		if (ParentSeekingObject.transform.parent != null)
		{
			return GetParent(ParentSeekingObject.transform.parent.transform);
		}
		return ParentSeekingObject.gameObject;
	}
	
	/// <summary>
	/// Executes raycast based vehicle detection sensor.
	/// Decides to brake, escape etc...
	/// </summary>
	public void ExecuteRadar()
	{
		// Recomputed each call so changes to CollisionAvoidAngle take effect immediately.
		m_CollisionAvoidCos = Mathf.Cos(CollisionAvoidAngle * Mathf.Deg2Rad);
		NextDedectionCycle -= Time.deltaTime;
		// Full detection runs once per DedectionFrequency seconds, in this order: DetectAIs fills
		// ThreatRivals, CalculateSteer reads it, and then CalculateEscaping may override the avoid
		// and escape flags.
		if (NextDedectionCycle <= 0)
		{
			NextDedectionCycle = DedectionFrequency;
			
			if (ShowNavDebugLines)
			{
				Vector3 posForward = m_CachedDistanceTransform.TransformDirection(Vector3.forward * ForwardSensorDistance);
				Debug.DrawRay(this.m_CachedDistanceTransform.position, posForward, Color.blue);
			}
			DetectAIs();
			SteerFactor = CalculateSteer();
			if (SteerFactor != 0)
			{	
				AIWillAvoid = true;
			}
			else
				AIWillAvoid = false;
			CalculateEscaping();
		}
		// While braking for a forward collision, the forward rays run every step so the braking
		// level tracks the shrinking approach time.
		if (AIBrakingForForwardCollision)
		{
			CalculateEscaping();
		}

		
	}
	
	/// <summary>
	/// Re Calculate Dedection System Cycle To Create A Efficiency-Quality Optimization.
	/// </summary>
	private void ReCalculateDedection(bool ForceHalf)
	{
		// Results are based on the value saved in Awake, so repeated calls do not compound. For
		// example, 0.5 becomes 0.25 (half) or about 0.167 (third). A frequency of zero or less is
		// left unchanged.
		if (DedectionFrequency > 0)
		{
				if (ForceHalf == false)
				{

					if (ThreatRivals.Count == 1 && AIWillEscape){
						DedectionFrequency = DedectionFrequencyOriginal / 2;

					}else if (ThreatRivals.Count > 2) {
							DedectionFrequency = DedectionFrequencyOriginal / 3;
					} else{
						DedectionFrequency = DedectionFrequencyOriginal;
					}
				}
				else
				{
					DedectionFrequency = DedectionFrequencyOriginal / 2;
				}
		}
	}
	private void DecideObstacleAvoid(bool CanAvoidToLeft, bool CaAvoidToRight, eAIRivalPosition AvoidingRivalPosition)
	{
		// A side is usable when the obstacle side ray found it clear and the rival being avoided
		// is not on that side. Negative SteerFactor turns left and positive turns right.
		bool NoAvoid = false;
		bool AvoidLeft=false;
		bool AvoidRight=false;
		if (ObstacleAvoidToLeft)
		{
			if (AvoidingRivalPosition == eAIRivalPosition.Left)
				AvoidLeft = false;
			else
				AvoidLeft = true;
		}
		if (ObstacleAvoidToRight)
		{
			if (AvoidingRivalPosition == eAIRivalPosition.Right)
			    AvoidRight = false;
			else
				AvoidRight = true;
		}
		// With both sides open, a bike on the left of the road is set to steer right by
		// ObstacleAvoidFactor, and one on the right steers left. Any other road position leaves
		// the steer unchanged and does not brake.
		if (AvoidRight && AvoidLeft)
		{
			if (AICurrentRoadPosition == eAIRoadPosition.Left)
				this.SteerFactor = ObstacleAvoidFactor;
			else if (AICurrentRoadPosition == eAIRoadPosition.Right)
				this.SteerFactor -= ObstacleAvoidFactor;
		}
		else if (AvoidLeft && !AvoidRight)
		{
			this.SteerFactor -= ObstacleAvoidFactor;
		}
		else if (AvoidRight && !AvoidLeft)
		{
			this.SteerFactor += ObstacleAvoidFactor;
		}
		else
		{
			NoAvoid = true;
		}
		// With no usable side the bike brakes hard instead of steering.
		if (NoAvoid)
		{
			AIHardBraking = true;
		}
	}
	/// <summary>
	/// Returns true when some rival in the same lane, at or ahead of this waypoint index and
	/// heading the same general way, is slower than this bike, and no faster rival on a higher lane
	/// is at or ahead of it. Each scan stops at the first match in list order.
	/// </summary>
	protected bool CalculateNeedSteer(){
		NetworkPlayerNav closestPlayerAI = null;

		foreach (var neighbor in ThreatRivals) {
			if (neighbor != this) {
				if ((neighbor.wayManagerIndex == wayManagerIndex) && (neighbor.m_CurrentWaypointIndex >= m_CurrentWaypointIndex)) {
					float fDot = Vector3.Dot(m_MyRootTransform.forward, neighbor.m_MyRootTransform.forward);
					if (fDot > 0 && Speed > neighbor.Speed) {
						closestPlayerAI = neighbor;
						break;
					}
				}
			}
		}
		if (closestPlayerAI != null && Speed > closestPlayerAI.Speed) {
			NetworkPlayerNav fasterRival = null;
			foreach (var neighbor in ThreatRivals) {
				if (neighbor != this) {
					if ((neighbor.wayManagerIndex > wayManagerIndex) && (neighbor.m_CurrentWaypointIndex >= m_CurrentWaypointIndex)) {
						if (Speed < neighbor.Speed) {
							fasterRival = neighbor;
							break;
						}
					}
				}
			}
			if (fasterRival != null)
				return false;
			return true;
		}
			return false;
	}
	/// <summary>
	/// Calculate Steer Value To Escape Angle From Another Racers ---> Normal Way :: Quad/Single Vehicle Radar System
	/// </summary>
	protected float CalculateSteer()
	{
		// Looks for the rival whose nearest approach comes soonest, within 0 to 5 s, at a
		// predicted gap below DedectionRadius. The steer away from it then depends on how their
		// headings compare.
		SteerCoef = 0;
		NetworkPlayerNav closestPlayerAI = null;
		CollisionAvoidTime = 5.0f;

		float shortestTime = CollisionAvoidTime;
		Vector3 threatPosition = Vector3.zero;
		foreach (var neighbor in ThreatRivals)
		{
			if (neighbor != this)
			{
				float probeRadius = DedectionRadius;

				float time         = PredictNearestApproachTime( neighbor );

				// A time of 0, which includes equal velocities, still counts as a candidate.
				if( time >= 0 && time < shortestTime ){
					Vector3 ourPosition = Vector3.zero;
					Vector3 hisPosition = Vector3.zero;

					float nearestApproachPositionsDistance =  ComputeNearestApproachPositions( neighbor, time, ref ourPosition, ref hisPosition );
					if (nearestApproachPositionsDistance < probeRadius) {
						shortestTime = time;
						closestPlayerAI = neighbor;
						threatPosition = hisPosition;
					}
				}
			}
		}
		// Headings are compared against cos(CollisionAvoidAngle): below its negative means
		// opposite, above it means same direction, and anything between is crossing.
		if( closestPlayerAI != null )
		{
			CollisionAvoidFactor = 0.1f;
			float dotProductForward = 0;

			if(closestPlayerAI.CachedTransform != null)
			{
				dotProductForward = Vector3.Dot(base.transform.forward, closestPlayerAI.CachedTransform.forward);
			}

			if (dotProductForward < -m_CollisionAvoidCos) // if our speed is opposite to obstacle
			{
				if (gamePlayer.user.userId == 4) {
					UnityEngine.Debug.Log ("in back");
				}

				// For opposite headings, the bike steers away from where the rival will be at
				// nearest approach. A threat to the right gives -0.1, which steers left.
				Vector3 offset           =  threatPosition - Position;
				float   sideDot          =  Vector3.Dot( offset, base.transform.right );
				SteerCoef = sideDot > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;

				float   forwardDot          =  Vector3.Dot( offset, base.transform.forward );
				// A threat not at least 0.1 ahead along our forward gets no steer.
				if (forwardDot < 0.1) {
					SteerCoef = 0;
				}
			}
			else if (dotProductForward > m_CollisionAvoidCos)
			{
				// For the same heading, the bike steers away from the rival's current position.
				// For example, local offset (1,0,5) gives sideDot 1 and steer -0.1. The side is
				// recorded for DecideObstacleAvoid.
				Vector3 offset           =  closestPlayerAI.Position - Position;
				float   sideDot          =  Vector3.Dot( offset, base.transform.right );
				SteerCoef = sideDot > 0 ? -CollisionAvoidFactor : CollisionAvoidFactor;
				AIAvoidingRivalPosition = (sideDot > 0) ? eAIRivalPosition.Right : eAIRivalPosition.Left;
				float   forwardDot          =  Vector3.Dot( offset, base.transform.forward );
				if (forwardDot < 0.1) {
					SteerCoef = 0;
				}
				if (gamePlayer.user.userId == 22) {
					UnityEngine.Debug.Log ("in front, " + SteerCoef + ", sideDot:" + sideDot);
				}
			}
			else {
				if (Speed < closestPlayerAI.Speed) {
					if (gamePlayer.user.userId == 4) {
						UnityEngine.Debug.Log ("in front 1");
					}

					// For crossing headings, the bike steers ±0.15 away from the side toward which
					// the rival's velocity points. At equal speeds it also brakes softly for 2 s.
					float sideDotCurrent = Vector3.Dot(base.transform.right, closestPlayerAI.Velocity);
					if (sideDotCurrent > 0) {
						SteerCoef = -0.15f;
					} else {
						SteerCoef = 0.15f;
					}
				} else if (Speed > closestPlayerAI.Speed) {
					if (gamePlayer.user.userId == 4) {
						UnityEngine.Debug.Log ("in front 2");
					}

					float sideDotCurrent = Vector3.Dot(base.transform.right, closestPlayerAI.Velocity);
					if (sideDotCurrent > 0) {
						SteerCoef = -0.15f;
					} else {
						SteerCoef = 0.15f;
					}
				}else {
					if (gamePlayer.user.userId == 4) {
						UnityEngine.Debug.Log ("in front 3");
					}

					float sideDotCurrent = Vector3.Dot(base.transform.right, closestPlayerAI.Velocity);
					if (sideDotCurrent > 0) {
						SteerCoef = -0.15f;
					} else {
						SteerCoef = 0.15f;
					}
					AISoftBraking = true;
					brakeHoldTime = 2;
				}
			}
			
		}
		else
			this.AIAvoidingRivalPosition = eAIRivalPosition.NoRival;
		return SteerCoef;
	}


	/// <summary>
	/// Computes the collision onset time 
	/// </summary>
	/// <returns>The collision time.</returns>
	/// <param name="other">NetworkPlayerNav</param>
	public float PredictNearestApproachTime (NetworkPlayerNav other ){
		Vector3 ourVelocity = Velocity;
		Vector3 hisVelocity = other.Velocity; 
		Vector3 relativeVelocity = hisVelocity - ourVelocity;
		float relativeSpeed = relativeVelocity.magnitude;

		if( relativeSpeed == 0 ) return 0; // Handle the pathological case.
		Vector3 relativeVelocityNorm = relativeVelocity / relativeSpeed;

		// Relative Position
		Vector3 relativePosition = Position - other.Position;

		float relativePositionDotNormalizedRelativeVelocity = Vector3.Dot( relativeVelocityNorm, relativePosition );

		return relativePositionDotNormalizedRelativeVelocity / relativeSpeed;
	}
	/// <summary>
	/// Computes the collision onset time 
	/// </summary>
	/// <returns>The collision time.</returns>
	/// <param name="other">GameObject</param>
	public float PredictCollisionTime( GameObject other ){
		Vector3 ourVelocity = Velocity;
		Vector3 hisVelocity = other.transform.forward; 
		Vector3 relativeVelocity = hisVelocity - ourVelocity;
		float relativeSpeed = relativeVelocity.magnitude;

		if( relativeSpeed == 0 ) return 0; // Handle the pathological case.
		Vector3 relativeVelocityNorm = relativeVelocity / relativeSpeed;

		// Relative Position
		Vector3 relativePosition = Position - other.transform.position;

		float relativePositionDotNormalizedRelativeVelocity = Vector3.Dot( relativeVelocityNorm, relativePosition );

		return relativePositionDotNormalizedRelativeVelocity / relativeSpeed;
	}
	/// <summary>
	/// Given the time until nearest approach (TNA) and positions and velocities of our vehicle and the other vehicle, 
	/// apply constant velocity integration to find location of each at the time of that nearest approach, and then 
	/// compute the predicted distance between our vehicle and the center of the other vehicle at that approach.
	/// </summary>
	/// <returns>The nearest approach positions.</returns>
	/// <param name="other">NetworkPlayerNav</param>
	/// <param name="time">Time the collisiong might be occured</param>
	/// <param name="ourPosition">Position currently</param>
	/// <param name="hisPosition">Other's position</param>
	protected float ComputeNearestApproachPositions( NetworkPlayerNav other, float time , ref Vector3 ourPosition, ref Vector3 hisPosition)
	{
		// Uses this bike's own Speed and facing as its motion.
		return ComputeNearestApproachPositions(other, time, ref ourPosition, ref hisPosition, Speed, m_MyRootTransform.forward);
	}
	protected float ComputeNearestApproachPositions( NetworkPlayerNav other, float time , ref Vector3 ourPosition, ref Vector3 hisPosition, float ourSpeed, Vector3 ourForward) 
	{
		// Returns 0 here, which CalculateSteer treats as a gap inside the probe radius.
		if( other.CachedTransform == null ) return 0; // Handle the pathological case.
		// Both bikes are extrapolated along their facing at km/h ÷ 3.6 for the given time. In the
		// 3 s example, ours reaches 60 m and theirs 30 + 30 = 60 m, so the gap is 0.
		Vector3 myTravel  = ourForward * ourSpeed / 3.6f * time;
		Vector3    hisTravel = other.CachedTransform.forward * other.Speed / 3.6f * time;
		ourPosition         = Position + myTravel;
		hisPosition         = other.Position + hisTravel;
		return             Vector3.Distance( ourPosition, hisPosition ); 
	}
	
	private Collider m_WatchingCollider;
	private float m_WatchingColliderCenterOffset;

	void OnCollisionStay(Collision collisionInfo)
	{ 
		// this behavior decide speed adjusting according the front vehicle
		if (m_DetectedObjects == null) {
			return;
		}
		// Reacts only to contact with a collider from the latest detection cycle whose root has a
		// RouteManager moving at positive speed.
		if (m_AIReversing == false){
			m_WatchingColliderCenterOffset = 0;
			// Find returns the matching collider or null, and Unity's implicit bool conversion
			// turns that into the test.
			if ( m_DetectedObjects.Find( x => x == collisionInfo.collider ) ) {
				m_WatchingCollider = collisionInfo.collider;
				Vector3 offset           =  collisionInfo.transform.position - Position;
				m_WatchingColliderCenterOffset = Vector3.Dot( offset, base.transform.forward );
				RouteManager collisionRouteManager = (RouteManager)GetParent (this.m_WatchingCollider.transform).GetComponent(typeof(RouteManager));
				if (collisionRouteManager != null) {
					if (collisionRouteManager.Speed > 0) {
						// A rival ahead by more than 0.2 and not more than 5 km/h slower makes the
						// bike steer away and brake softly. For example, ours 40 and theirs 38
						// gives 43 > 40. Ours 50 and theirs 40 does neither.
						if (collisionRouteManager.Speed + 5 > Speed && m_WatchingColliderCenterOffset > 0.2f) {
							Vector3 offset1 = collisionInfo.transform.position - Position;
							float sideDot = Vector3.Dot (offset1, base.transform.right);
							SteerFactor = (sideDot > 0) ? -CollisionAvoidFactor : CollisionAvoidFactor;
							AISoftBraking = true;

						} else if (m_WatchingColliderCenterOffset < 0.2f) {
							Vector3 offset2 = collisionInfo.transform.position - Position;
							float sideDot = Vector3.Dot (offset2, base.transform.right);
							SteerFactor = (sideDot > 0) ? -CollisionAvoidFactor : CollisionAvoidFactor;
						}
					}
				}
			}
		}
	}
	void OnCollisionExit(Collision collisionInfo){
		// Soft braking started by this contact ends when the same collider separates.
		if (this.m_WatchingCollider == collisionInfo.collider) {
			AISoftBraking = false;
			this.m_WatchingCollider = null;
		}
	}

	private float PredictedCollisionTimeOld = 0;
	private float DistHit1,DistHit2,DistHit3;

	void CalculateEscaping()
	{
			DistHit1 = 0;
			DistHit2 = 0;
			DistHit3 = 0;
			// Widths are tan(angle) × length. The defaults give tan(30°) × 5 ≈ 2.89 for the side
			// rays and tan(7°) × 10 ≈ 1.23 for the forward ones.
			SideSensorWide = Mathf.Tan(SideSensorAngle * Mathf.Deg2Rad) * SideSensorDistance;
			ForwardSensorWide = Mathf.Tan(ForwardSensorAngle * Mathf.Deg2Rad) * ForwardSensorDistance;

			Transform distancePoint = m_CachedDistanceTransform;
			// The side forward rays start 0.35 to the left and right along the sensor point's
			// right axis, offset by its own local x.
			Vector3 forwardLeftStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x - 0.35f));
			Vector3 forwardRightStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x + 0.35f));

			Vector3 forwardDirection = distancePoint.TransformDirection(Vector3.forward * ForwardSensorDistance);
			Vector3 forwardLeftDirection = distancePoint.TransformDirection((Vector3.left * ForwardSensorWide) + (Vector3.forward * ForwardSensorDistance));
			Vector3 forwardRightDirection = distancePoint.TransformDirection((Vector3.right * ForwardSensorWide) + (Vector3.forward * ForwardSensorDistance));

			Vector3 sideLeftStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x - 0.5f));
			Vector3 sideRightStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x + 0.5f));

			Vector3 sideLeftDirection = distancePoint.TransformDirection((Vector3.left * SideSensorWide) + (Vector3.forward * SideSensorDistance));
			Vector3 sideRightDirection = distancePoint.TransformDirection((Vector3.right * SideSensorWide) + (Vector3.forward * SideSensorDistance));

			Vector3 wallLeftStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x - 0.5f));
			Vector3 wallRightStart = distancePoint.position + distancePoint.TransformDirection(Vector3.right * (distancePoint.localPosition.x + 0.5f));

			// Wall rays point straight sideways for WallSensorDistance, and only the obstacle
			// check uses them.
			Vector3 wallLeftDirection = distancePoint.TransformDirection((-WallSensorDistance) * Vector3.right);
			Vector3 wallRightDirection = distancePoint.TransformDirection(WallSensorDistance * Vector3.right);

			/// Just for DEBUGGING Purpose - Front-Side view
			if (ShowNavDebugLines)
			{
				Debug.DrawRay(distancePoint.position, forwardDirection, Color.blue);
				Debug.DrawRay(forwardLeftStart, forwardLeftDirection, Color.blue);
				Debug.DrawRay(forwardRightStart, forwardRightDirection, Color.blue);

				Debug.DrawRay(wallLeftStart, wallLeftDirection, Color.magenta);
				Debug.DrawRay(wallRightStart, wallRightDirection, Color.magenta);
			}

			RaycastHit forwardHit, leftForwardHit, rightForwardHit, targetHitLeft, targetHitRight;
			
			bool hits = false;
			/// Primary collision rays
			if (Physics.Raycast(distancePoint.position, forwardDirection, out forwardHit, ForwardSensorDistance, AIRacerDedectionLayer)){
				hits = true;
			}

			if (Physics.Raycast(forwardLeftStart, forwardLeftDirection, out leftForwardHit, ForwardSensorDistance, AIRacerDedectionLayer)){
				hits = true;
			}

			if (Physics.Raycast(forwardRightStart, forwardRightDirection, out rightForwardHit, ForwardSensorDistance, AIRacerDedectionLayer)){
				hits = true;
			}

			if ( hits) {
				// A ray that missed leaves a default hit with no transform, so only real,
				// non-trigger hits are kept.
				if (forwardHit.transform != null && forwardHit.collider.isTrigger == false) {
					DistHit1 = forwardHit.distance;
				}
				if (leftForwardHit.transform != null && leftForwardHit.collider.isTrigger == false) {
					DistHit2 = leftForwardHit.distance;
				}
				if (rightForwardHit.transform != null && rightForwardHit.collider.isTrigger == false) {
					DistHit3 = rightForwardHit.distance;
				}

					lDist.Clear();
					if (DistHit1 > 0) {
						lDist.Add (forwardHit);
					}
					if (DistHit2 > 0) {
						lDist.Add (leftForwardHit);
					}
					if (DistHit3 > 0) {
						lDist.Add (rightForwardHit);
					}
					// The nearest of the kept hits decides the reaction. Hits whose root has no
					// NetworkPlayerNav change nothing.
					if (lDist.Count > 0) {
						lDist.Sort((a, b) => a.distance.CompareTo(b.distance));
						TargetHit = lDist[0];
						m_LastDedectedObjectName = TargetHit.collider.name;
						GameObject go = this.GetParent(TargetHit.transform);
						NetworkPlayerNav otherNavScript = go.GetComponent<NetworkPlayerNav>();
						if (otherNavScript != null) {
							// We are closing on the racer ahead, so the reaction depends on the
							// predicted approach time.
							if ((Speed - otherNavScript.Speed) > 0) {
								m_PredictedAiCollisionTime = PredictNearestApproachTime (otherNavScript);
								if (DecideBreaking (m_PredictedAiCollisionTime)) {
									// DecideBreaking already requires a time under 0.5, so above
									// 50 km/h this branch always brakes at least softly. For
									// example, 0.3 s gives hard braking and 0.15 s gives super
									// braking.
									if (m_PredictedAiCollisionTime <= 0.55f && Speed > 50) {
										AISoftBraking = true;
										if (m_PredictedAiCollisionTime <= 0.4f) {
											AISoftBraking = false;
											AIHardBraking = true;
										}
										if (m_PredictedAiCollisionTime <= 0.2f) {
											AISoftBraking = false;
											AIHardBraking = false;
											AISuperBraking = true;
										}

										AIBrakingForForwardCollision = true;
									}
								} else {
									// Within 1 s, the side rays look for a free lane. If either
									// side is clear, the bike is told to avoid and escape. If both
									// are blocked, escaping is turned off.
									if (m_PredictedAiCollisionTime < 1) {
										LeftSensorOK = true;
										RightSensorOK = true;
										if (Physics.Raycast (sideLeftStart, sideLeftDirection, out targetHitLeft, SideSensorDistance, AIRacerDedectionLayer)) {
											LeftSensorOK = false;
										}
										if (Physics.Raycast (sideRightStart, sideRightDirection, out targetHitRight, SideSensorDistance, AIRacerDedectionLayer)) {
											RightSensorOK = false;
										}
										if (LeftSensorOK || RightSensorOK) {
											AIWillAvoid = true;
											AICanEscape = true;
											AIWillEscape = true;
										} else {
											AICanEscape = false;
											AIWillEscape = false;
										}
									}

									// Close approaches above 50 km/h cancel any escape and brake
									// instead. For example, 0.6 s gives soft braking and 0.35 s
									// gives hard braking.
									if (m_PredictedAiCollisionTime <= 0.65f && Speed > 50) {
										AICanEscape = false;
										AIWillEscape = false;
										AISoftBraking = true;
										if (m_PredictedAiCollisionTime <= 0.4f) {
											AISoftBraking = false;
											AIHardBraking = true;
										}
										if (m_PredictedAiCollisionTime <= 0.2f) {
											AISoftBraking = false;
											AIHardBraking = false;
											AISuperBraking = true;
										}
										AIBrakingForForwardCollision = true;
									}
								}
							} else { // Car in front is Slower than us
							// Reached when the racer ahead is at least as fast as we are. All
							// braking and escape flags are cleared, and only a nearest approach
							// between 0 and 0.03 s above 50 km/h brakes softly.
							if (AISoftBraking) {
								AISoftBraking = false;
							}
							if (AIHardBraking) {
								AIHardBraking = false;
							}
							if (AISuperBraking) {
								AISuperBraking = false;
							}

							// Calculate New Escape Route
							AICanEscape = false;
							AIWillEscape = false;
							AIBrakingForForwardCollision = false;
							m_PredictedAiCollisionTime = PredictNearestApproachTime (otherNavScript);
							if (m_PredictedAiCollisionTime > 0 && m_PredictedAiCollisionTime <= 0.03f &&
								Speed > 50) {
								AISoftBraking = true;
							}
						}
					}
				}
		} else {
			// Nothing on the forward rays: the sensor returns to its base length and every braking
			// and escape flag is cleared.
			ForwardSensorDistance = ForwardSensorDistanceOriginal;
			if (AISoftBraking)
				AISoftBraking = false;
			if (AIHardBraking)
				AIHardBraking = false;
			if (AISuperBraking)
				AISuperBraking = false;
			AICanEscape = false;
			AIWillEscape = false;
			AIBrakingForForwardCollision = false;
		}

		if (ObstacleAvoidingEnabled && m_AIReversing != true)
		{
			RaycastHit obstacleHit;
			// The five rays are tried in order, and the first one to hit sets obstacleHit.
			if (Physics.Raycast(distancePoint.position, forwardDirection, out obstacleHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||
				Physics.Raycast(forwardLeftStart, forwardLeftDirection, out obstacleHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||
				Physics.Raycast(forwardRightStart, forwardRightDirection, out obstacleHit, ObstacleDetectionDistance, ObstacleDedectionLayer) ||
				Physics.Raycast(wallLeftStart, wallLeftDirection, out obstacleHit, WallSensorDistance, ObstacleDedectionLayer) ||
				Physics.Raycast(wallRightStart, wallRightDirection, out obstacleHit, WallSensorDistance, ObstacleDedectionLayer))
			{
				RaycastHit obstacleHitLeft, obstacleHitRight;
				float PredictedCollisionTime = this.PredictCollisionTime(obstacleHit.transform.gameObject);
				// Side probing alternates: one cycle stores the time and probes the sides, and the
				// next cycle with a hit resets the stored time to 0. A stored time of exactly 0
				// probes every time.
				if (PredictedCollisionTimeOld == 0)
				{
					PredictedCollisionTimeOld = PredictedCollisionTime;
					ObstacleIsAvoiding = true;
					if (ShowNavDebugLines)
					{
						Debug.DrawRay(sideLeftStart, sideLeftDirection, Color.magenta);
						Debug.DrawRay(sideRightStart, sideRightDirection, Color.magenta);
					}
					ObstacleAvoidToLeft = true;
					ObstacleAvoidToRight = true;
					if (Physics.Raycast(sideLeftStart, sideLeftDirection, out obstacleHitLeft, SideSensorDistance, ObstacleDedectionLayer))
					{
						ObstacleAvoidToLeft = false;
					}
					if (Physics.Raycast(sideRightStart, sideRightDirection, out obstacleHitRight, SideSensorDistance, ObstacleDedectionLayer))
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

			// DecideObstacleAvoid adds to SteerFactor on each call, so repeated escaping calls
			// accumulate until CalculateSteer reassigns it on the next radar cycle.
			if (ObstacleIsAvoiding)
			{
				DecideObstacleAvoid(ObstacleAvoidToLeft, ObstacleAvoidToRight, this.AIAvoidingRivalPosition);
			}
		}
		// Keeps soft braking alive for another 2 s while it is still requested.
		if (this.AISoftBraking){
			brakeHoldTime = 2;
		}
		}
    
    private bool DecideBreaking(float PredictedColTime)
	{
		bool IsDesided = false;
		// Under 0.5 s, braking is chosen for an unconfident racer, a stressed all-rounder, or any
		// racer that cannot escape. At 0.5 s or more, detection is only sped up to half the
		// original interval.
		if (PredictedColTime < 0.5f)
		{
			if (AIStateBehavior == eAIBehavior.UnConfident)
				IsDesided = true;
			else if (AIStateBehavior == eAIBehavior.AllRounder && AIStressBehavior == eAIStress.Stressed)
				IsDesided = true;
			if (AICanEscape == false) // can't escape can't avoid
				IsDesided = true;
		}
        else
        {
			ReCalculateDedection (true);
        }
		return IsDesided;
	}
	
	public Vector3 Velocity
	{
		get
		{
			if (transform == null)
				return Vector3.zero;
			// Uses the bike's facing rather than the rigidbody's direction of travel. For example,
			// 36 km/h gives 10 m/s along forward.
			return m_MyRootTransform.forward * m_VehicleSpeed / 3.6f;
		}
	}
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

	
	public Transform     CachedTransform  
	{ 
		get
		{
			return this.transform;
		}
	}
	public GameObject    CachedGameObject 
	{ 
		get
		{
			return this.transform.gameObject;
		}
	}

	public Vector3 Position 
	{
		get
		{
			return this.transform.position;
		}
	}
	public float EscapeDistance
	{
		get
		{
			// Raw offset given to the last ThinkNewEscapePoint call, before any clamping or
			// overtaking choice.
			return m_CalculatedEscape;
		}
	}

	public void calCurrentIndex(){
		// Restores the index from the player record. An index at or beyond the last waypoint
		// restarts at 0. For example, with 50 waypoints a stored 49 becomes 0.
		m_CurrentWaypointIndex = gamePlayer.currentWaypointIndex;
		if (m_CurrentWaypointIndex >= m_WPItems.Count - 1) {
			m_CurrentWaypointIndex = 0;
		}
		// Turns the bike to face the restored waypoint and resends the slope for that segment.
		this.transform.LookAt(m_WPItems[m_CurrentWaypointIndex]);
		Debug.Log ("m_CurrentWaypointIndex:" + m_CurrentWaypointIndex);
		calSlope ();
	}

	private void processLoopResult(){
		NetPackage netPackage;
		netPackage = new NetPackage ();
		netPackage.Header = 189;
		netPackage.SessionId = GameDataManager.getInstance ().SessionID;
		// DateTime.Now.Millisecond is only the millisecond part of the current time, from 0 to
		// 999.
		netPackage.MessageId = DateTime.Now.Millisecond;
		netPackage.MessageType = (int)MessageType.CMD_3D_GAME_LOOP_FINISHED;
		netPackage.UserId =  GameDataManager.getInstance().CurrentPlayer.userId;
		// The payload holds the match id followed by the race time. Each write returns the offset
		// for the next one.
		byte[] data = new byte[8];
		int index = NetPackage.writeInt32 (GameDataManager.getInstance().MatchID, data, 0);
		index = NetPackage.writeFloat (gameManager.RaceTime, data, index);
		netPackage.ByteData = data;

		netPackage.populateNetPackage();
		NetworkManager.getInstance().SendServerMessage (netPackage.netPackageBytes());
	}

	private void calSlope() {
		Vector3 currentPos = m_WPItems[m_CurrentWaypointIndex].position;
		int nextPoint = m_CurrentWaypointIndex + 1;
		// The last waypoint's segment runs back to waypoint 0.
		if (m_CurrentWaypointIndex == m_WPItems.Count - 1) {
			nextPoint = 0;
		}
		Vector3 nextPos = m_WPItems[nextPoint].position;
		// Rise over horizontal run between the current and next waypoint. For example, a rise of 1
		// over 20 units gives 0.05.
		bikeScript.slope = (nextPos.y - currentPos.y) / new Vector3(nextPos.x - currentPos.x, 0f, nextPos.z - currentPos.z).magnitude;
		ClientPacket packet;
		packet = new ClientPacket ();
		packet.head = 189;
		packet.type = 3;
		// The invariant culture keeps a '.' decimal point in the JSON whatever the device locale
		// is.
		string jsonStr = "{\"slope\":" + bikeScript.slope.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
		packet.data = jsonStr;
		packet.length = jsonStr.Length + 7;

		NetworkManager.getInstance().SendClientMessage (packet.netPackageBytes());

	}
	private void checkRaceFinished(){
		MatchInfo match = GameDataManager.getInstance ().MatchInfo;
		// Distance matches finish when the travelled distance reaches the match length. Only the
		// actively controlled bike is stopped.
		if (match.matchType == 3) {
			if (distance >= match.matchMiles) {
				if (bikeScript.activeControl) {
					gameManager.IsRaceFinished = true;
					bikeScript.Stopped = true;
				}
			}
		}
	}

	private int GetClosestWayPoint(){
		int index = 0;

		// index starts at 0, so the search is skipped only when the route has exactly one
		// waypoint.
		if (index != m_WPItems.Count - 1) {
			float dist = 100;
			// Picks the nearest waypoint, within 100 units, that faces the same general way as the
			// bike. If none is found it returns 0. ProbableWaypointPositionNew is overwritten
			// along the way.
			for (int i = 0; i < m_WPItems.Count; i++) {
				Vector3 rPos =  m_WPItems[i].position;
				ProbableWaypointPositionNew = new Vector3(rPos.x,transform.position.y,rPos.z);
				float usedDot = Vector3.Dot(base.transform.forward, m_WPItems[i].forward);
				if (usedDot > 0) {
					float waypointDistance = Vector3.Distance(ProbableWaypointPositionNew, transform.position);
					if (waypointDistance < dist) {
						dist = waypointDistance;
						index = i;
					}
				}
			}
		}
		Debug.Log ("found index: " + index);

		return index;
	}

	/// <summary>
	/// Moves up one lane, from slow to normal or from normal to fast. It does nothing on the fast
	/// lane and, unlike the overload, keeps the waypoint index as it is.
	/// </summary>
	private void changeTrack(){
		if (wayManagerIndex == 2) {
			return;
		}
		if (wayManagerIndex == 1) {
			wayPointManagerScript = fastWayTrackManager;
			wayManagerIndex = 2;
		} else if (wayManagerIndex == 0) {
			wayPointManagerScript = normalWayTrackManager;
			wayManagerIndex = 1;
		}
		GetWaypoints ();
	}
	public void changeTrack(int index){
		// Calling with the current lane does nothing. Any other index rebuilds the route from the
		// chosen manager.
		if (index == wayManagerIndex) {
			return;
		}
		wayManagerIndex = index;
		if (index == 0) {
			wayPointManagerScript = slowWayTrackManager;
		} else if (index == 1) {
			wayPointManagerScript = normalWayTrackManager;
		} else if (index == 2) {
			wayPointManagerScript = fastWayTrackManager;
		}
		GetWaypoints ();

		// Keeps the index number on the new lane and steps one waypoint further, wrapping to 0
		// past the end.
		m_CurrentWaypointIndex++;
		if (m_CurrentWaypointIndex >= m_WPItems.Count) {
			m_CurrentWaypointIndex = 0;
		}
	}
	public void resetTrack(){
		// The slow lane stays as it is.
		if (wayManagerIndex == 0) {
			return;
		}

		if (wayManagerIndex == 1) {
			// On the normal lane, a speed below a random 10 to 12 km/h drops the bike to the slow
			// lane.
			if (Speed < UnityEngine.Random.Range (10f, 12f)) {
				Debug.Log ("reset index 0");
				changeTrack (0);
			} else if (Speed > UnityEngine.Random.Range (10f, 14f)) {
				changeTrack (1);
				Debug.Log ("reset index 1");
			}
		} else if (wayManagerIndex == 2) {
			// On the fast lane, the bike drops to the normal lane unless a faster normal-lane
			// rival within 3 units is at or ahead of its waypoint index.
			if (ThreatRivals.Count > 0) {
				NetworkPlayerNav closestPlayerAI = null;
				float distDiff = 3;
				int nextIndex = wayManagerIndex - 1;
				foreach (var neighbor in ThreatRivals) {
					if (neighbor != this) {
						if ((neighbor.wayManagerIndex == nextIndex) && (neighbor.m_CurrentWaypointIndex >= m_CurrentWaypointIndex)) {
							float neighborDistance = Vector3.Distance(neighbor.Position, Position);
							if (neighborDistance <= distDiff) {
								if (neighbor.Speed > Speed) {
									closestPlayerAI = neighbor;
									break;
								}
							}
						}
					}
				}
				if (closestPlayerAI != null) {
					return;
				}
				changeTrack (1);
				Debug.Log ("reset index 111111111111");

			}
		}
	}
}
