// Stands in for the wheel skidmark effect the bike script enables and disables. Nothing is drawn.
using UnityEngine;

public class WheelSkidmarks : MonoBehaviour
{
}
