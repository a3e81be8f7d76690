// Stands in for the graph package the game's result and altitude charts use: an axis graph that
// holds series, each series holding its point values and one point object per value (placed at
// the value, in the series' own space). Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class WMG_Axis_Graph : MonoBehaviour
{
    List<WMG_Series> series = new List<WMG_Series>();

    public WMG_Series addSeries()
    {
        GameObject seriesObject = new GameObject("Series" + series.Count);
        seriesObject.transform.SetParent(transform, false);
        WMG_Series added = seriesObject.AddComponent<WMG_Series>();
        series.Add(added);
        return added;
    }

    // Removes the last series added.
    public void deleteSeries()
    {
        if (series.Count == 0)
        {
            return;
        }
        WMG_Series last = series[series.Count - 1];
        series.RemoveAt(series.Count - 1);
        Destroy(last.gameObject);
    }
}

public class WMG_Series : MonoBehaviour
{
    public enum areaShadingTypes
    {
        None,
        Solid
    }

    WMG_List<Vector2> values = new WMG_List<Vector2>();
    List<GameObject> points = new List<GameObject>();

    public bool hidePoints { get; set; }
    public Color lineColor { get; set; }
    public areaShadingTypes areaShadingType { get; set; }
    public Color areaShadingColor { get; set; }

    public WMG_List<Vector2> pointValues
    {
        get { return values; }
    }

    // One object per point value, at that value.
    public List<GameObject> getPoints()
    {
        while (points.Count < values.list.Count)
        {
            GameObject point = new GameObject("Point" + points.Count);
            point.transform.SetParent(transform, false);
            points.Add(point);
        }
        while (points.Count > values.list.Count)
        {
            Destroy(points[points.Count - 1]);
            points.RemoveAt(points.Count - 1);
        }
        for (int i = 0; i < points.Count; i++)
        {
            points[i].transform.localPosition = new Vector3(values.list[i].x, values.list[i].y, 0f);
        }
        return points;
    }
}

public class WMG_List<T>
{
    List<T> items = new List<T>();

    public List<T> list
    {
        get { return items; }
    }

    public void SetList(IEnumerable<T> newList)
    {
        items.Clear();
        items.AddRange(newList);
    }
}
