// Stands in for the engine's MonoBehaviour: the base of the game's scripts. The player loop sends its messages
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy) and runs its coroutines and
// timed invokes.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [System.NonSerialized] internal bool awoken, live, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Player.coroutines.Add(c);
            c.MoveNext();
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Player.FindMethod(GetType(), methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Player.invokes.Add(new Player.Invocation { owner = this, method = methodName, at = Time.time + time, repeat = repeatRate });
        }

        public void CancelInvoke(string methodName)
        {
            Player.invokes.RemoveAll(i => i.owner == (object)this && i.method == methodName);
        }

        public static void print(object message) { Debug.Log(message); }
    }
}
