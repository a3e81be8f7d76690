/*
 * Holds player transforms and a set of path points. Start lays ten control points along a
 * horizontal row, and FixedUpdate gives each player one looping iTween x movement. The other
 * methods turn the points into a LineRenderer path, either straight or through BezierPath curve
 * building, and store in gizmos the points that OnDrawGizmos marks. createLine instead adds a
 * separate two-point child line on each call.
 */
using System.Collections.Generic;
using UnityEngine;
using EvdeDor.Entites;
using UnityEngineInternal;
/// <summary>
/// 放入 场景 对象
/// </summary>
public class RankUserProgress : MonoBehaviour {

    /// <summary>
    /// Gives each createLine child a distinct name: canvas0, canvas1, and so on.
    /// </summary>
    private int canvasIndex = 0;

    /// <summary>
    /// line Shader
    /// </summary>
    public Shader shader;

    List<Vector3> points;
    List<Vector3> gizmos;
    LineRenderer lineRenderer;
    public List<GamePlayer> players = new List<GamePlayer>();
    // Use this for initialization
    void Start()
    {
        lineRenderer = GetComponent<LineRenderer>();
        points = new List<Vector3>();
        float offsetX = 100.0f;
        float offsetY = 100.0f;
        // The resulting points are (100,100), (110,100) … (190,100).
        for (int i = 0; i < 10; i++)
        {
            Vector3 p = new Vector3(offsetX, offsetY, 0.0f);
            points.Add(p);
            offsetX += 10.0f;
        }
    }

    // Update is called once per frame
    void Update()
    {
    }
    /// <summary>
    /// Starts a 2-unit x MoveBy, ping-ponging, for each player that has no tween yet.
    /// </summary>
    void FixedUpdate()
    {
        foreach (var a in players)
        {
            if (a.transform.GetComponent<iTween>() != null) continue;
            // MoveBy is relative, so the object moves 2 units along x from where it stands, then
            // the ping-pong loop brings it back.
            var moveByHash = iTween.Hash(
                "x",
                2,

                "easeType",// ease the animation
                "easeInOutExpo",

                "loopType",//looptype
                "pingPong",

                "delay",
                0.1);
            iTween.MoveBy(a.transform.gameObject, moveByHash);
        }
    }
    void createLine(Vector3 start, Vector3 end, float lineSize, Color c)
    {
        GameObject myLine = new GameObject("canvas" + canvasIndex);
        myLine.transform.parent = this.transform; //所在区域
        myLine.transform.rotation = this.transform.rotation;

        LineRenderer lr = myLine.AddComponent<LineRenderer>();
        lr.material = new Material(shader);
        lr.material.color = c;

        // With world space off, start and end are in the child's local space, which takes this
        // transform's rotation.
        lr.useWorldSpace = false;
        lr.SetWidth(lineSize, lineSize);
        lr.SetVertexCount(2); //2个position
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);

        canvasIndex++;
    }

    void RenderLineSegments()
    {
        gizmos = this.points;
        SetLinePoints(points);
    }

    void RenderBezier()
    {
        BezierPath bezierPath = new BezierPath();
        bezierPath.SetControlPoints(this.points);
        List<Vector3> curvePoints = bezierPath.GetDrawingPoints2();
        gizmos = curvePoints;
        SetLinePoints(curvePoints);
    }

    void BezierInterpolate()
    {
        BezierPath bezierPath = new BezierPath();
        bezierPath.Interpolate(this.points, 0.25f);
        List<Vector3> curvePoints = bezierPath.GetDrawingPoints2();
        gizmos = bezierPath.GetControlPoints();
        SetLinePoints(curvePoints);
    }

    void BezierReduce()
    {
        BezierPath bezierPath = new BezierPath();
        bezierPath.SamplePoints(this.points, 10.0f, 1000.0f, 0.33f);
        List<Vector3> drawingPoints = bezierPath.GetDrawingPoints2();
        // This reads gizmos before replacing it, so another render method must have set gizmos
        // earlier.
        Debug.Log(gizmos.Count);
        gizmos = bezierPath.GetControlPoints();
        SetLinePoints(drawingPoints);
    }

    void SetLinePoints(List<Vector3> drawingPoints)
    {
        // The vertex count is set first, because each SetPosition index must be below it.
        lineRenderer.SetVertexCount(drawingPoints.Count);
        for (int i = 0; i < drawingPoints.Count; ++i)
        {
            lineRenderer.SetPosition(i, drawingPoints[i]);
        }
    }

    public void OnDrawGizmos()
    {
        // Nothing is drawn until a render method assigns gizmos.
        if (gizmos == null) return;
        for (int i = 0; i < gizmos.Count; ++i)
        {
            Gizmos.DrawWireSphere(gizmos[i], 1.0f);
        }
    }
}
