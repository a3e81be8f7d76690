// Stands in for the engine's physics. No physics is simulated: casts and overlaps find nothing, bodies, colliders
// and wheels keep the values they are given; Rigidbody.MovePosition/MoveRotation and CharacterController.SimpleMove
// move the transform directly.
using System;

namespace UnityEngine
{
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return new Collider[0];
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Always the collider's transform here; the engine gives the hit rigidbody's transform
        /// when there is one.
        /// </summary>
        public Transform transform { get { return collider == null ? null : collider.transform; } }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
    }

    public class CharacterController : Collider
    {
        // Moves by the speed over the frame's time; the vertical part is dropped, as the engine does (no gravity here).
        public bool SimpleMove(Vector3 speed)
        {
            transform.position += new Vector3(speed.x, 0, speed.z) * Time.deltaTime;
            // Always true here; the engine returns whether the controller is grounded.
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float angularDrag { get; set; }
        public Vector3 centerOfMass { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation { get; set; }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
        /// <summary>
        /// Empty here: no force is applied, unlike the engine.
        /// </summary>
        public void AddForce(float x, float y, float z) { }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationZ = 64
    }

    public class WheelCollider : Collider
    {
        public float brakeTorque { get; set; }
        public float motorTorque { get; set; }
        public float mass { get; set; }
        public float radius { get; set; }
        /// <summary>
        /// Never set, so always 0 here; the engine reports the wheel's turning speed.
        /// </summary>
        public float rpm { get; private set; }
        public float steerAngle { get; set; }
        public float suspensionDistance { get; set; }
        public JointSpring suspensionSpring { get; set; }
        public WheelFrictionCurve forwardFriction { get; set; }
        public WheelFrictionCurve sidewaysFriction { get; set; }

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = new WheelHit();
            return false;
        }
    }

    public struct WheelHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float sidewaysSlip { get; set; }
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip { get; set; }
        public float asymptoteSlip { get; set; }
        public float asymptoteValue { get; set; }
        public float stiffness { get; set; }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
    }
}
