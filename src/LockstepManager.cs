/*
 * A scene singleton found lazily through Instance. InitializeLockstep resets both snap counters,
 * marks the simulation started and begins the repeating SendSnap timer through RepeatSend(true).
 * It then calls OnSimulationStarted. Passing false to RepeatSend cancels the timer.
 */
using UnityEngine;
using UnityEngine.UI;

public class LockstepManager : MonoBehaviour {

    private bool simulationStarted;
    private uint simulationSnap;
    public uint commandSnap;

    private static LockstepManager instance;

    public static LockstepManager Instance
    {
        get
        {
            // Unity's bool conversion is false for a destroyed object as well as null, so a
            // destroyed instance also triggers a new scene search.
            if (!instance)
            {
                instance = FindObjectOfType<LockstepManager>();
            }

            return instance;
        }

    }

    void Start()
    {
    }

    void InitializeLockstep()
    {
        simulationSnap = 0;
        commandSnap = 0;

        simulationStarted = true;

        RepeatSend(true);

        OnSimulationStarted();
    }

    protected virtual void Update()
    {
        if (simulationStarted)
        {
        }
    }

    void ExecuteAction()
    {

    }

    protected void OnSimulationStarted()
    {
 
    }

    void SendSnap()
    {
 
    }


    void RepeatSend(bool start)
    {
        // 1 / (5 × 2) = 0.1, so SendSnap runs ten times a second. It is invoked by name, so
        // renaming the method breaks the timer.
        float period = 1f / (5f * 2);
        if (start)
        {
            InvokeRepeating("SendSnap", 0, period);
        }
        else
        {
            CancelInvoke("SendSnap");
        }
    }
}
