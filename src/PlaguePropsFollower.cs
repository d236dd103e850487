/*
 * Keeps a hat and cane posed on a character while it performs one emote. Attach stores the owner,
 * five bone anchors and the prop renderers, sets the follower's scale and poses the props once.
 * After that, each LateUpdate checks that the owner is still running the same emote with all
 * anchors alive; if not, it hands removal back to the PlagueProps data. Draw blends the hat
 * between a seat on the head and a grip between thumb and index fingertips, and pins the cane to
 * the right hand.
 */
using TooManyEmotes;
using TooManyEmotes.Patches;
using UnityEngine;

namespace Dancing;

[DefaultExecutionOrder(30)]
public sealed class PlaguePropsFollower : MonoBehaviour
{
    private PlagueProps data;
    private EmoteController owner;
    private Transform head, left, right, thumb, index, cane;
    private MeshRenderer hat;
    private bool local;

    internal void Attach(PlagueProps data, EmoteController owner,
                         Transform[] anchors, MeshRenderer hat, MeshRenderer cane)
    {
        this.data = data;
        this.owner = owner;
        this.hat = hat;
        this.cane = cane.transform;
        // The anchors array needs at least five entries in this order: head, left hand, right
        // hand, thumb, index.
        head = anchors[0]; left = anchors[1]; right = anchors[2];
        thumb = anchors[3]; index = anchors[4];
        // Only the local player's own hat can be hidden in first person, as Draw shows.
        local = owner is EmoteControllerPlayer player && player.isLocalPlayer;
        // Skeleton-to-root scale ratio, for example 2 over 1 gives 2, then sized by TorsoLength
        // relative to ReferenceScale.
        float scale = Mathf.Abs(owner.humanoidSkeleton.lossyScale.x / owner.transform.lossyScale.x);
        transform.localScale = Vector3.one * (scale * data.TorsoLength / data.ReferenceScale);
        Draw();
    }

    private void LateUpdate()
    {
        if (!owner)
        {
            Destroy(gameObject);
            return;
        }
        // Any lost anchor or a change of emote ends the props through the data object rather than
        // by destroying this object directly.
        if (!(owner.isActiveAndEnabled && owner.isPerformingEmote
              && ReferenceEquals(owner.performingEmote, data.Emote)
              && head && left && right && thumb && index))
        {
            data.Remove(owner);
            return;
        }
        Draw();
    }

    private void Draw()
    {
        // Offsets stored in data are in unscaled units, so each one is multiplied by the
        // follower's current world scale.
        float scale = Mathf.Abs(transform.lossyScale.x);
        float raise = data.HatWeight(owner.currentAnimationTimeNormalized);
        Vector3 onHead = head.position + head.rotation * (scale * data.Seat.position);
        // Midpoint of the two fingertips, each offset in its own bone's rotation.
        Vector3 grasped = (thumb.position + thumb.rotation * (scale * data.ThumbTip)
                           + index.position + index.rotation * (scale * data.IndexTip)) * 0.5f;
        // A raise of 0 seats the hat on the head and 1 puts it in the left hand's grip; values in
        // between blend position and rotation.
        hat.transform.SetPositionAndRotation(Vector3.Lerp(onHead, grasped, raise),
            Quaternion.Slerp(head.rotation * data.Seat.rotation, left.rotation * data.LeftGrip.rotation, raise));
        // In first-person emote view the local player's hat is hidden while it stays within 0.3
        // torso-scaled units of the head seat, and shown once lifted farther away.
        hat.enabled = !local || !ThirdPersonEmoteController.firstPersonEmotesEnabled
            || Vector3.Distance(hat.transform.position, onHead) >= 0.3f * scale;
        cane.SetPositionAndRotation(right.position + right.rotation * (scale * data.RightGrip.position),
                                    right.rotation * data.RightGrip.rotation);
    }

    private void OnDestroy()
    {
        // ReferenceEquals skips Unity's destroyed-object check, so Forget still runs when the
        // owner was destroyed first.
        if (data != null && !ReferenceEquals(owner, null))
        {
            data.Forget(owner, this);
        }
    }
}
