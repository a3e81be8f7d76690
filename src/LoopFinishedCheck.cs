using UnityEngine;
using EvdeDor.Entites;

public class LoopFinishedCheck : MonoBehaviour {

	private MatchScene gameManager;

	// Use this for initialization
	void Start () {
		gameManager = GameObject.Find("GameManager").GetComponent<MatchScene>();
			
	}
	
	// Update is called once per frame
	void Update () {
	
	}

}
