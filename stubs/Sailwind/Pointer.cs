// Stand-in for the game's pointer and its buttons (GoPointer, GoPointerButton, GPButtonTrapdoor, PickupableItem, PickupableItemCollisionChecker): plain, clicks come from the host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// What the player points at and clicks, and the item held.
public partial class GoPointer : MonoBehaviour
{
#pragma warning disable CS0169
    private GoPointerButton stickyClickedButton;
    private GoPointerButton clickedButton;
#pragma warning restore CS0169
    private PickupableItem heldItem;
    private Vector3 decolLocalPos;
    private Vector3 bigItemLocalPos;

    // Stand-in only: the pointer clicks the target's button.
    public void Click(GameObject target)
    {
        GoPointerButton button = target != null ? target.GetComponent<GoPointerButton>() : null;
        if (button != null) button.OnActivate(this);
    }

    // Stand-in only: the pointer takes the item where it is, or lets go of it (null).
    public void PickUp(PickupableItem item)
    {
        heldItem = item;
        if (item == null) return;
        bigItemLocalPos = transform.InverseTransformPoint(item.transform.position);
        decolLocalPos = bigItemLocalPos;
    }

    // The held item goes where the last place was worked out; then the place is worked out
    // again, pushed out of whatever the item overlaps.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (heldItem == null) return;
        heldItem.transform.position = transform.TransformPoint(decolLocalPos);
        PickupableItemCollisionChecker checker = heldItem.GetComponent<PickupableItemCollisionChecker>();
        Vector3 push = checker != null ? heldItem.transform.TransformVector(checker.GetDecollision()) : Vector3.zero;
        decolLocalPos = bigItemLocalPos + transform.InverseTransformVector(push);
    }
}

public partial class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public string lookText = "";

    public virtual void OnActivate(GoPointer activatingPointer)
    {
    }
}

// A hatch lid: a click opens or shuts it, sliding it slideDistance along its own y (or, with
// no slide, swinging it 85 degrees about its own y) over a second; its walk collider follows.
public partial class GPButtonTrapdoor : GoPointerButton
{
    public float slideDistance = 1f;
    internal bool inMotion;
    internal Transform walkCol;
    private bool open;
    private float moved;
    private Vector3 fromPos, toPos;
    private Quaternion fromRot, toRot;
    private Vector3 shutPos;
    private Quaternion shutRot;

    public bool IsOpen()
    {
        return open;
    }

    public void OnActivate()
    {
        if (inMotion) return;
        open = !open;
        fromPos = transform.localPosition;
        fromRot = transform.localRotation;
        if (open)
        {
            shutPos = fromPos;
            shutRot = fromRot;
            toPos = slideDistance != 0f ? fromPos + fromRot * new Vector3(0f, slideDistance, 0f) : fromPos;
            toRot = slideDistance != 0f ? fromRot : fromRot * Quaternion.AngleAxis(-85f, Vector3.up);
        }
        else
        {
            toPos = shutPos;
            toRot = shutRot;
        }
        moved = 0f;
        inMotion = true;
    }

    public override void OnActivate(GoPointer activatingPointer)
    {
        OnActivate();
    }

    private void Update()
    {
        if (!inMotion) return;
        moved = Mathf.Min(1f, moved + Time.deltaTime);
        transform.localPosition = Vector3.Lerp(fromPos, toPos, moved);
        transform.localRotation = Quaternion.Slerp(fromRot, toRot, moved);
        if (walkCol != null)
        {
            walkCol.localPosition = transform.localPosition;
            walkCol.localRotation = transform.localRotation;
        }
        if (moved >= 1f) inMotion = false;
    }
}

public partial class PickupableItem : MonoBehaviour
{
    public bool big;
}

// What a held item overlaps, and the push that takes it out.
public partial class PickupableItemCollisionChecker : MonoBehaviour
{
    public Vector3 decollisionVector;
    private List<Collider> collidedCols = new List<Collider>();

    // Stand-in only: the item now overlaps that collider (the game hears it from its trigger).
    public void Touch(Collider other)
    {
        if (other != null && !collidedCols.Contains(other)) collidedCols.Add(other);
    }

    // The push out of every collider overlapped, in the item's own frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetDecollision()
    {
        Collider self = GetComponent<Collider>();
        Vector3 sum = Vector3.zero;
        foreach (Collider c in collidedCols)
        {
            if (c == null || self == null) continue;
            Vector3 dir;
            float dist;
            if (Physics.ComputePenetration(self, transform.position, transform.rotation, c, c.transform.position, c.transform.rotation, out dir, out dist))
                sum += dir * dist;
        }
        decollisionVector = sum;
        return transform.InverseTransformVector(sum);
    }
}
