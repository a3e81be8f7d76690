using UnityEngine;

public class RearLookAt : MonoBehaviour
{
    public Transform target;

    public Vector3 position;
    // Update is called once per frame
    void Update()
    {
        // Direction from target to this object, plus the offset, faces away from the target. Both
        // are local positions, so they should share a parent.
        Vector3 relativePos = ((this.transform.localPosition) - (target.localPosition));
        Quaternion rotation = Quaternion.LookRotation(relativePos + position); // creates a rotation that will look at the target object
        this.transform.localRotation = rotation; // assign the rotation to the camera object
    }
}
