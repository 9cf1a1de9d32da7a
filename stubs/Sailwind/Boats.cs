// Stand-in for the game's boat classes (BoatCustomParts, BoatPart, BoatPartOption, BoatEmbarkCollider, RopeControllerAnchor): plain data, no sailing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The shipyard parts a boat offers, each with its options.
public partial class BoatCustomParts : MonoBehaviour
{
    public List<BoatPart> availableParts = new List<BoatPart>();
}

[Serializable]
public partial class BoatPart
{
    public int category;
    public int activeOption;
    public List<BoatPartOption> partOptions = new List<BoatPartOption>();
}

// One option of a part: its object is shown while it is fitted, with its walk colliders.
public partial class BoatPartOption : MonoBehaviour
{
    public string optionName;
    public int basePrice;
    public int installCost;
    public int mass;
    public GameObject walkColObject;
    public GameObject[] childOptions = new GameObject[0];
    public List<BoatPartOption> requires = new List<BoatPartOption>();
    public List<BoatPartOption> requiresDisabled = new List<BoatPartOption>();
}

// Boards and leaves the boat; its walkCollider is the boat's walk copy.
public partial class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;

    // Runs when the boat spawns (the stand-in Gallus activates her whole).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (walkCollider == null) Debug.LogWarning("BoatEmbarkCollider on '" + transform.root.name + "' has no walk collider.");
    }
}

public partial class RopeControllerAnchor : MonoBehaviour
{
#pragma warning disable CS0414
    private float maxLength = 50f;
#pragma warning restore CS0414
}
