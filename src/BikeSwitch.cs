/*
 * Hands control to one bike in Bikes and points the BikeCamera at it. The bike at the given index
 * gets active control, and every other bike is deactivated.
 */
using UnityEngine;

public class BikeSwitch : MonoBehaviour {
	public Transform[] Bikes;
	public Transform MyCamera;
	public void CurrentBikeActive(int current){
		int i = 0;
		foreach(Transform biketransform in Bikes){

			// An index outside the array matches no bike, so all bikes are deactivated and the
			// camera keeps its old target.
			if (current == i) {
				MyCamera.GetComponent<BikeCamera> ().target = biketransform;
				// Switch is reset to 0, and the view and rider settings are copied from the chosen
				// bike's bikeSetting.
				MyCamera.GetComponent<BikeCamera> ().Switch = 0;
				MyCamera.GetComponent<BikeCamera> ().cameraSwitchView = biketransform.GetComponent<BikeControl> ().bikeSetting.cameraSwitchView;
				MyCamera.GetComponent<BikeCamera> ().BikerMan = biketransform.GetComponent<BikeControl> ().bikeSetting.bikerMan;
				biketransform.GetComponent<BikeControl> ().activeControl = true;
			} else {
				biketransform.GetComponent<BikeControl> ().activeControl = false;
			}
			i++;
		}
	}
}
