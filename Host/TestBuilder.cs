// The test scene: MatchTestScene on "GameManager" (its button creates ten riders), a generated 2 km loop, the camera,
// and a NetworkPlayer rider with NetworkPlayerNav and its own links; beside them the small camera and control pieces:
// a free camera (MouseLook, WASD), a rear view behind the rider (RearLookAt), the bike switch (BikeSwitch, a button a
// bike), a rider riding by itself (AIControl) and the riders' progress bar (RankUserProgress, a marker a rider).
using EvdeDor.Entites;
using UnityEngine;
using static Host.Pieces;

namespace Host
{
    static class TestBuilder
    {
        public static void Build()
        {
            Track(2000f);
            Transform start = GameObject.Find("SpawnPoints").transform.GetChild(0);
            Transform canvas = Canvas();
            GameObject camera = Camera();
            MatchTestScene test = Obj("GameManager", null, typeof(MatchTestScene)).GetComponent<MatchTestScene>();
            test.mainCamera = camera.transform;
            Set(test, "bikerPrefab", Prefab(Bike("Biker", null, false).transform).gameObject);
            Btn("CreatePlayersButton", canvas, "创建骑手", test.createPlayers);

            GameObject rider = Bike("NetworkPlayer", null, false);
            rider.AddComponent<NetworkPlayer>().player = new GamePlayer { user = new RankUser() };
            rider.AddComponent<NetworkPlayerNav>();
            rider.transform.position = start.position;
            rider.transform.rotation = start.rotation;
            Set(rider.GetComponent<NetworkPlayer>(), "clientIP", Settings.DeviceHost, "serverIP", Settings.ServerHost);

            GameObject ai = Bike("AIRider", null, false);
            ai.AddComponent<AIControl>();
            ai.transform.position = start.position + start.right * 2f;
            ai.transform.rotation = start.rotation;
            BikeSwitch bikeSwitch = Obj("BikeSwitch", null, typeof(BikeSwitch)).GetComponent<BikeSwitch>();
            bikeSwitch.Bikes = new[] { rider.transform, ai.transform };
            bikeSwitch.MyCamera = camera.transform;
            for (int i = 0; i < 2; i++) {
                int bike = i;
                Btn("BikeButton" + i, canvas, bikeSwitch.Bikes[i].name, () => bikeSwitch.CurrentBikeActive(bike));
            }

            Obj("FreeCamera", null, new Vector3(0, 10, -20), typeof(MouseLook), typeof(WASD));
            Obj("RearCamera", null, start.position - start.forward * 3f + Vector3.up * 2f, typeof(RearLookAt)).GetComponent<RearLookAt>().target = rider.transform;
            RankUserProgress bar = UI("RankUserPositionBar", canvas, typeof(LineRenderer), typeof(RankUserProgress)).GetComponent<RankUserProgress>();
            foreach (GameObject b in new[] { rider, ai })
                bar.players.Add(new GamePlayer { user = new RankUser(), transform = Picture(b.name + "Marker", bar.transform) });
        }
    }
}
