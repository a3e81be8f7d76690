// Stands in for the engine's Coroutine: a script's iterator the player loop resumes when what it yielded is done.
using System;
using System.Collections;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        object waitFor;
        float resumeAt;
        int yieldedFrame;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal bool Ready()
        {
            if (Player.frame <= yieldedFrame) return false;
            if (waitFor is WaitForSeconds) return Time.time >= resumeAt - 0.0001f;
            if (waitFor is IYieldDone d) return d.isDone;
            // Anything else, including another Coroutine, resumes on the next frame here, while
            // Unity waits for a yielded Coroutine to finish.
            return true;
        }

        internal void MoveNext()
        {
            try {
                if (!routine.MoveNext()) { finished = true; return; }
            } catch (Exception e) {
                Debug.LogException(e);
                finished = true;
                return;
            }
            waitFor = routine.Current;
            yieldedFrame = Player.frame;
            if (waitFor is WaitForSeconds w) resumeAt = Time.time + w.seconds;
        }
    }
}
