// Stands in for the Bezier path helper the game's (unused) progress-line drawing creates. Plain:
// it keeps the points it is given and draws them as they are (straight segments).
using System.Collections.Generic;
using UnityEngine;

public class BezierPath
{
    List<Vector3> controlPoints = new List<Vector3>();

    public void SetControlPoints(List<Vector3> newControlPoints)
    {
        controlPoints = new List<Vector3>(newControlPoints);
    }

    public List<Vector3> GetControlPoints()
    {
        return controlPoints;
    }

    public void Interpolate(List<Vector3> segmentPoints, float scale)
    {
        SetControlPoints(segmentPoints);
    }

    public void SamplePoints(List<Vector3> sourcePoints, float minSqrDistance, float maxSqrDistance, float scale)
    {
        SetControlPoints(sourcePoints);
    }

    public List<Vector3> GetDrawingPoints2()
    {
        return new List<Vector3>(controlPoints);
    }
}
