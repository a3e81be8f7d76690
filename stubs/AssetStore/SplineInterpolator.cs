// Stands in for the racing asset package's spline interpolator: nodes added with a time each, and
// a Hermite (Catmull-Rom tangents) curve through them that GetHermiteAtTime samples. The game only
// samples the curve, so StartInterpolation keeps its settings and moves nothing.
using System.Collections.Generic;
using UnityEngine;

namespace RacingGameKit
{
    public enum eWrapMode
    {
        ONCE
    }

    public class SplineInterpolator : MonoBehaviour
    {
        class Node
        {
            public Vector3 Point;
            public Quaternion Rot;
            public float Time;
            public Vector2 EaseIO;
        }

        List<Node> nodes = new List<Node>();
        object endPointCallback;
        bool rotations;
        eWrapMode wrapMode;

        public void Reset()
        {
            nodes.Clear();
        }

        public void AddPoint(Vector3 pos, Quaternion quat, float timeInSeconds, Vector2 easeInOut)
        {
            nodes.Add(new Node { Point = pos, Rot = quat, Time = timeInSeconds, EaseIO = easeInOut });
        }

        // Closes the path: the first node again, reached at joiningPointTime.
        public void SetAutoCloseMode(float joiningPointTime)
        {
            Node first = nodes[0];
            nodes.Add(new Node { Point = first.Point, Rot = first.Rot, Time = joiningPointTime, EaseIO = first.EaseIO });
        }

        public void StartInterpolation(object endPointCallback, bool bRotations, eWrapMode mode)
        {
            this.endPointCallback = endPointCallback;
            rotations = bRotations;
            wrapMode = mode;
        }

        public Vector3 GetHermiteAtTime(float timeParam)
        {
            int last = nodes.Count - 1;
            if (timeParam <= nodes[0].Time)
            {
                return nodes[0].Point;
            }
            if (timeParam >= nodes[last].Time)
            {
                return nodes[last].Point;
            }
            int c = 0;
            while (c < last - 1 && nodes[c + 1].Time <= timeParam)
            {
                c++;
            }
            float t = (timeParam - nodes[c].Time) / (nodes[c + 1].Time - nodes[c].Time);
            Vector3 p0 = nodes[c > 0 ? c - 1 : c].Point;
            Vector3 p1 = nodes[c].Point;
            Vector3 p2 = nodes[c + 1].Point;
            Vector3 p3 = nodes[c + 2 <= last ? c + 2 : last].Point;
            Vector3 m1 = (p2 - p0) * 0.5f;
            Vector3 m2 = (p3 - p1) * 0.5f;
            float t2 = t * t;
            float t3 = t2 * t;
            return p1 * (2f * t3 - 3f * t2 + 1f) + m1 * (t3 - 2f * t2 + t) + p2 * (-2f * t3 + 3f * t2) + m2 * (t3 - t2);
        }
    }
}
