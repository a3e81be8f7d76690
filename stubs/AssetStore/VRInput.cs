// Stands in for the VR samples' input helper: the game only subscribes to its click event.
using System;
using UnityEngine;

namespace VRStandardAssets.Utils
{
    public class VRInput : MonoBehaviour
    {
        public event Action OnClick;
    }
}
