using UnityEngine;
using EvdeDor.Entites;

public class LoopStartCheck : MonoBehaviour {

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void OnTriggerEnter(Collider collider)
    {
        BikeControl bc = collider.gameObject.GetComponent<BikeControl>();
        if (bc != null)
        {
            if (bc.activeControl)
            {
            }
        }
    }
}
