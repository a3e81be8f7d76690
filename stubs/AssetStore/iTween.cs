// Stands in for the tweening package's iTween as the game calls it: Hash builds the argument
// table, MoveTo/MoveBy move the object over time ("x"/"y"/"z", "time" default 1 s, "delay",
// "isLocal", "easeType" easeInOutExpo or linear, "loopType" none/loop/pingPong). A new tween on an
// object replaces the one it had; the same call again while that one runs leaves it running.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    Vector3 from;
    Vector3 to;
    bool isLocal;
    float time;
    float delay;
    float elapsed;
    string easeType;
    string loopType;
    bool backwards;
    Hashtable args;

    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable();
        // An odd trailing argument is dropped here, while iTween's own Hash logs an error and
        // returns null when given an odd count.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            table[args[i]] = args[i + 1];
        }
        return table;
    }

    public static void MoveTo(GameObject target, Hashtable args)
    {
        Launch(target, args, false);
    }

    public static void MoveBy(GameObject target, Hashtable args)
    {
        Launch(target, args, true);
    }

    static void Launch(GameObject target, Hashtable args, bool by)
    {
        iTween tween = target.GetComponent<iTween>();
        if (tween == null)
        {
            tween = target.AddComponent<iTween>();
        }
        else if (tween.enabled && Same(tween.args, args))
        {
            return;
        }
        tween.args = args;
        tween.isLocal = by || (args.Contains("isLocal") && (bool)args["isLocal"]);
        tween.from = tween.isLocal ? target.transform.localPosition : target.transform.position;
        Vector3 end = tween.from;
        if (args.Contains("x")) end.x = (by ? end.x : 0f) + Convert.ToSingle(args["x"]);
        if (args.Contains("y")) end.y = (by ? end.y : 0f) + Convert.ToSingle(args["y"]);
        if (args.Contains("z")) end.z = (by ? end.z : 0f) + Convert.ToSingle(args["z"]);
        tween.to = end;
        tween.time = args.Contains("time") ? Convert.ToSingle(args["time"]) : 1f;
        tween.delay = args.Contains("delay") ? Convert.ToSingle(args["delay"]) : 0f;
        // The ease defaults to linear here, where iTween defaults to easeOutExpo; only a string is
        // read, so passing an EaseType enum value throws an InvalidCastException.
        tween.easeType = args.Contains("easeType") ? (string)args["easeType"] : "linear";
        tween.loopType = args.Contains("loopType") ? (string)args["loopType"] : "none";
        tween.elapsed = 0f;
        tween.backwards = false;
        tween.enabled = true;
    }

    static bool Same(Hashtable a, Hashtable b)
    {
        if (a == null || a.Count != b.Count) return false;
        foreach (DictionaryEntry e in b)
        {
            if (!a.ContainsKey(e.Key) || !Equals(a[e.Key], e.Value)) return false;
        }
        return true;
    }

    void Update()
    {
        if (delay > 0f)
        {
            delay -= Time.deltaTime;
            return;
        }
        elapsed += Time.deltaTime;
        float t = time > 0f ? Math.Min(elapsed / time, 1f) : 1f;
        float p = Ease(backwards ? 1f - t : t);
        Vector3 position = from + (to - from) * p;
        if (isLocal)
        {
            transform.localPosition = position;
        }
        else
        {
            transform.position = position;
        }
        if (t >= 1f)
        {
            if (loopType == "pingPong")
            {
                backwards = !backwards;
                elapsed = 0f;
            }
            else if (loopType == "loop")
            {
                elapsed = 0f;
            }
            else
            {
                enabled = false;
            }
        }
    }

    float Ease(float t)
    {
        // Any ease other than easeInOutExpo moves linearly here, while iTween draws its own curve
        // for each ease type.
        if (easeType != "easeInOutExpo" || t <= 0f || t >= 1f)
        {
            return t;
        }
        if (t < 0.5f)
        {
            return 0.5f * (float)Math.Pow(2, 20 * t - 10);
        }
        return 1f - 0.5f * (float)Math.Pow(2, -20 * t + 10);
    }
}
