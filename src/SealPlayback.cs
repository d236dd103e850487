/*
 * Hooks TooManyEmotes controller methods through Harmony for one emote. While the local player
 * performs that emote, it lowers the emote camera pivot and pins the camera to a pose captured
 * just before the emote starts. The static hook methods reach the single instance through active,
 * which the constructor sets only after every patch succeeds. BeforePerform and BeforeSync record
 * the view, AfterBegin moves the pivot once the emote has started, and the end hooks put the pivot
 * back. HoldCameraTarget and RestoreCameraTarget swap the camera target for the duration of each
 * TranslateAnimation call. Dispose undoes the pivot change and removes all patches.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Patches;
using UnityEngine;

namespace Dancing
{
    internal sealed class SealPlayback : IDisposable
    {
        private static SealPlayback active;
        private readonly UnlockableEmote emote;
        private readonly Func<Transform> getCameraContainer;
        private readonly FieldInfo orbitField;
        /// <summary>
        /// UnpatchSelf in Dispose removes only the patches made under this instance's own Harmony id.
        /// </summary>
        private readonly Harmony hooks = new Harmony("local.dancing.seal." + Guid.NewGuid());
        private EmoteController orbitOwner;
        private Transform orbitPivot;
        private Transform pivotParent;
        private Vector3 savedPivotPosition;
        private Transform cameraActor;
        private Vector3 cameraPosition;
        private Quaternion cameraRotation;

        internal SealPlayback(UnlockableEmote emote)
        {
            this.emote = emote;
            // Binds the static property getter once so that each frame reads it without
            // reflection.
            var getter = AccessTools.PropertyGetter(typeof(ThirdPersonEmoteController), "localPlayerCameraContainer");
            getCameraContainer = (Func<Transform>)Delegate.CreateDelegate(
                typeof(Func<Transform>), getter);
            orbitField = AccessTools.Field(typeof(ThirdPersonEmoteController), "emoteCameraPivot");
            // Fails in the constructor so that no hooks are installed without the pivot field.
            if (orbitField == null)
                throw new MissingFieldException("TME emoteCameraPivot");
            // If any patch fails, Dispose removes those already applied, active stays unset, and
            // the error is rethrown.
            try
            {
                var actor = typeof(EmoteController);
                var player = typeof(EmoteControllerPlayer);
                var self = typeof(SealPlayback);
                var after = new HarmonyMethod(self, nameof(AfterBegin));
                hooks.Patch(AccessTools.DeclaredMethod(actor, "PerformEmote"),
                    prefix: new HarmonyMethod(self, nameof(BeforePerform)), postfix: after);
                hooks.Patch(AccessTools.DeclaredMethod(actor, "SyncWithEmoteController"),
                    prefix: new HarmonyMethod(self, nameof(BeforeSync)), postfix: after);
                var end = new HarmonyMethod(self, nameof(BeforeEnd));
                // All four end paths share one prefix, so the pivot is restored however the emote
                // stops.
                foreach (var name in new[] { "StopPerformingEmote", "ResetPerformingEmote", "OnDisable", "OnDestroy" })
                    hooks.Patch(AccessTools.DeclaredMethod(actor, name), prefix: end);
                // A finalizer runs even when TranslateAnimation throws, so the swapped camera
                // target is put back.
                hooks.Patch(AccessTools.DeclaredMethod(player, "TranslateAnimation"),
                    prefix: new HarmonyMethod(self, nameof(HoldCameraTarget)),
                    finalizer: new HarmonyMethod(self, nameof(RestoreCameraTarget)));
                active = this;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs after both start paths and acts only on a successful start of the tracked emote by
        /// the local player.
        /// </summary>
        private static void AfterBegin(EmoteController __instance, bool __result)
        {
            if (active == null || !__result || __instance.performingEmote != active.emote)
                return;
            if (__instance is not EmoteControllerPlayer { isLocalPlayer: true })
                return;
            // Release the previous anchor before choosing another.
            active.RestoreOrbit();
            var pivot = active.orbitField.GetValue(null) as Transform;
            // Adjusts the pivot only when it sits directly under this player, so RestoreOrbit
            // knows which parent to check.
            if (!pivot || pivot.parent != __instance.transform)
                return;
            active.orbitOwner = __instance;
            active.orbitPivot = pivot;
            active.pivotParent = pivot.parent;
            active.savedPivotPosition = pivot.localPosition;
            // Keep the view near the furret instead of the head-height pivot.
            var position = pivot.localPosition;
            position.y = 0.62f;
            pivot.localPosition = position;
        }

        /// <summary>
        /// Restores the pivot only when the ending controller is the one whose pivot was moved.
        /// </summary>
        private static void BeforeEnd(EmoteController __instance)
        {
            if (active != null && active.orbitOwner == __instance)
                active.RestoreOrbit();
        }

        private void RestoreOrbit()
        {
            // Writes the saved position back only if the pivot has not been moved to another
            // parent.
            if (orbitPivot && orbitPivot.parent == pivotParent)
                orbitPivot.localPosition = savedPivotPosition;
            orbitOwner = null;
            orbitPivot = null;
            pivotParent = null;
        }

        private static void BeforePerform(EmoteController __instance, UnlockableEmote emote)
        {
            if (active != null && emote == active.emote)
                active.RememberView(__instance);
        }

        /// <summary>
        /// Joining another controller's emote syncs to it, so the check is made on that
        /// controller's emote.
        /// </summary>
        private static void BeforeSync(EmoteController __instance, EmoteController emoteController)
        {
            if (active != null && emoteController
                && emoteController.performingEmote == active.emote)
                active.RememberView(__instance);
        }

        /// <summary>
        /// Stores the camera container's pose in the player's local space so it can follow the
        /// player's movement and turning.
        /// </summary>
        private void RememberView(EmoteController controller)
        {
            if (controller is not EmoteControllerPlayer { isLocalPlayer: true })
                return;
            var container = getCameraContainer();
            if (!container)
                return;
            cameraActor = controller.transform;
            cameraPosition = cameraActor.InverseTransformPoint(container.position);
            cameraRotation = Quaternion.Inverse(cameraActor.rotation) * container.rotation;
        }

        /// <summary>
        /// __state carries the original target to the finalizer; leaving it null means nothing was
        /// swapped.
        /// </summary>
        private static void HoldCameraTarget(EmoteControllerPlayer __instance,
            ref Transform ___cameraContainerTarget, Transform ___cameraContainerLerp, out Transform __state)
        {
            __state = null;
            if (active == null || __instance.performingEmote != active.emote
                || active.cameraActor != __instance.transform
                || !__instance.isPerformingEmote
                || !___cameraContainerTarget || !___cameraContainerLerp)
                return;
            var actor = active.cameraActor;
            // Places the lerp transform at the stored pose and makes it the target, so the camera
            // holds that pose relative to the dancer.
            ___cameraContainerLerp.SetPositionAndRotation(
                actor.TransformPoint(active.cameraPosition),
                actor.rotation * active.cameraRotation);
            // The camera follows a fixed target relative to the dancer.
            __state = ___cameraContainerTarget;
            ___cameraContainerTarget = ___cameraContainerLerp;
        }

        private static void RestoreCameraTarget(ref Transform ___cameraContainerTarget, Transform __state)
        {
            if (!__state)
                return;
            ___cameraContainerTarget = __state;
            // In first-person emote mode the container position is also set directly to the stored
            // point.
            if (active != null && ThirdPersonEmoteController.firstPersonEmotesEnabled)
            {
                var container = active.getCameraContainer();
                if (container)
                    container.position = active.cameraActor.TransformPoint(active.cameraPosition);
            }
        }

        /// <summary>
        /// Also runs from the constructor's catch, where active is not yet this instance.
        /// </summary>
        public void Dispose()
        {
            RestoreOrbit();
            if (active == this)
                active = null;
            hooks.UnpatchSelf();
        }
    }
}
