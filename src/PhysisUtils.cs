using System.Collections.Generic;
using UnityEngine;

public static class PhysisUtils
{
    //The components T of the objects within distance in front of origin (no physics: the scene's
    //objects are searched; origin's own object and its children are left out)
    public static IList<T> GetTListByDirectionAndDistance<T>(Transform origin, float distance) where T : Component
    {
        List<T> found = new List<T>();
        foreach (T item in Object.FindObjectsOfType<T>())
        {
            Transform other = item.transform;
            while (other != null && other != origin)
            {
                other = other.parent;
            }
            Vector3 offset = item.transform.position - origin.position;
            if (other == null && offset.magnitude <= distance && Vector3.Dot(origin.forward, offset) > 0f)
            {
                found.Add(item);
            }
        }
        return found;
    }
}
