// Stand-in for the game's shipyard (stand-in only): lists a boat's parts and fits an option as the shipyard's buy would.
using System.Collections.Generic;
using UnityEngine;

public static partial class Shipyard
{
    // The parts her shipyard offers.
    public static List<BoatPart> Parts(Transform boatRoot)
    {
        BoatCustomParts custom = boatRoot != null ? boatRoot.GetComponent<BoatCustomParts>() : null;
        return custom != null ? custom.availableParts : new List<BoatPart>();
    }

    // Fits option `option` of part `part`: null when done, else why it was refused.
    public static string Buy(Transform root, int part, int option)
    {
        List<BoatPart> parts = Parts(root);
        if (part < 0 || part >= parts.Count) return "no part " + part + " on '" + (root != null ? root.name : "nothing") + "'";
        BoatPart p = parts[part];
        if (option < 0 || option >= p.partOptions.Count) return "no option " + option + " in part " + part;
        BoatPartOption chosen = p.partOptions[option];
        if (chosen.requires != null)
            foreach (BoatPartOption need in chosen.requires)
                if (need != null && !need.gameObject.activeInHierarchy) return "'" + chosen.optionName + "' needs " + need.optionName;
        if (chosen.requiresDisabled != null)
            foreach (BoatPartOption bar in chosen.requiresDisabled)
                if (bar != null && bar.gameObject.activeInHierarchy) return "'" + chosen.optionName + "' cannot be fitted with " + bar.optionName;
        foreach (BoatPartOption o in p.partOptions)
            if (o != null && o != chosen) Show(o, false);
        Show(chosen, true);
        p.activeOption = option;
        return null;
    }

    static void Show(BoatPartOption o, bool on)
    {
        o.gameObject.SetActive(on);
        if (o.walkColObject != null) o.walkColObject.SetActive(on);
        if (o.childOptions != null)
            foreach (GameObject child in o.childOptions)
                if (child != null) child.SetActive(on);
    }
}
