/*
 * Places the camera late in each frame, either on one of the target bike's fixed view transforms
 * chosen by Switch or behind and above the target looking at it; setPlayerCamera loads those views
 * from the target's BikeControl.
 */
using System.Collections.Generic;
using UnityEngine;

public class BikeCamera : MonoBehaviour
{
    public Transform target;
    public Transform BikerMan;
    public List<Transform> cameraSwitchView;
    public int Switch;//0 follows the target, n shows cameraSwitchView[n - 1]
    public float distance = 5f;
    public float height = 2f;

    //Takes the views of the target's bike and puts the camera on its place at once
    public void setPlayerCamera()
    {
        if (target == null)
        {
            return;
        }
        BikeControl bike = target.GetComponent<BikeControl>();
        if (bike != null && bike.bikeSetting != null)
        {
            cameraSwitchView = bike.bikeSetting.cameraSwitchView;
            BikerMan = bike.bikeSetting.bikerMan;
        }
        // Calling LateUpdate here snaps the camera into place in the same frame; an out-of-range
        // Switch falls back to the follow position.
        LateUpdate();
    }

    void LateUpdate()
    {
        if (target == null)
        {
            return;
        }
        if (Switch > 0 && cameraSwitchView != null && Switch <= cameraSwitchView.Count)
        {
            transform.position = cameraSwitchView[Switch - 1].position;
            transform.rotation = cameraSwitchView[Switch - 1].rotation;
            return;
        }
        transform.position = target.position - target.forward * distance + Vector3.up * height;
        transform.LookAt(target);
    }
}
