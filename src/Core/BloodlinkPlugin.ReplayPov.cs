/*
 * Drives the first-person view of a replay. It keeps an identity overlay with name, health, weapon
 * and Steam avatar, and builds a stripped clone of a game weapon that is parented to the replay
 * camera and animated with sway and recoil. UpdateReplayPovPresentation is the per-update entry:
 * it first runs avatar completions that Steam tasks queued from other threads, then refreshes the
 * overlay, then hands off to UpdateReplayPovViewmodel, which rebuilds the clone only when the
 * recorded weapon changes. Around playback, enemy prefab addresses are indexed, collected into a
 * sorted manifest and loaded through Addressables, and the replay config entries are bound once.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Replays;
using ULTRAKILL.Bloodlink.UI;
using UnityEngine.AI;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Anchor and pivot both sit at the parent's top-left corner, so x and y are offsets from
        /// that corner and a negative y moves the label down. The text stays on one line and ends
        /// in an ellipsis when too long. Raycasting is off so the label never blocks pointer input,
        /// and a null font keeps the component's default font.
        /// </summary>
        private static TMP_Text CreateReplayLabel(Transform parent, string value, float x, float y,
            float width, float height, float size, TMP_FontAsset font)
        {
            GameObject gameObject = new GameObject("Label",
                typeof(RectTransform), typeof(TextMeshProUGUI));
            gameObject.transform.SetParent(parent, false);
            RectTransform labelRect = (RectTransform)gameObject.transform;
            labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 1f);
            labelRect.pivot = new Vector2(0f, 1f);
            labelRect.anchoredPosition = new Vector2(x, y);
            labelRect.sizeDelta = new Vector2(width, height);
            TextMeshProUGUI label = gameObject.GetComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = value;
            label.fontSize = size;
            label.color = Color.white;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Drops every cached overlay reference, so the null checks in UpdateReplayPovPresentation
        /// skip the overlay until it is built again. Zeroing the Steam id forces a fresh lookup for
        /// the next player shown.
        /// </summary>
        private void ClearReplayPovIdentity()
        {
            if (replayPovIdentityCanvas != null)
                Destroy(replayPovIdentityCanvas.gameObject);
            replayPovIdentityCanvas = null;
            replayPovIdentityAvatar = null;
            replayPovIdentityName = replayPovIdentityHealth = replayPovIdentityWeapon =
                replayPovIdentityNotice = null;
            replayPovIdentityHealthFill = null;
            replayPovAvatarSteamId = 0;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, so
        /// weapon prefabs not in the scene can still serve as sources. Anything under this plugin's
        /// own transform is excluded.
        /// </summary>
        private void PrepareReplayPovViewmodel()
        {
            replayPovViewmodelTemplate = UnityEngine.Object.FindObjectOfType<PlayerAnimations>();
            replayWeaponSources.Clear();
            replayWeaponSources.AddRange(Resources.FindObjectsOfTypeAll<WeaponIdentifier>()
                .Where(w => w != null && !w.transform.IsChildOf(transform)));
        }

        private void UpdateReplayPovPresentation(PlayerSnapshot player, ReplayHudStats hud)
        {
            // Completions come from Steam avatar tasks. They are queued so that their Unity work
            // runs here, on the calling thread. Each one is caught on its own, so one failure is
            // logged without skipping the rest of the queue.
            while (replayAvatarCompletions.TryDequeue(out Action completion))
            {
                try
                {
                    completion();
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Replay avatar: " + exception.Message);
                }
            }
            if (replayPovIdentityCanvas != null)
            {
                // The overlay is hidden when no player is followed or when replay controls are
                // hidden.
                replayPovIdentityCanvas.gameObject.SetActive(player != null && !replayHideControls);
                if (player != null && replayPovIdentityName != null)
                {
                    // The + binds tighter than ??, so a null name falls back to a string such as
                    // "PLAYER 3". An empty, non-null name is shown as empty.
                    replayPovIdentityName.text = player.PlayerName ?? "PLAYER " +
                        player.PlayerId;
                    if (replayPovIdentityWeapon != null)
                        replayPovIdentityWeapon.text = WeaponDisplayName(player);
                    // Clamped to 0..100 and zero-padded to three digits: 42 shows "HP 042", 150
                    // shows "HP 100", and a negative value shows "HP 000".
                    if (replayPovIdentityHealth != null)
                        replayPovIdentityHealth.text = "HP " +
                            Mathf.Clamp((int)player.Health, 0, 100).ToString("000");
                    if (replayPovIdentityHealthFill != null)
                        replayPovIdentityHealthFill.fillAmount =
                            Mathf.Clamp01(player.Health / 100f);
                    if (replayPovIdentityNotice != null)
                    {
                        // Dead means health exactly zero or the Dead movement flag. A missing HUD
                        // snapshot overrides this, so "HUD DATA UNAVAILABLE" wins over "DEAD".
                        bool dead = player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0;
                        replayPovIdentityNotice.text = hud == null ? "HUD DATA UNAVAILABLE" :
                            dead ? "DEAD" : "";
                        replayPovIdentityNotice.color = dead ?
                            new Color(0.95f, 0.35f, 0.35f) : new Color(0.75f, 0.75f, 0.75f);
                    }
                    // Together these two lookups re-resolve the Steam id for the current player on
                    // every call. A previously known id that no longer resolves is reset to zero
                    // before the second attempt.
                    if (replayPovAvatarSteamId != 0 &&
                        !TryGetReplaySteamId(player.PlayerId, out replayPovAvatarSteamId))
                        replayPovAvatarSteamId = 0;
                    if (replayPovAvatarSteamId == 0)
                        TryGetReplaySteamId(player.PlayerId, out replayPovAvatarSteamId);
                    if (replayPovIdentityAvatar != null)
                    {
                        // With no Steam id the avatar becomes a plain dark grey square with no
                        // texture.
                        if (replayPovAvatarSteamId == 0)
                        {
                            replayPovIdentityAvatar.texture = null;
                            replayPovIdentityAvatar.color =
                                new Color(0.35f, 0.35f, 0.35f, 1f);
                        }
                        else
                        {
                            // This runs on every update. LoadReplayAvatar's cache and its
                            // in-flight request set stop it from starting duplicate Steam
                            // requests.
                            LoadReplayAvatar(replayPovAvatarSteamId,
                                replayPovIdentityAvatar);
                        }
                    }
                }
            }
            // Runs even when the overlay canvas is absent, so the viewmodel does not depend on the
            // overlay.
            UpdateReplayPovViewmodel(player);
        }

        /// <summary>
        /// Slot 0 means unarmed. The variation is shown 1-based: slot 2, no name, alternate,
        /// variation 0 gives "WEAPON 2  //  ALT  //  VAR 1".
        /// </summary>
        private string WeaponDisplayName(PlayerSnapshot player)
        {
            if (player == null || player.WeaponSlot == 0) return "UNARMED";
            return (string.IsNullOrEmpty(player.WeaponName)
                ? "WEAPON " + player.WeaponSlot
                : player.WeaponName) +
                (player.WeaponAlternate ? "  //  ALT" : "") +
                "  //  VAR " + (player.WeaponVariation + 1);
        }

        private void UpdateReplayPovViewmodel(PlayerSnapshot player)
        {
            // Hides the clone and stops when no player is followed, the POV index is negative, or
            // the player is dead by health or flag.
            if (player == null || replayPov < 0 || player.Health <= 0 ||
                (player.MovementFlags & PlayerMovementFlags.Dead) != 0)
            {
                if (replayPovViewmodel != null) replayPovViewmodel.SetActive(false);
                return;
            }
            // The template is found lazily. If none exists in the scene, nothing is shown this
            // call and the lookup is retried on the next one.
            if (replayPovViewmodelTemplate == null) PrepareReplayPovViewmodel();
            if (replayPovViewmodelTemplate == null) return;
            // Rebuilds when no clone exists yet, unless the last attempt for this weapon failed,
            // or when any recorded weapon field differs from the one last built. The unavailable
            // flag keeps a weapon that cannot be cloned from being rebuilt on every update.
            if ((!replayPovViewmodelUnavailable && replayPovViewmodel == null) ||
                replayPovViewmodelSlot != player.WeaponSlot ||
                replayPovViewmodelVariation != player.WeaponVariation ||
                replayPovViewmodelAlternate != player.WeaponAlternate ||
                replayPovViewmodelName != player.WeaponName)
                BuildReplayPovViewmodel(player.WeaponSlot, player.WeaponVariation,
                    player.WeaponAlternate, player.WeaponName);
            if (replayPovViewmodel == null) return;
            replayPovViewmodel.SetActive(true);
            // Recoil set by PlayReplayPovViewmodelFire is ended here. Once its time has passed,
            // the exact rest pose, including rotation, is restored.
            if (replayPovViewmodelRecoilUntil > 0f &&
                Time.unscaledTime >= replayPovViewmodelRecoilUntil)
            {
                replayPovViewmodel.transform.localPosition = replayPovViewmodelRestPosition;
                replayPovViewmodel.transform.localRotation = replayPovViewmodelRestRotation;
                replayPovViewmodelRecoilUntil = 0f;
            }
            Vector3 target = replayPovViewmodelRestPosition;
            if (!replayPaused)
            {
                // Only horizontal speed drives sway, so falling or jumping straight up adds none.
                float speed = new Vector3(player.Velocity.x, 0, player.Velocity.z).magnitude;
                if (speed > 0.4f)
                {
                    // The phase advances speed/8 cycles per second, clamped to 0.4..1.4. Speed 8
                    // gives one cycle per second, and speed 20 is capped at 1.4. Cos on x and sin
                    // at twice the rate on y trace a small figure-eight.
                    replayPovSwayPhase += Time.unscaledDeltaTime * Mathf.Clamp(speed / 8f,
                        0.4f, 1.4f) * Mathf.PI * 2f;
                    target += new Vector3(Mathf.Cos(replayPovSwayPhase) * 0.006f,
                        Mathf.Sin(replayPovSwayPhase * 2f) * 0.004f, 0f);
                }
            }
            // Exponential smoothing that does not depend on frame rate. At 60 fps dt is about
            // 0.0167, so the factor is 1 - e^-0.167, about 0.15 of the remaining gap per frame.
            // When paused the target is the rest position, so the clone eases back. Unscaled time
            // keeps this working whatever the time scale.
            replayPovViewmodel.transform.localPosition = Vector3.Lerp(
                replayPovViewmodel.transform.localPosition, target,
                1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
        }

        private void BuildReplayPovViewmodel(byte slot, byte variation, bool alternate, string recordedName)
        {
            // The weapon key is stored and the clone marked unavailable before any attempt. An
            // early return or exception then leaves a matching key with the flag set, and no
            // rebuild happens until the weapon changes.
            if (replayPovViewmodel != null) Destroy(replayPovViewmodel);
            replayPovViewmodel = null;
            replayPovViewmodelSlot = slot;
            replayPovViewmodelVariation = variation;
            replayPovViewmodelAlternate = alternate;
            replayPovViewmodelName = recordedName;
            replayPovViewmodelUnavailable = true;
            if (replayPovViewmodelTemplate == null || replayCamera == null || slot == 0) return;
            GameObject source = SelectReplayViewmodelSource(replayPovViewmodelTemplate, slot,
                variation, alternate, recordedName);
            if (source == null) return;
            // Layers are read from the source before cloning. They are reapplied by index to the
            // clone's renderers, which assumes both lists come back in the same order. If the
            // clone has more renderers, the last recorded layer is reused.
            Renderer[] sourceRenderers = source.GetComponentsInChildren<Renderer>(true);
            int[] sourceLayers = new int[sourceRenderers.Length];
            for (int i = 0; i < sourceRenderers.Length; i++)
                sourceLayers[i] = sourceRenderers[i] == null ? 0 :
                    sourceRenderers[i].gameObject.layer;
            // Cloning under an inactive parent keeps the copy's scripts from waking or enabling
            // before they are stripped.
            GameObject construction = new GameObject("Replay viewmodel construction");
            construction.SetActive(false);
            try
            {
                replayPovViewmodel = Instantiate(source, construction.transform, false);
                replayPovViewmodel.name = "Replay POV viewmodel";
                // Variation colours go through a MaterialPropertyBlock, so the shared materials of
                // the real weapon are not changed. _EmissiveColor is preferred when the material
                // has it, otherwise _Color. UI images keep their own alpha.
                if (MonoSingleton<ColorBlindSettings>.TryGetInstance(
                        out ColorBlindSettings colorBlindSettings) &&
                    colorBlindSettings.variationColors != null &&
                    variation < colorBlindSettings.variationColors.Length)
                {
                    Color variationColor = colorBlindSettings.variationColors[variation];
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    foreach (WeaponIcon icon in replayPovViewmodel.GetComponentsInChildren<WeaponIcon>(true))
                    {
                        foreach (Renderer renderer in icon.variationColoredRenderers ??
                            Array.Empty<Renderer>())
                        {
                            if (renderer == null || renderer.sharedMaterial == null) continue;
                            renderer.GetPropertyBlock(block);
                            block.SetColor(renderer.sharedMaterial.HasProperty(
                                    "_EmissiveColor")
                                ? "_EmissiveColor" : "_Color", variationColor);
                            renderer.SetPropertyBlock(block);
                        }
                        foreach (Image image in icon.variationColoredImages ??
                            Array.Empty<Image>())
                        {
                            if (image != null) image.color = new Color(variationColor.r,
                                variationColor.g, variationColor.b, image.color.a);
                        }
                    }
                }
                // DestroyImmediate is used because Destroy is deferred. The scripts must be gone
                // before the clone is activated under the camera.
                foreach (MonoBehaviour behaviour in replayPovViewmodel
                    .GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                // Physics, audio, animation and particles are all switched off, so the clone is a
                // static visual that cannot collide, play sounds, fire animation events or emit
                // effects.
                foreach (Collider collider in replayPovViewmodel.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                foreach (Rigidbody body in replayPovViewmodel.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                foreach (AudioSource audio in replayPovViewmodel.GetComponentsInChildren<AudioSource>(true))
                {
                    audio.Stop();
                    audio.enabled = false;
                }
                foreach (Animator animator in replayPovViewmodel.GetComponentsInChildren<Animator>(true))
                {
                    animator.fireEvents = false;
                    animator.applyRootMotion = false;
                    animator.enabled = false;
                }
                foreach (ParticleSystem particles in replayPovViewmodel
                    .GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.playOnAwake = false;
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                Renderer[] renderers = replayPovViewmodel.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    // Renderers are forced on and shadows disabled, so the clone draws even if the
                    // source had renderers turned off.
                    renderers[i].enabled = true;
                    renderers[i].shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderers[i].receiveShadows = false;
                    renderers[i].gameObject.layer = sourceLayers.Length == 0 ? 0 :
                        sourceLayers[Math.Min(i, sourceLayers.Length - 1)];
                }
                // After reparenting, the pose is worked out from the source's world pose relative
                // to the camera. The clone then sits in camera space where the source sits
                // relative to the camera.
                replayPovViewmodel.transform.SetParent(replayCamera.transform, false);
                Vector3 localPosition = replayCamera.transform.InverseTransformPoint(
                    source.transform.position);
                Quaternion localRotation = Quaternion.Inverse(replayCamera.transform.rotation) *
                    source.transform.rotation;
                // A NaN position, or one more than 3 units from the camera (squared length above
                // 9), falls back to a fixed lower-right offset and the source's own local
                // rotation.
                if (float.IsNaN(localPosition.x) || float.IsNaN(localPosition.y) ||
                    float.IsNaN(localPosition.z) || localPosition.sqrMagnitude > 9f)
                {
                    localPosition = new Vector3(0.24f, -0.18f, 0.55f);
                    localRotation = source.transform.localRotation;
                }
                // lossyScale carries the source's inherited scale. Any NaN or non-positive axis
                // falls back to unit scale.
                Vector3 localScale = source.transform.lossyScale;
                if (float.IsNaN(localScale.x) || float.IsNaN(localScale.y) ||
                    float.IsNaN(localScale.z) || localScale.x <= 0 || localScale.y <= 0 ||
                    localScale.z <= 0)
                    localScale = Vector3.one;
                replayPovViewmodel.transform.localPosition = localPosition;
                replayPovViewmodel.transform.localRotation = localRotation;
                replayPovViewmodel.transform.localScale = localScale;
                // The rest pose is the base that sway, recoil and ResetReplayPovViewmodelPose
                // return to.
                replayPovViewmodelRestPosition = replayPovViewmodel.transform.localPosition;
                replayPovViewmodelRestRotation = replayPovViewmodel.transform.localRotation;
                replayPovSwayPhase = 0f;
                replayPovViewmodel.SetActive(true);
                replayPovViewmodelUnavailable = false;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Replay POV viewmodel: " + exception.Message);
                if (replayPovViewmodel != null) Destroy(replayPovViewmodel);
                replayPovViewmodel = null;
            }
            finally
            {
                // On success the clone has already been moved under the camera, so only the empty
                // container is destroyed here. On failure the clone is also destroyed in the catch
                // block.
                Destroy(construction);
            }
        }

        /// <summary>
        /// Tries three sources in order. First come the live GunControl slot lists (slot is
        /// 1-based), matching the cleaned name and the alternate flag, or any weapon with no
        /// identifier. Next come the cached WeaponIdentifier sources, matching the name and the
        /// alternate flag. Last comes the template's array at slot-1, which is rejected if a
        /// recorded name exists and does not match. A null recorded name cleans to "", so the first
        /// pass only matches weapons whose cleaned name is also empty.
        /// </summary>
        private GameObject SelectReplayViewmodelSource(PlayerAnimations template, byte slot,
            byte variation, bool alternate, string recordedName)
        {
            GunControl gunControl = UnityEngine.Object.FindObjectOfType<GunControl>();
            if (gunControl != null && slot > 0 && slot <= gunControl.slots.Count)
            {
                foreach (GameObject weapon in gunControl.slots[slot - 1])
                {
                    if (weapon != null && CleanReplayWeaponName(weapon.name) ==
                        CleanReplayWeaponName(recordedName))
                    {
                        WeaponIdentifier identifier = weapon.GetComponent<WeaponIdentifier>();
                        if (identifier == null || identifier.alternateVersion == alternate)
                            return weapon;
                    }
                }
            }
            if (!string.IsNullOrEmpty(recordedName))
            {
                foreach (WeaponIdentifier source in replayWeaponSources)
                {
                    if (source != null && source.alternateVersion == alternate &&
                        CleanReplayWeaponName(source.name) == CleanReplayWeaponName(recordedName))
                    {
                        return source.gameObject;
                    }
                }
            }
            // The alternate array is used only when it exists and is non-empty; otherwise the
            // normal weapons array is used.
            GameObject[] weapons = alternate && template.altweapons != null &&
                template.altweapons.Length > 0 ? template.altweapons : template.weapons;
            if (weapons == null || weapons.Length == 0) return null;
            int index = slot - 1;
            if (index < 0 || index >= weapons.Length) return null;
            GameObject selected = weapons[index];
            if (selected == null) return null;
            if (!string.IsNullOrEmpty(recordedName) &&
                CleanReplayWeaponName(selected.name) != CleanReplayWeaponName(recordedName))
                return null;
            return selected;
        }

        private static string CleanReplayWeaponName(string name)
        {
            // "Revolver(Clone) " becomes "Revolver", and null becomes "", so names can be compared
            // without null checks.
            return (name ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Kicks the clone 0.055 units back and pitches it up 5 degrees, then holds that pose until
        /// UpdateReplayPovViewmodel restores rest 0.08 s later. During that time the position lerp
        /// already starts easing it back.
        /// </summary>
        private void PlayReplayPovViewmodelFire(WeaponFireEvent fire)
        {
            if (replayPovViewmodel == null || fire == null) return;
            replayPovViewmodelRecoilUntil = Time.unscaledTime + 0.08f;
            replayPovViewmodel.transform.localPosition = replayPovViewmodelRestPosition +
                Vector3.back * 0.055f;
            replayPovViewmodel.transform.localRotation = replayPovViewmodelRestRotation *
                Quaternion.Euler(-5f, 0f, 0f);
            // A short-lived point light stands in for a muzzle flash, 0.6 units in front of the
            // clone. Slot 4 gets a brighter blue light, and other slots an orange one. It is
            // registered in replayEffects with an expiry 0.05 s later.
            GameObject flash = new GameObject("Replay POV muzzle");
            flash.transform.SetParent(replayCamera.transform, false);
            flash.transform.localPosition = replayPovViewmodel.transform.localPosition +
                Vector3.forward * 0.6f;
            Light light = flash.AddComponent<Light>();
            light.color = fire.WeaponSlot == 4 ? new Color(0.2f, 0.8f, 1f) :
                new Color(1f, 0.35f, 0.1f);
            light.intensity = fire.WeaponSlot == 4 ? 4f : 2f;
            light.range = 2.5f;
            replayEffects.Add(new ReplayEffect { Object = flash,
                Until = Time.unscaledTime + 0.05f });
        }

        /// <summary>
        /// Snaps back to the rest pose and cancels any pending recoil timer.
        /// </summary>
        private void ResetReplayPovViewmodelPose()
        {
            if (replayPovViewmodel == null) return;
            replayPovViewmodel.transform.localPosition = replayPovViewmodelRestPosition;
            replayPovViewmodel.transform.localRotation = replayPovViewmodelRestRotation;
            replayPovViewmodelRecoilUntil = 0f;
        }

        private void ClearReplayPovViewmodel()
        {
            if (replayPovViewmodel != null) Destroy(replayPovViewmodel);
            replayPovViewmodel = null;
            replayPovViewmodelTemplate = null;
            // -1 never equals a byte slot, so the next update always rebuilds. Clearing the
            // template and weapon sources makes PrepareReplayPovViewmodel search the scene again.
            replayPovViewmodelSlot = -1;
            replayPovViewmodelName = null;
            replayPovViewmodelUnavailable = false;
            replayWeaponSources.Clear();
        }

        /// <summary>
        /// replayAvatarTargets records which Steam id each image should show. When an image is
        /// switched to a new id, it is blanked to grey first so the previous player's picture does
        /// not linger. A cached null entry also leaves the grey placeholder.
        /// </summary>
        private void LoadReplayAvatar(ulong steamId, RawImage target)
        {
            if (steamId == 0 || target == null) return;
            if (!replayAvatarTargets.TryGetValue(target, out ulong assignedSteamId) ||
                assignedSteamId != steamId)
            {
                target.texture = null;
                target.color = Color.gray;
            }
            replayAvatarTargets[target] = steamId;
            if (replayAvatarCache.TryGetValue(steamId, out Texture2D cachedTexture))
            {
                if (cachedTexture != null)
                {
                    target.texture = cachedTexture;
                    target.color = Color.white;
                }
                return;
            }
            // Nothing is requested without a valid Steam client. HashSet.Add returning false means
            // a request for this id is already running.
            if (!Steamworks.SteamClient.IsValid || !replayAvatarRequests.Add(steamId))
                return;
            // The generation is captured so that completions of requests started before
            // ClearReplayAvatars are ignored.
            int generation = replayAvatarGeneration;
            RawImage requestedTarget = target;
            // The continuation may run off the main thread. All texture and UI work is queued into
            // replayAvatarCompletions and runs when UpdateReplayPovPresentation drains the queue.
            SteamFriends.GetMediumAvatarAsync(steamId).ContinueWith(task =>
            {
                if (task.IsFaulted || task.IsCanceled || task.Result == null)
                {
                    // On failure only the in-flight mark is removed, so a later call can retry
                    // this id.
                    replayAvatarCompletions.Enqueue(() =>
                        replayAvatarRequests.Remove(steamId));
                    return;
                }
                Steamworks.Data.Image? avatarImage = task.Result;
                replayAvatarCompletions.Enqueue(() =>
                {
                    if (generation != replayAvatarGeneration) return;
                    replayAvatarRequests.Remove(steamId);
                    // An earlier request may already have cached this id. Its texture is reused
                    // rather than building a second one.
                    if (replayAvatarCache.TryGetValue(steamId, out Texture2D cachedImage) &&
                        cachedImage != null)
                    {
                        if (requestedTarget != null && replayAvatarTargets.TryGetValue(
                                requestedTarget, out ulong currentSteamId) &&
                            currentSteamId == steamId)
                        {
                            requestedTarget.texture = cachedImage;
                            requestedTarget.color = Color.white;
                        }
                        return;
                    }
                    // Steam's image data is RGBA, 4 bytes per pixel, loaded directly with no
                    // mipmaps. Apply uploads it to the GPU.
                    Texture2D texture = new Texture2D((int)avatarImage.Value.Width,
                        (int)avatarImage.Value.Height, TextureFormat.RGBA32, false);
                    texture.LoadRawTextureData(avatarImage.Value.Data);
                    texture.Apply();
                    replayAvatarCache[steamId] = texture;
                    // The image is only changed if it still points at this id, because the player
                    // followed may have changed while the request was running.
                    if (requestedTarget != null &&
                        replayAvatarTargets.TryGetValue(requestedTarget, out ulong targetSteamId) &&
                        targetSteamId == steamId)
                    {
                        requestedTarget.texture = texture;
                        requestedTarget.color = Color.white;
                    }
                });
            });
        }

        private void ClearReplayAvatars()
        {
            // Raising the generation makes completions of requests already in flight return
            // without touching the cache or the images. The cached textures are then destroyed
            // explicitly, since Unity does not free them on its own.
            replayAvatarGeneration++;
            replayAvatarRequests.Clear();
            replayAvatarTargets.Clear();
            foreach (Texture2D texture in replayAvatarCache.Values)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            replayAvatarCache.Clear();
        }

        private static string ReplayPrefabName(string name)
        {
            // Removes clone and replica suffixes, then keeps only letters and digits: "Big Drone
            // (Clone)" becomes "BigDrone", and null becomes "".
            name = (name ?? "").Replace("(Clone)", "").Replace("(Bloodlink replica)", "");
            return new string(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(name, char.IsLetterOrDigit)));
        }

        private void IndexReplayPrefabKeys()
        {
            // The index is built once per plugin lifetime. Later calls return at once, even if
            // more locators are added afterwards.
            if (replayPrefabIndexReady) return;
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator in
                UnityEngine.AddressableAssets.Addressables.ResourceLocators)
            {
                // Only string keys are considered. An address is kept if it starts with "Assets/",
                // ends in ".prefab" and has an "/Enemies/" folder. Several addresses can share one
                // normalized name, and duplicates are skipped.
                foreach (string address in System.Linq.Enumerable.OfType<string>(locator.Keys))
                {
                    if (!address.StartsWith("Assets/", StringComparison.Ordinal) ||
                        !address.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) ||
                        address.IndexOf("/Enemies/", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    string name = ReplayPrefabName(System.IO.Path.GetFileNameWithoutExtension(address));
                    if (!replayPrefabKeys.TryGetValue(name, out List<string> keys))
                    {
                        keys = new List<string>();
                        replayPrefabKeys[name] = keys;
                    }
                    if (!keys.Contains(address)) keys.Add(address);
                }
            }
            replayPrefabIndexReady = true;
        }

        /// <summary>
        /// Both the enemy type's enum name and the given name are normalized and looked up. Every
        /// address found under either is added to the set of assets the replay needs.
        /// </summary>
        private void RememberReplayEnemyAssets(EnemyType type, string name)
        {
            IndexReplayPrefabKeys();
            foreach (string candidate in new[]
            {
                ReplayPrefabName(type.ToString()),
                ReplayPrefabName(name)
            })
            {
                if (replayPrefabKeys.TryGetValue(candidate, out List<string> addresses))
                {
                    foreach (string address in addresses)
                        replayRequiredAssets.Add(address);
                }
            }
        }

        private string[] CaptureReplayAssetManifest()
        {
            // Ordinal sorting makes the manifest the same whatever order the set enumerates in.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                replayRequiredAssets, key => key, StringComparer.Ordinal));
        }

        private void BeginReplayResourceLoads()
        {
            // Previous handles are released first, so calling this again does not leak loads.
            ReleaseReplayResourceLoads();
            HashSet<string> addresses = new HashSet<string>(
                replayInfo.assets ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Format 8 and earlier recordings carry no usable manifest, so one is rebuilt from the
            // enemies in frame 0. replayRequiredAssets is borrowed as scratch space, and its
            // earlier contents are saved and put back so recording state is not changed.
            if (replayInfo.format < 9)
            {
                string[] currentAssets = System.Linq.Enumerable.ToArray(replayRequiredAssets);
                replayRequiredAssets.Clear();
                foreach (ReplayEnemy enemy in ReadReplayFrame(0).enemies ??
                    Array.Empty<ReplayEnemy>())
                    RememberReplayEnemyAssets((EnemyType)enemy.type, enemy.name);
                addresses.UnionWith(replayRequiredAssets);
                replayRequiredAssets.Clear();
                replayRequiredAssets.UnionWith(currentAssets);
            }
            // More than 256 addresses rejects the whole replay before any load starts.
            if (addresses.Count > 256)
                throw new InvalidDataException("Replay resource manifest exceeds its asset limit.");
            foreach (string address in addresses)
            {
                // Each address must start with "Assets/" and end in ".prefab". If one fails here,
                // handles started for earlier addresses stay in replayResourceLoads until
                // ReleaseReplayResourceLoads runs.
                if (string.IsNullOrEmpty(address) ||
                    !address.StartsWith("Assets/", StringComparison.Ordinal) ||
                    !address.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Replay contains an invalid native prefab address.");
                replayResourceLoads.Add(Addressables.LoadAssetAsync<GameObject>(address));
            }
        }

        /// <summary>
        /// Returns false while any load is still pending, and throws on the first finished load
        /// that failed or gave no object. An empty load list counts as ready.
        /// </summary>
        private bool ReplayResourcesAreReady()
        {
            foreach (AsyncOperationHandle<GameObject> load in replayResourceLoads)
            {
                if (!load.IsDone) return false;
                if (load.Status != AsyncOperationStatus.Succeeded || load.Result == null)
                    throw new InvalidOperationException("A recorded native resource could not be loaded: " +
                        load.OperationException?.Message);
            }
            return true;
        }

        private void ReleaseReplayResourceLoads()
        {
            foreach (AsyncOperationHandle<GameObject> load in replayResourceLoads)
            {
                // IsValid skips handles that were already released or never set.
                if (load.IsValid()) Addressables.Release(load);
            }
            replayResourceLoads.Clear();
        }

        private void EnsureReplayConfiguration()
        {
            // Binding runs only once. After the first call the entries are non-null and reused.
            if (replayRecordingEnabled != null) return;
            replayRecordingEnabled = Config.Bind("Replay", "RecordOnlineSessions", false,
                "Optional lightweight recording. Disabled by default to keep online gameplay independent of capture.");
            replayDetailedCapture = Config.Bind("Replay", "DetailedVisualCapture", false,
                "Experimental expensive particle/mesh capture. Keep disabled for normal play.");
            ConfigEntry<bool> nativeCameraMigrated = Config.Bind("Replay", "NativeCamera0149Applied", false,
                "Reset legacy auto-record options once when migrating to the native-camera viewer.");
            // Each migration flag runs once per config file. On first run both recording options
            // are forced off and the flag is set. Only the second block saves the file explicitly.
            if (!nativeCameraMigrated.Value)
            {
                replayRecordingEnabled.Value = false;
                replayDetailedCapture.Value = false;
                nativeCameraMigrated.Value = true;
            }
            ConfigEntry<bool> fixMigrated = Config.Bind("Replay", "PerformanceFix0127Applied", false,
                "One-time migration after the old recorder performance regression.");
            if (!fixMigrated.Value)
            {
                replayRecordingEnabled.Value = false;
                replayDetailedCapture.Value = false;
                fixMigrated.Value = true;
                Config.Save();
            }
        }

        private bool IsReplayCampaignScene(string scene)
        {
            // Empty names and the two named menu scenes are rejected outright. Otherwise only
            // names starting with "Level " in any case, such as "Level 0-1", count as campaign
            // scenes.
            if (string.IsNullOrEmpty(scene) || string.Equals(scene, "Main Menu", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(scene, "Bootstrap", StringComparison.OrdinalIgnoreCase)) return false;
            return scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase);
        }
    }
}
