/*
 * Moves the object along its own axes while keys are held: D/A along x, Q/E down and up on y, W/S
 * back and forward on z. Each step is speed times frame time, so at 5 and 60 frames per second it
 * moves about 0.083 per frame, and opposite keys cancel out.
 */
using UnityEngine;

public class WASD : MonoBehaviour {
	public float speed = 5f;
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		if (Input.GetKey (KeyCode.D)) {
			transform.Translate(new Vector3(speed * Time.deltaTime,0,0));
		}
		
		if (Input.GetKey (KeyCode.A)) {
			transform.Translate(new Vector3(-speed * Time.deltaTime,0,0));
		}
		
		if (Input.GetKey (KeyCode.E)) {
			transform.Translate(new Vector3(0,-speed * Time.deltaTime,0));
		}
		
		if (Input.GetKey (KeyCode.Q)) {
			transform.Translate(new Vector3(0,speed * Time.deltaTime,0));
		}
		
		if (Input.GetKey (KeyCode.S)) {
			transform.Translate(new Vector3(0,0,-speed * Time.deltaTime));
		}
		
		if (Input.GetKey (KeyCode.W)) {
			transform.Translate(new Vector3(0,0,speed * Time.deltaTime));
		}
	}
}
