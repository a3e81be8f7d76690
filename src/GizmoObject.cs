/*
 * An editor gizmo: a half-unit world-space ray along the object's forward axis, and a cube drawn
 * through a GSize-scaled matrix, so the cube's world edge is GSize squared.
 */
using UnityEngine;
public class GizmoObject : MonoBehaviour
{
    public Color GColor = Color.white;

    public float GSize = 1f;

    void OnDrawGizmos()
    {
        Gizmos.color = GColor;
        var rotateTo = transform.TransformDirection(Vector3.forward) / 2;
        Gizmos.DrawRay(transform.position, rotateTo);

        Matrix4x4 rotationMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one * GSize);
        Gizmos.matrix = rotationMatrix;
        Gizmos.DrawCube(Vector3.zero, Vector3.one * GSize);
    }
}
