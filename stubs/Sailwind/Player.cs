// Stand-in for the game's player rig (stand-in only): the body, its pointer and the rain round it, made and moved by the host.
using UnityEngine;

public static partial class Player
{
    // Where the body stands ashore.
    public static readonly Vector3 Shore = new Vector3(0f, 0f, -25f);

    static GameObject body;

    // The player's body as the game builds it, ashore; made once.
    public static GameObject Make()
    {
        if (body != null) return body;
        body = new GameObject("player");
        body.transform.position = Shore;
        CharacterController cc = body.AddComponent<CharacterController>();
        cc.radius = 0.2f;
        cc.height = 1.1f;
        cc.center = new Vector3(0f, 0.55f, 0f);
        cc.stepOffset = 0.4f;
        cc.slopeLimit = 45f;
        cc.isGrounded = true;
        body.AddComponent<PlayerClimb>();
        body.AddComponent<PlayerCrouching>();
        Refs.charController = cc;
        Refs.ovrController = body.AddComponent<OVRPlayerController>();

        GameObject head = new GameObject("pointer");
        head.tag = "MainCamera";
        head.transform.SetParent(body.transform, false);
        head.transform.localPosition = new Vector3(0f, 1f, 0f);
        head.AddComponent<Camera>();
        head.AddComponent<GoPointer>();

        GameObject rain = new GameObject("Rain");
        Rain r = rain.AddComponent<Rain>();
        GameObject splash = new GameObject("rain splash");
        splash.transform.SetParent(rain.transform, false);
        r.rainSplash = splash.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = r.rainSplash.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        return body;
    }

    // The body steps aboard her walk space, onto her hold floor amidships.
    public static void Board(Transform root)
    {
        Make();
        BoatEmbarkCollider embark = root.GetComponentInChildren<BoatEmbarkCollider>(true);
        Transform walk = embark != null && embark.walkCollider != null ? embark.walkCollider : root;
        Place(walk.TransformPoint(new Vector3(0f, 0f, GallusShip.InnerFloor(0f))));
        GameState.currentBoat = root;
    }

    // The body steps ashore.
    public static void Ashore()
    {
        Make();
        Place(Shore);
        GameState.currentBoat = null;
    }

    static void Place(Vector3 feet)
    {
        CharacterController cc = body.GetComponent<CharacterController>();
        cc.enabled = false;
        body.transform.position = feet;
        cc.enabled = true;
    }
}
