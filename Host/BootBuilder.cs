// The boot scene: MobileExitScene, and a button that opens the next scene (loadNext).
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class BootBuilder
    {
        public static void Build()
        {
            Transform canvas = Canvas();
            MobileExitScene boot = Obj("MobileExitScene", null, typeof(MobileExitScene)).GetComponent<MobileExitScene>();
            Btn("NextButton", canvas, "进入", boot.loadNext);
        }
    }
}
