/*
 * Positions a companion mesh next to a dancer while the dancer performs the emote captured in
 * Initialize, and stops once that emote ends. Each LateUpdate calls Draw. Draw first samples the
 * dancer's horizontal travel through IsWalking. It then advances a six-phase state machine and
 * computes either a planar offset from the dancer's root or a point on a spline threaded through
 * the dancer's bones. That position is dropped onto raycast ground, tilted to the ground normal
 * and lifted clear of it, and the mesh frame is picked from the dance's playback time. For dancers
 * other than the local player it also turns the head bone while orbiting, and OnDisable undoes
 * that turn.
 */
using TooManyEmotes;
using TooManyEmotes.Patches;
using UnityEngine;

namespace Dancing
{
    /// <summary>
    /// An execution order of 20 runs this LateUpdate after scripts left at the default order 0 in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public sealed class FurretFollower : MonoBehaviour
    {
        /// <summary>
        /// Peek runs only once, right after Initialize. Follow is used while the dancer walks and
        /// Orbit while they stand. Climb, Perch and Descend place the mesh on the bone route
        /// instead of on the ground offset.
        /// </summary>
        internal enum Movement { Peek, Follow, Orbit, Climb, Perch, Descend }

        /// <summary>
        /// Sideways distance from the dancer's root, in metres along the dancer's right axis,
        /// multiplied by side.
        /// </summary>
        private const float SideDistance = 0.6f;
        /// <summary>
        /// Forward lead of the resting spot; offset.y is measured along the dancer's forward axis.
        /// </summary>
        private const float RestLead = 0.14f;
        private static readonly int floorMask = LayerMask.GetMask("Room", "Default", "Terrain", "Colliders");

        private FurretCompanion model;
        private EmoteController owner;
        private UnlockableEmote dance;
        private MeshFilter filter;
        private MeshRenderer coat;
        private CharacterController capsule;
        private Transform leftToe, rightToe;
        private Transform head;
        private Transform sourceHead;
        private Transform hips;
        private readonly Transform[] shins = new Transform[2];
        private readonly Transform[] arms = new Transform[2];
        /// <summary>
        /// Six spline control points rebuilt each frame in PlaceOnSuit, running from the ground
        /// beside the dancer to the top of the head.
        /// </summary>
        private readonly Vector3[] route = new Vector3[6];
        /// <summary>
        /// Turns a head bone rotation into a frame whose axes match the body, so neck offsets point
        /// up and forward.
        /// </summary>
        private Quaternion headAxesInBone;
        private bool localPlayer;
        /// <summary>
        /// Value from 0 to 2 that varies the number of orbit loops per dancer; for example, id 7
        /// gives 1.
        /// </summary>
        private int dancerSeed;
        /// <summary>
        /// Number of finished climb-and-descend trips; it shifts the loop count so that successive
        /// orbits differ.
        /// </summary>
        private int visits;
        /// <summary>
        /// heightOnRoute is progress from 0 at the ground to 1 at the head; side is +1 for the
        /// right and -1 for the left.
        /// </summary>
        private float heightOnRoute, side = 1f;
        internal Movement Phase { get; private set; }

        /// <summary>
        /// Head rotations written by UpdateGlance, kept so OnDisable can undo the turn only if
        /// nothing has changed it since.
        /// </summary>
        private Quaternion headBefore;
        private Quaternion headAfter;
        private bool turnedHead;
        private float headYaw;
        private Transform previousParent;
        private Vector3 previousLocal;
        private Vector3 windowTravel;
        private Vector3 travelHeading;
        private float windowTime;
        private float lastMovementTime;
        private float phaseStart;
        /// <summary>
        /// Planar position relative to the root: x along the right axis, y along the forward axis,
        /// in metres.
        /// </summary>
        private Vector2 offset;
        /// <summary>
        /// Offset held when Orbit began, faded out over 0.22 s so the jump onto the ellipse is
        /// smoothed.
        /// </summary>
        private Vector2 orbitEntrance;

        /// <summary>
        /// Must run before the first LateUpdate. Bone lookups may return null; CanClimb checks the
        /// route bones before they are used, and Draw and UpdateGlance check the other bones.
        /// </summary>
        internal void Initialize(FurretCompanion model, EmoteController owner, MeshFilter filter)
        {
            this.model = model;
            this.owner = owner;
            this.filter = filter;
            coat = filter.GetComponent<MeshRenderer>();
            // The emote captured here is compared in LateUpdate, so switching to another emote
            // ends the follower.
            dance = owner.performingEmote;
            capsule = owner.GetComponent<CharacterController>();
            leftToe = Bone(owner.metarig, "toe.L");
            rightToe = Bone(owner.metarig, "toe.R");
            localPlayer = owner is EmoteControllerPlayer player && player.isLocalPlayer;
            head = Bone(owner.metarig, "spine.004");
            sourceHead = Bone(owner.humanoidSkeleton, "spine.004");
            hips = Bone(owner.metarig, "spine");
            shins[0] = Bone(owner.metarig, "shin.L");
            shins[1] = Bone(owner.metarig, "shin.R");
            arms[0] = Bone(owner.metarig, "arm.L_upper");
            arms[1] = Bone(owner.metarig, "arm.R_upper");
            Transform prefab = TooManyEmotes.Plugin.humanoidSkeletonPrefab.transform;
            Transform prefabHead = Bone(prefab, "spine.004");
            // Prefers the skeleton prefab's head-to-root relation. Otherwise it falls back to the
            // live head against the root, and then to identity.
            headAxesInBone = prefabHead
                ? Quaternion.Inverse(prefabHead.rotation) * prefab.rotation
                : head
                    ? Quaternion.Inverse(head.rotation) * owner.transform.rotation
                    : Quaternion.identity;
            dancerSeed = (int)(owner.emoteControllerId % 3UL);
            previousParent = owner.transform.parent;
            previousLocal = owner.transform.localPosition;
            // Starts one second in the past, well outside the 0.18 s walking window, so the dancer
            // starts as not walking.
            lastMovementTime = Time.time - 1f;
            phaseStart = Time.time;
            Phase = Movement.Peek;
            // The Peek start point is 0.18 m to the right and 0.28 m behind the root.
            offset = new Vector2(0.18f, -0.28f);
            transform.rotation = owner.transform.rotation;
            // A zero step places the mesh at once, without easing from the spawn rotation.
            Draw(0f);
        }

        /// <summary>
        /// Searches depth-first, inactive children included, and returns the first transform with
        /// that exact name, or null.
        /// </summary>
        private static Transform Bone(Transform root, string name)
        {
            if (root == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private void LateUpdate()
        {
            // Ends when the owner is gone, disabled, not emoting, or performing a different emote
            // than the one captured at setup.
            if (!owner || !owner.isActiveAndEnabled || !owner.isPerformingEmote || owner.performingEmote != dance)
            {
                // Cleanup goes through the model while the owner still exists; otherwise this
                // object destroys itself.
                if (owner)
                    model.Remove(owner);
                else
                    Destroy(gameObject);
                return;
            }
            Draw(Time.deltaTime);
        }

        /// <summary>
        /// Sums horizontal root travel over windows of at least 0.08 s. A window counts as movement
        /// when its average speed is above 0.2 m/s; for example, 0.03 m in 0.1 s beats the 0.02 m
        /// limit. Walking stays true for 0.18 s after the last such window.
        /// </summary>
        private bool IsWalking(float dt)
        {
            var root = owner.transform;
            var delta = root.localPosition - previousLocal;
            // A parent change or a jump over 3 m (squared length over 9) is treated as a teleport:
            // the window is cleared and this frame adds no travel.
            if (root.parent != previousParent || delta.sqrMagnitude > 9f)
            {
                windowTravel = Vector3.zero;
                lastMovementTime = Time.time - 1f;
                delta = Vector3.zero;
            }
            previousLocal = root.localPosition;
            previousParent = root.parent;
            // localPosition deltas are in parent space, so they are converted to world space
            // before the direction is used.
            if (root.parent)
                delta = root.parent.TransformVector(delta);
            delta.y = 0f;
            windowTravel += delta;
            windowTime += dt;
            if (windowTime >= 0.08f)
            {
                if (windowTravel.magnitude > 0.2f * windowTime)
                {
                    travelHeading = windowTravel.normalized;
                    lastMovementTime = Time.time;
                }
                windowTravel = Vector3.zero;
                windowTime = 0f;
            }
            return Time.time - lastMovementTime < 0.18f;
        }

        private void Draw(float dt)
        {
            var root = owner.transform;
            var forward = Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized;
            // If the dancer faces straight up or down, the flattened forward is near zero, so
            // world forward is used instead.
            if (forward.sqrMagnitude < 0.5f)
                forward = Vector3.forward;
            var right = Vector3.Cross(Vector3.up, forward);
            var walking = IsWalking(dt);
            float cycle = model.CycleSeconds;
            float t = Time.time - phaseStart;
            // Peek lasts one model cycle and then hands off to Follow or Orbit from the resting
            // spot.
            if (Phase == Movement.Peek && t >= cycle)
            {
                offset = new Vector2(SideDistance, RestLead);
                StartPhase(walking ? Movement.Follow : Movement.Orbit);
            }
            else if (Phase != Movement.Peek && walking && Phase != Movement.Follow)
            {
                // Walking during a route phase first starts Descend. Walking while orbiting
                // switches to Follow on whichever side the orbit currently is.
                if (Phase == Movement.Climb || Phase == Movement.Perch)
                    StartPhase(Movement.Descend);
                else if (Phase == Movement.Orbit)
                {
                    side = offset.x < 0f ? -1f : 1f;
                    StartPhase(Movement.Follow);
                }
            }
            else if (Phase == Movement.Follow && !walking)
            {
                StartPhase(Movement.Orbit);
            }
            // Re-read because StartPhase may have just reset phaseStart.
            t = Time.time - phaseStart;
            var facing = Quaternion.LookRotation(forward, Vector3.up);
            if (Phase == Movement.Peek)
            {
                // Eases from the Peek start point to the rest point; the facing starts turned
                // toward the dancer's right and straightens out.
                float q = Mathf.SmoothStep(0f, 1f, t / cycle);
                offset = Vector2.Lerp(new Vector2(0.18f, -0.28f), new Vector2(SideDistance, RestLead), q);
                facing = Quaternion.LookRotation(forward + 0.5f * right * (1f - q));
            }
            else if (Phase == Movement.Follow)
            {
                // Leads 0.38 m along the travel heading; walking straight forward gives (side*0.6,
                // 0.38).
                Vector2 wanted = new Vector2(
                    side * SideDistance + 0.38f * Vector3.Dot(right, travelHeading),
                    0.38f * Vector3.Dot(forward, travelHeading));
                // 1 - exp(-10 dt) makes the smoothing independent of frame rate; at dt 0.016 about
                // 15% of the gap closes.
                offset = Vector2.Lerp(offset, wanted, 1f - Mathf.Exp(-10f * dt));
                facing = Quaternion.LookRotation(travelHeading);
            }
            else if (Phase == Movement.Orbit)
            {
                // Gives 2 to 4 loops; with seed 1 and no visits that is 3 loops.
                int loops = 2 + (dancerSeed + visits) % 3;
                // Each loop takes four model cycles.
                float x = t / (4f * cycle);
                // Climbs only after the loops finish and the bones on that side exist; otherwise
                // it keeps circling.
                bool visit = x >= loops && CanClimb();
                float angle = visit ? 0f : Mathf.Repeat(x, 1f) * 2f * Mathf.PI;
                Vector2 visibleEntrance = new Vector2(side * SideDistance, RestLead);
                // An ellipse 0.6 m wide and 0.52 m deep around the rest point; angle 0 gives
                // (side*0.6, 0.14), which is the rest point itself.
                offset = new Vector2(side * SideDistance * Mathf.Cos(angle),
                    RestLead + 0.52f * Mathf.Sin(angle));
                offset += (orbitEntrance - visibleEntrance) * (1f - Mathf.SmoothStep(0f, 1f, t / 0.22f));
                // Faces along the ellipse's derivative, so the mesh points the way it is moving.
                facing = Quaternion.LookRotation(right * (-side * SideDistance * Mathf.Sin(angle)) +
                    forward * (0.52f * Mathf.Cos(angle)));
                if (visit)
                {
                    heightOnRoute = 0f;
                    StartPhase(Movement.Climb);
                }
            }
            else if (Phase == Movement.Climb)
            {
                // The climb takes four cycles; the eased route position is computed in
                // PlaceOnSuit.
                heightOnRoute = Mathf.MoveTowards(heightOnRoute, 1f, dt / (4f * cycle));
                if (heightOnRoute >= 1f)
                    StartPhase(Movement.Perch);
            }
            else if (Phase == Movement.Perch)
            {
                if (t >= 4f * cycle)
                    StartPhase(Movement.Descend);
            }
            else
            {
                // The descent also takes four cycles. It then counts a visit and resumes from the
                // rest point.
                heightOnRoute = Mathf.MoveTowards(heightOnRoute, 0f, dt / (4f * cycle));
                if (heightOnRoute <= 0f)
                {
                    visits++;
                    offset = new Vector2(side * SideDistance, RestLead);
                    StartPhase(walking ? Movement.Follow : Movement.Orbit);
                }
            }
            bool onRoute = Phase == Movement.Climb || Phase == Movement.Perch || Phase == Movement.Descend;
            Vector3 pos;
            if (onRoute)
                PlaceOnSuit(forward, right, out pos, out facing);
            else
                pos = root.position + right * offset.x + forward * offset.y;
            // Ground snapping and leveling apply off the route and on its lowest 45%; higher up
            // only the spline is used.
            bool groundBlend = !onRoute || heightOnRoute < 0.45f;
            Vector3 gp = pos;
            Vector3 gn = Vector3.up;
            if (groundBlend)
            {
                gp.y = GroundHeight(pos, out gn);
                // On the route the height comes from the spline, and the ground is used only for
                // tilt and lift.
                if (!onRoute)
                    pos.y = gp.y;
            }
            if (groundBlend)
            {
                // Flattens the facing onto the ground plane; a near-vertical facing has no usable
                // projection and is left as is.
                Vector3 flat = Vector3.ProjectOnPlane(facing * Vector3.forward, gn);
                if (flat.sqrMagnitude > 1e-12f)
                {
                    Quaternion level = Quaternion.LookRotation(flat, gn);
                    // Off the route the mesh is fully leveled to the ground. On the route it
                    // shifts toward the route facing between heights 0.09 and 0.38.
                    float blend = onRoute
                        ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.09f, 0.38f, heightOnRoute))
                        : 0f;
                    facing = Quaternion.Slerp(level, facing, blend);
                }
            }
            // When perched, the mesh snaps to the head orientation; otherwise turning is capped at
            // 540 degrees per second.
            var rot = Phase == Movement.Perch
                ? facing
                : Quaternion.RotateTowards(transform.rotation, facing, 540f * dt);
            // Hides the mesh for the local player in first-person emote mode once it is past 0.55
            // of the route.
            coat.enabled = !(localPlayer && ThirdPersonEmoteController.firstPersonEmotesEnabled && onRoute && heightOnRoute > 0.55f);
            // Converts normalized playback into seconds so that mesh frames stay in step with the
            // dance.
            float animationSeconds = owner.currentAnimationTimeNormalized * dance.animationClip.length;
            // Uses the perch mesh when perched, settling frames above 0.86 of the route, and
            // otherwise the dance frame.
            var frame = Phase == Movement.Perch
                ? model.PerchMesh
                : onRoute && heightOnRoute >= 0.86f
                    ? model.SettlingMesh(Mathf.InverseLerp(0.86f, 1f, heightOnRoute))
                    : model.MeshAt(animationSeconds);
            if (groundBlend)
            {
                Vector3 scale = transform.lossyScale;
                var inv = Quaternion.Inverse(rot);
                float lift = RequiredLift(frame, pos, gp, gn, inv, scale);
                // Full controllers also probe ground under 90% of the mesh's front and back
                // extents; the largest lift wins, so neither end sinks into a slope.
                if (onRoute && !owner.isSimpleEmoteController)
                {
                    var bounds = frame.bounds;
                    Vector3 alongBody = rot * Vector3.forward * scale.z;
                    lift = Mathf.Max(lift, ProbeLift(frame, pos, alongBody * (bounds.min.z * 0.9f), gp.y, inv, scale));
                    lift = Mathf.Max(lift, ProbeLift(frame, pos, alongBody * (bounds.max.z * 0.9f), gp.y, inv, scale));
                }
                pos.y += lift;
            }
            transform.SetPositionAndRotation(pos, rot);
            // Assigns only on change to avoid reassigning the same mesh every frame.
            if (filter.sharedMesh != frame)
                filter.sharedMesh = frame;
            UpdateGlance(dt);
        }

        private bool CanClimb()
        {
            // Index 1 means the right side bones and 0 the left, matching side.
            int j = side > 0f ? 1 : 0;
            return head && hips && shins[j] && arms[j];
        }

        /// <summary>
        /// Route order: beside the foot on the ground, the shin, the hips, the upper arm, behind
        /// the head, then on top of the head.
        /// </summary>
        private void PlaceOnSuit(Vector3 forward, Vector3 right, out Vector3 position, out Quaternion facing)
        {
            int j = side > 0f ? 1 : 0;
            Vector3 outward = side * right;
            var footBone = j == 1 ? rightToe : leftToe;
            route[0] = owner.transform.position + SideDistance * outward + RestLead * forward;
            route[0].y = GroundHeight(route[0], out _);
            route[1] = Vector3.Lerp(footBone ? footBone.position : route[0], shins[j].position, 0.45f) +
                0.23f * outward - 0.055f * forward;
            route[2] = hips.position + 0.18f * outward - 0.07f * forward;
            route[3] = arms[j].position + 0.07f * outward - 0.17f * forward;
            Quaternion neck = head.rotation * headAxesInBone;
            // Computed before route[4] because route[4] is placed relative to it.
            route[5] = head.position + neck * new Vector3(0f, 0.355f, 0.065f);
            route[4] = route[5] + neck * new Vector3(side * 0.11f, -0.15f, -0.2f);
            if (Phase == Movement.Perch)
            {
                position = route[5];
                facing = neck;
                return;
            }
            // Eases the progress so motion slows near the foot and the head.
            float x = Mathf.SmoothStep(0f, 1f, heightOnRoute);
            position = RoutePoint(x);
            // Finite-difference tangent over ±0.01, clamped at the ends, so the facing follows the
            // path.
            Vector3 tangent = RoutePoint(Mathf.Min(1f, x + 0.01f)) - RoutePoint(Mathf.Max(0f, x - 0.01f));
            if (Phase == Movement.Descend)
                tangent = -tangent;
            // The up axis turns from pointing away from the body, to backward, to the head's up as
            // the mesh climbs.
            Vector3 up = Vector3.Slerp(outward, -forward, Mathf.InverseLerp(0.15f, 0.68f, x));
            up = Vector3.Slerp(up, neck * Vector3.up, Mathf.InverseLerp(0.72f, 1f, x));
            facing = Quaternion.LookRotation(tangent, up);
            facing = Quaternion.Slerp(facing, neck, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.77f, 1f, x)));
        }

        /// <summary>
        /// Catmull-Rom spline over six points in five segments, with the end points repeated. For
        /// example, t 0.5 gives scaled 2.5, which lies halfway between route[2] and route[3]; t 1
        /// gives i 4 and a 1, which returns route[5].
        /// </summary>
        private Vector3 RoutePoint(float t)
        {
            float scaled = t * (route.Length - 1);
            int i = Mathf.Min((int)scaled, route.Length - 2);
            float a = scaled - i;
            Vector3 p0 = route[Mathf.Max(0, i - 1)], p1 = route[i], p2 = route[i + 1], p3 = route[Mathf.Min(route.Length - 1, i + 2)];
            return 0.5f * (2f * p1 + a * (-p0 + p2 + a * (2f * p0 - 5f * p1 + 4f * p2 - p3 +
                a * (-p0 + 3f * p1 - 3f * p2 + p3))));
        }

        private void StartPhase(Movement phase)
        {
            Phase = phase;
            phaseStart = Time.time;
            if (phase == Movement.Orbit)
                orbitEntrance = offset;
        }

        private float RequiredLift(Mesh frame, Vector3 position, Vector3 point, Vector3 normal, Quaternion inverse, Vector3 scale)
        {
            // Expresses the ground normal in the mesh's scaled local axes and passes the signed
            // height above the ground plane to the model.
            Vector3 local = Vector3.Scale(inverse * normal, scale);
            return model.ClearanceLift(frame, local, Vector3.Dot(position - point, normal), normal.y);
        }

        private float ProbeLift(Mesh frame, Vector3 position, Vector3 offset, float baseY, Quaternion inverse, Vector3 scale)
        {
            // Returns no lift where no ground is hit.
            if (!GroundHit(position + offset, baseY, out RaycastHit hit)) return 0f;
            return RequiredLift(frame, position, hit.point, hit.normal, inverse, scale);
        }

        private static bool GroundHit(Vector3 position, float baseY, out RaycastHit hit)
        {
            // Casts from 0.36 m above baseY for 0.85 m, covering up to 0.49 m below it. Hits on
            // surfaces steeper than about 63 degrees (normal.y 0.45) are rejected.
            Vector3 start = new Vector3(position.x, baseY + 0.36f, position.z);
            return Physics.Raycast(start, Vector3.down, out hit, 0.85f, floorMask,
                QueryTriggerInteraction.Ignore) && hit.normal.y > 0.45f;
        }

        private float GroundHeight(Vector3 position, out Vector3 normal)
        {
            // Uses the bottom of the capsule when it is enabled; otherwise it uses the root
            // height.
            float baseY = capsule && capsule.enabled
                ? capsule.bounds.min.y : owner.transform.position.y;
            normal = Vector3.up;
            // Simple controllers skip the raycast and use the base height with a flat normal.
            if (!owner.isSimpleEmoteController && GroundHit(position, baseY, out var hit))
            {
                normal = hit.normal;
                return hit.point.y;
            }
            return baseY;
        }

        private void UpdateGlance(float dt)
        {
            if (localPlayer || !head || !sourceHead)
                return;
            // Glances up to 28 degrees, in proportion to how far sideways the orbit is, and only
            // during Orbit.
            float wanted = Phase == Movement.Orbit ? 28f * Mathf.Clamp(offset.x / SideDistance, -1f, 1f) : 0f;
            headYaw = Mathf.MoveTowards(headYaw, wanted, 100f * dt);
            if (Mathf.Abs(headYaw) < 0.01f) return;
            // Rebuilt from the source skeleton's head each frame, so the yaw is added to that
            // frame's pose rather than compounding.
            headBefore = sourceHead.rotation;
            headAfter = Quaternion.AngleAxis(headYaw, Vector3.up) * headBefore;
            head.rotation = headAfter;
            turnedHead = true;
        }

        private void OnDisable()
        {
            // Restores the head only if it still holds the rotation written here, within 0.1
            // degrees.
            if (turnedHead && head && Quaternion.Angle(head.rotation, headAfter) < 0.1f)
                head.rotation = headBefore;
            turnedHead = false;
        }

        private void OnDestroy()
        {
            // ReferenceEquals skips Unity's destroyed-object check, so Forget still runs after the
            // owner has been destroyed.
            if (model is not null && !ReferenceEquals(owner, null))
                model.Forget(owner, this);
        }
    }
}
