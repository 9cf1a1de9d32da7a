// Stand-in for the game's player classes (GameState, Refs, PlayerCrouching, PlayerClimb, PlayerSwimming, OVRPlayerController, Debugger): plain, the host drives them.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameState
{
    public static bool playing = true;
    public static bool currentlyLoading, inCursorMenu, onRatlines, recovering, sleeping, waitingForShift;
    public static object inBed;
    public static Transform currentBoat;
}

public partial class Refs : MonoBehaviour
{
    public static CharacterController charController;
    internal static OVRPlayerController ovrController;
}

public partial class Debugger : MonoBehaviour
{
    public static bool buildDebugModeOn;
}

public partial class PlayerSwimming : MonoBehaviour
{
    public static bool swimming;
}

// The crouch key sets the body's height: 1.1 m standing, 0.5 m crouched, feet where they were.
public partial class PlayerCrouching : MonoBehaviour
{
    // Stand-in only: the crouch key, held or not (the host's "crouch on|off").
    public static bool CrouchHeld;

    private bool crouching;
    private float initialHeight = 1f;
    private float currentHeadHeight = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        crouching = CrouchHeld;
        currentHeadHeight = Mathf.Lerp(currentHeadHeight, crouching ? 0.2f : initialHeight, Time.deltaTime * 9f);
        CharacterController cc = Refs.charController;
        if (cc == null) return;
        cc.height = crouching ? 0.5f : 1.1f;
        cc.center = new Vector3(0f, cc.height * 0.5f, 0f);
    }
}

// The step the body climbs: the climbing step while jumping, else the normal one.
public partial class PlayerClimb : MonoBehaviour
{
#pragma warning disable CS0169, CS0414, CS0649
    private float climpStepOffset = 0.4f;
    private float normalStepOffset = 0.4f;
    private bool jumping;
    private float fallMomentum;
    private float jumpDuration, minJumpDuration = 0.1f, maxJumpDuration = 0.5f;
#pragma warning restore CS0169, CS0414, CS0649

    private void Update()
    {
        if (Refs.charController != null) Refs.charController.stepOffset = jumping ? climpStepOffset : normalStepOffset;
    }
}

// The character driver: each frame it moves the body by MoveThrottle (m/s, world) with the
// character controller, and tells PreCharacterMove first.
public partial class OVRPlayerController : MonoBehaviour
{
    public event Action PreCharacterMove;

#pragma warning disable CS0649
    private Vector3 MoveThrottle;
    private bool playerControllerEnabled = true;
    private bool HaltUpdateMovement;
#pragma warning restore CS0649

    // Stand-in only: the host's walk sets the body's speed (m/s, world).
    public void Drive(Vector3 velocity)
    {
        MoveThrottle = velocity;
    }

    private void Update()
    {
        CharacterController cc = GetComponent<CharacterController>();
        if (cc == null || !cc.enabled || !playerControllerEnabled || HaltUpdateMovement) return;
        PreCharacterMove?.Invoke();
        if (MoveThrottle != Vector3.zero) cc.Move(MoveThrottle * Time.deltaTime);
    }
}
