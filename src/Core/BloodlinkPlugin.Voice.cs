/*
 * Runs voice chat and loads player avatars for the plugin. UpdateVoice is the per-frame driver. It
 * decides from push-to-talk or open-mic input whether to transmit, starts capture through either
 * the Windows microphone object or Steam voice recording, falls back between them, and drives
 * playback. Outgoing frames go through SendVoice, which splits them into numbered fragments sent
 * unreliably. ReceiveVoice checks incoming fragments, relays them when hosting, and either queues
 * raw PCM directly or reassembles and decodes the other formats into per-player VoiceSpeaker
 * objects. Flags such as voiceSpeaking, voiceBackend, voiceRecording, voiceOwnsRate and the
 * voiceFault fields are shared state that every start, stop and fallback path keeps consistent.
 */
using BepInEx;
using BepInEx.Configuration;
using Steamworks;
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Voice;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Fire-and-forget async loader that puts a player's Steam medium avatar on a RawImage.
    /// Textures are cached per Steam id in terminalAvatars, so each id is downloaded and built only
    /// once. Exceptions are logged as warnings rather than escaping the async void.
    /// </summary>
    internal async void LoadWorldAvatar(uint player, RawImage target)
    {
        if (!SteamClient.IsValid || target == null || !terminalSteamIds.TryGetValue(player, out ulong steamId) || steamId == 0UL)
            return;
        try
        {
            if (terminalAvatars.TryGetValue(steamId, out Texture2D avatar))
            {
                target.texture = avatar;
                target.color = Color.white;
                return;
            }
            // Captured before the await so that a result arriving after terminalProfileGeneration
            // has changed is thrown away instead of being shown.
            int generation = terminalProfileGeneration;
            Steamworks.Data.Image? image = await SteamFriends.GetMediumAvatarAsync((SteamId)steamId);
            // After the await, the target may have been destroyed (Unity's == null covers this),
            // the profile generation may have moved on, or the connection may have dropped. In any
            // of these cases the image is discarded.
            if (!image.HasValue || target == null || generation != terminalProfileGeneration || !network.IsConnected)
                return;
            // The cache is checked again because another call for the same Steam id may have
            // filled it while this one was awaiting.
            if (!terminalAvatars.TryGetValue(steamId, out avatar))
            {
                // The Steam image bytes are loaded as raw RGBA32 with no mipmaps, and Apply
                // uploads them to the GPU before the texture is cached.
                avatar = new Texture2D((int)image.Value.Width, (int)image.Value.Height, TextureFormat.RGBA32, false);
                avatar.LoadRawTextureData(image.Value.Data);
                avatar.Apply();
                terminalAvatars[steamId] = avatar;
            }
            target.texture = avatar;
            target.color = Color.white;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("World avatar: " + ex.Message);
        }
    }

    /// <summary>
    /// Binds the Voice config entries. This must run before UpdateVoice, which reads
    /// voiceEnabled.Value and voiceMicrophone.Value without null checks.
    /// </summary>
    private void InitializeVoice()
    {
        voiceEnabled = Config.Bind("Voice", "Enabled", true, "Enable voice chat playback and transmission. Turn off to stop open-microphone capture as well.");
        voiceOpenMicrophone = Config.Bind("Voice", "OpenMicrophone", false, "Transmit without holding a key while connected, voice enabled and the game focused. Includes menus and chat. False uses PushToTalkKey.");
        voiceMicrophone = Config.Bind("Voice", "Microphone", "@default", "@default: Windows default, @steam: Steam-selected input, or an exact microphone device name.");
        voiceKey = Config.Bind("Voice", "PushToTalkKey", KeyCode.V, "Hold to speak. The key is read through both the legacy Input API and the Input System.");
        voiceOutputDevice = Config.Bind("Voice", "OutputDevice", "@default", "Windows playback endpoint used for incoming voice. Selecting a named endpoint changes the Windows default output and therefore all game audio.");
        voiceOutputName = Config.Bind("Voice", "OutputDeviceName", "WINDOWS DEFAULT", "Friendly name shown for the selected incoming-voice playback endpoint.");
        // The config range keeps the value between 0 and 2. UpdateVoicePlayback still re-clamps it
        // and replaces NaN or infinity with 1.
        voiceVolume = Config.Bind("Voice", "Volume", 1f, new ConfigDescription("Incoming voice volume from 0 to 2.", new AcceptableValueRange<float>(0f, 2f)));
        voiceProximity = Config.Bind("Voice", "Proximity", true, "Spatial voices with distance attenuation and environmental effects.");
    }

    /// <summary>
    /// True when any water the local player touches is active and reports the player under water.
    /// The result sets outgoing flag bit 1 and the listener side of playback effects.
    /// </summary>
    private bool LocalVoiceUnderwater()
    {
        if (localPlayer == null)
            return false;
        foreach (Water water in localPlayer.touchingWaters)
        {
            if (water != null && water.isActiveAndEnabled && water.isPlayerUnderWater)
                return true;
        }
        return false;
    }

    /// <summary>
    /// LegacyInputWorks is static and shared by all three legacy helpers. The first exception from
    /// the legacy Input API, as thrown when a project uses only the Input System, disables legacy
    /// reads for the rest of the session.
    /// </summary>
    private static bool LegacyKeyHeld(KeyCode key)
    {
        if (!LegacyInputWorks || key == KeyCode.None)
            return false;
        try
        {
            return Input.GetKey(key);
        }
        catch
        {
            LegacyInputWorks = false;
            return false;
        }
    }

    private static bool LegacyKeyDown(KeyCode key)
    {
        if (!LegacyInputWorks || key == KeyCode.None)
            return false;
        try
        {
            return Input.GetKeyDown(key);
        }
        catch
        {
            LegacyInputWorks = false;
            return false;
        }
    }

    private static bool LegacyAnyKeyDown()
    {
        if (!LegacyInputWorks)
            return false;
        try
        {
            return Input.anyKeyDown;
        }
        catch
        {
            LegacyInputWorks = false;
            return false;
        }
    }

    /// <summary>
    /// Maps a legacy KeyCode to an Input System Key. It tries a direct name match first (KeyCode.V
    /// parses to Key.V), then numeric ranges, then a table for names that differ. Returns false
    /// with Key.None for anything unmapped.
    /// </summary>
    private static bool TryInputSystemKey(KeyCode code, out Key key)
    {
        key = Key.None;
        try
        {
            if (Enum.TryParse(code.ToString(), out key) && key != Key.None)
                return true;
            // Input System digits run Digit1 to Digit9 and then Digit0, so Alpha0 is
            // special-cased. For example, Alpha3 maps to Digit1 + 2, which is Digit3.
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9)
            {
                key = code == KeyCode.Alpha0 ? Key.Digit0 : Key.Digit1 + (code - KeyCode.Alpha1);
                return true;
            }
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            {
                // Numpad keys are contiguous in both enums, so Keypad7 maps to Numpad0 + 7, which
                // is Numpad7.
                key = Key.Numpad0 + (code - KeyCode.Keypad0);
                return true;
            }
            switch (code)
            {
                case KeyCode.Return:
                    key = Key.Enter;
                    return true;
                case KeyCode.LeftControl:
                    key = Key.LeftCtrl;
                    return true;
                case KeyCode.RightControl:
                    key = Key.RightCtrl;
                    return true;
                case KeyCode.LeftShift:
                    key = Key.LeftShift;
                    return true;
                case KeyCode.RightShift:
                    key = Key.RightShift;
                    return true;
                case KeyCode.LeftAlt:
                    key = Key.LeftAlt;
                    return true;
                case KeyCode.RightAlt:
                    key = Key.RightAlt;
                    return true;
                case KeyCode.UpArrow:
                    key = Key.UpArrow;
                    return true;
                case KeyCode.DownArrow:
                    key = Key.DownArrow;
                    return true;
                case KeyCode.LeftArrow:
                    key = Key.LeftArrow;
                    return true;
                case KeyCode.RightArrow:
                    key = Key.RightArrow;
                    return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// A key counts as held if either input path reports it. The legacy API is asked first and the
    /// Input System only when that returns false.
    /// </summary>
    private static bool VoiceKeyHeld(KeyCode code)
    {
        if (LegacyKeyHeld(code))
            return true;
        try
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && TryInputSystemKey(code, out Key key))
            {
                KeyControl control = keyboard[key];
                return control != null && control.isPressed;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Edge-triggered version of VoiceKeyHeld. It is true only on the frame the key went down,
    /// which the rebinding scan in UpdateVoice relies on.
    /// </summary>
    private static bool VoiceKeyDown(KeyCode code)
    {
        if (LegacyKeyDown(code))
            return true;
        try
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && TryInputSystemKey(code, out Key key))
            {
                KeyControl control = keyboard[key];
                return control != null && control.wasPressedThisFrame;
            }
        }
        catch
        {
        }
        return false;
    }

    private static bool VoiceAnyKeyDown()
    {
        if (LegacyAnyKeyDown())
            return true;
        try
        {
            return Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Level shown for the microphone. It comes from the monitor while not transmitting and the
    /// monitor is running, and from the capture object otherwise.
    /// </summary>
    private float VoiceInputLevel => !voiceSpeaking && voiceMonitorActive ? microphoneMonitor.Level : microphoneCapture.Level;

    internal float GetVoicePlayerVolume(uint playerId)
    {
        return voicePlayerVolumes.TryGetValue(playerId, out float volume) ? volume : 1f;
    }

    /// <summary>
    /// Player id 0 is ignored. NaN or infinity becomes 1, and the result is clamped to 0–2, so 3.5
    /// is stored as 2.
    /// </summary>
    internal void SetVoicePlayerVolume(uint playerId, float volume)
    {
        if (playerId == 0u)
            return;
        voicePlayerVolumes[playerId] = Mathf.Clamp(float.IsNaN(volume) || float.IsInfinity(volume) ? 1f : volume, 0f, 2f);
    }

    /// <summary>
    /// A player counts as speaking for 0.6 s after their last audio. The LastAudio &gt; 0 test
    /// excludes speakers that never received any audio.
    /// </summary>
    internal bool IsVoicePlayerSpeaking(uint playerId)
    {
        return voiceSpeakers.TryGetValue(playerId, out VoiceSpeaker speaker) && speaker != null && speaker.LastAudio > 0f && Time.unscaledTime - speaker.LastAudio < 0.6f;
    }

    internal bool IsLocalVoiceSpeaking => voiceSpeaking;

    internal bool IsLocalVoiceEnabled => voiceEnabled != null && voiceEnabled.Value;

    private void StopVoiceMonitor()
    {
        microphoneMonitor.Dispose();
        voiceMonitorActive = false;
        voiceMonitorUntil = 0f;
    }

    /// <summary>
    /// Opens an 8-second window in which UpdateVoiceMonitor may run the monitor; the device itself
    /// opens on the next update. An active transmission is ended first, through the same release
    /// path as letting go of the key.
    /// </summary>
    private void StartVoiceMonitor()
    {
        StopVoiceMonitor();
        if (voiceSpeaking)
        {
            voiceSpeaking = false;
            try
            {
                StopVoiceCaptureForRelease();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Voice: menu capture stop failed: " + ex.Message);
            }
        }
        voiceMonitorUntil = Time.unscaledTime + 8f;
        voiceMonitorError = "";
    }

    /// <summary>
    /// Keeps the monitor running only while not transmitting, while the panel is shown, while the
    /// window has not expired, and while a Windows microphone is selected. Otherwise it stops the
    /// monitor if it is active.
    /// </summary>
    private void UpdateVoiceMonitor()
    {
        if (voiceSpeaking)
        {
            if (voiceMonitorActive)
                StopVoiceMonitor();
            return;
        }
        if (!showPanel || Time.unscaledTime >= voiceMonitorUntil)
        {
            if (voiceMonitorActive)
                StopVoiceMonitor();
            return;
        }
        string selected = voiceMicrophone.Value;
        if (selected == "@steam")
        {
            if (voiceMonitorActive)
                StopVoiceMonitor();
            return;
        }
        if (!voiceMonitorActive)
        {
            try
            {
                // The monitor is opened lazily on the first eligible frame. On failure, the
                // message is kept in voiceMonitorError and the monitor is torn down.
                microphoneMonitor.Start(selected);
                voiceMonitorActive = true;
                voiceMonitorError = "";
            }
            catch (Exception ex)
            {
                voiceMonitorError = ex.Message;
                StopVoiceMonitor();
                return;
            }
        }
        try
        {
            // Polling with a null callback only updates the monitor's level; nothing is sent.
            microphoneMonitor.Poll(null);
        }
        catch (Exception ex)
        {
            voiceMonitorError = ex.Message;
            StopVoiceMonitor();
        }
    }

    /// <summary>
    /// The first call records Steam's current sample rate and then sets VoiceSampleRate.
    /// voiceOwnsRate tells StopVoiceBackend to restore the recorded rate. A recorded rate outside
    /// 11025–48000, such as 8000, is stored as 48000. Later calls only re-apply VoiceSampleRate if
    /// something changed it.
    /// </summary>
    private void EnsureSteamVoiceRate()
    {
        if (!SteamClient.IsValid)
            return;
        uint rate = SteamUser.SampleRate;
        if (!voiceOwnsRate)
        {
            previousVoiceRate = rate >= 11025u && rate <= 48000u ? rate : 48000u;
            SteamUser.SampleRate = (uint)VoiceSampleRate;
            voiceOwnsRate = true;
            return;
        }
        if (rate != (uint)VoiceSampleRate)
            SteamUser.SampleRate = (uint)VoiceSampleRate;
    }

    /// <summary>
    /// Per-frame voice driver. Order matters: rebinding and the monitor are handled before any
    /// early return, then the connection, Steam and fault checks run, then transmit edges are
    /// handled, and playback is updated last.
    /// </summary>
    private void UpdateVoice()
    {
        if (voiceRebinding && VoiceAnyKeyDown())
        {
            // The scan covers only codes from Backspace up to, but not including, Mouse0, so mouse
            // buttons are never bound. Escape or Return end rebinding without changing the key.
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
            {
                if (keyCode >= KeyCode.Backspace && keyCode < KeyCode.Mouse0 && VoiceKeyDown(keyCode))
                {
                    if (keyCode != KeyCode.Escape && keyCode != KeyCode.Return)
                        voiceKey.Value = keyCode;
                    voiceRebinding = false;
                    break;
                }
            }
        }
        UpdateVoiceMonitor();
        try
        {
            // ResetVoice runs on every frame that is disconnected or has voice disabled.
            if (!network.IsConnected || !voiceEnabled.Value)
            {
                ResetVoice();
                return;
            }
            if (!SteamClient.IsValid)
            {
                // voiceFaultLogged holds the last logged fault, so this warning is written once
                // rather than every frame.
                if (voiceFaultLogged != "steam")
                {
                    voiceFaultLogged = "steam";
                    Logger.LogWarning("Voice chat is unavailable because Steam is not initialized; network voice cannot start.");
                }
                ResetVoice();
                return;
            }
            // During the 5-second cool-down set by FailVoice, only playback runs. After it, the
            // flag clears and capture restarts through the normal transmit path below.
            if (voiceFault)
            {
                if (Time.unscaledTime < voiceFaultRetryAt)
                {
                    UpdateVoicePlayback();
                    return;
                }
                voiceFault = false;
            }
            // A host with no other players stops capture and returns, so playback is not updated
            // either.
            if (network.IsHost && network.Players.Count <= 1)
            {
                if (voiceRecording || voiceSpeaking || voiceBackend != VoiceBackend.None)
                    StopVoiceCapture();
                return;
            }
            // A named device is checked against Microphone.devices once per distinct value. The
            // special values clear the cache so that choosing the same name again is re-checked. A
            // missing device rewrites the config to @default.
            string selected = voiceMicrophone.Value;
            if (selected == "@default" || selected == "@steam")
            {
                lastValidatedVoiceMicrophone = null;
            }
            else if (lastValidatedVoiceMicrophone != selected)
            {
                string[] devices = Microphone.devices;
                lastValidatedVoiceMicrophone = selected;
                if (Array.IndexOf(devices, selected) < 0)
                {
                    Logger.LogWarning("Voice microphone '" + selected + "' is unavailable; using the Windows default. Available: " + (devices.Length == 0 ? "(none)" : string.Join(", ", devices)));
                    voiceMicrophone.Value = "@default";
                    selected = "@default";
                }
            }
            // Open mic still requires focus and no rebinding, but it ignores chat typing and the
            // loading overlay. Push-to-talk is blocked by both.
            bool transmit = !voiceRebinding && !chatRebinding && Application.isFocused && (voiceOpenMicrophone.Value || !chatTyping && !loadingOverlayInputActive && VoiceKeyHeld(voiceKey.Value));
            // On the rising edge, voiceLastSentAt is reset to 0 so that the stall check below
            // measures from the start of speaking until the first frame is sent.
            if (transmit && !voiceSpeaking)
            {
                voiceSpeaking = true;
                voiceSpeakStartedAt = Time.unscaledTime;
                voiceLastSentAt = 0f;
                voiceActiveDevice = "";
                Logger.LogInfo("Voice: capture started (selected=" + selected + ").");
            }
            if (transmit)
            {
                // A backend is started on the first transmitting frame. When it comes up as
                // Windows, the branch below polls it in the same frame.
                if (voiceBackend == VoiceBackend.None)
                    StartVoiceBackend(selected);
                if (voiceBackend == VoiceBackend.Windows)
                {
                    // If the Windows capture has gone inactive, it is restarted through the full
                    // fallback chain instead of being polled.
                    if (!microphoneCapture.Active)
                    {
                        StartVoiceBackend(selected);
                    }
                    else
                    {
                        try
                        {
                            microphoneCapture.Poll(SendVoicePcm);
                        }
                        catch (Exception ex)
                        {
                            FallbackVoice(ex.Message);
                            UpdateVoicePlayback();
                            return;
                        }
                        // Stall check: if nothing has been sent for more than 2.5 s, the backend
                        // falls back. For example, if speaking starts at t=10 and no frame is sent
                        // by t=12.5, FallbackVoice runs.
                        float lastActivity = voiceLastSentAt > 0f ? voiceLastSentAt : voiceSpeakStartedAt;
                        if (Time.unscaledTime - lastActivity > 2.5f)
                            FallbackVoice("the Windows microphone stopped producing samples");
                    }
                }
                else if (voiceBackend == VoiceBackend.Steam)
                {
                    DrainSteamVoice();
                }
            }
            // On the falling edge, the remaining audio is flushed and capture stops. The log line
            // reports how long capture ran and the total sent and received frame counts.
            if (!transmit && voiceSpeaking)
            {
                voiceSpeaking = false;
                StopVoiceCaptureForRelease();
                Logger.LogInfo("Voice: capture stopped after " + Mathf.Max(0f, Time.unscaledTime - voiceSpeakStartedAt).ToString("0.0") + " s; sent=" + voiceSentFrames + ", received=" + voiceReceivedFrames + ".");
            }
            UpdateVoicePlayback();
        }
        catch (Exception ex)
        {
            // Any unexpected exception in the update puts voice into the 5-second fault cool-down.
            FailVoice(ex.Message);
        }
    }

    /// <summary>
    /// Stops the monitor and any current backend before opening a new one. Steam input falls back
    /// to the Windows default. A Windows device goes through StartWindowsWithFallback, which can
    /// end on Steam.
    /// </summary>
    private void StartVoiceBackend(string selected)
    {
        StopVoiceMonitor();
        StopVoiceBackend();
        if (selected == "@steam")
        {
            try
            {
                StartSteamVoice();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Voice: Steam voice failed (" + ex.Message + "); trying the Windows default input.");
                StartWindowsWithFallback("@default", ex.Message);
            }
            return;
        }
        StartWindowsWithFallback(selected, "the selected microphone could not start");
    }

    /// <summary>
    /// Start may throw. voiceBackend and voiceActiveDevice are set only after it succeeds, so a
    /// failure leaves the backend as it was.
    /// </summary>
    private void StartWindowsVoice(string device)
    {
        microphoneCapture.Start(device);
        voiceBackend = VoiceBackend.Windows;
        voiceActiveDevice = device;
        Logger.LogInfo("Voice: Windows capture started with '" + (microphoneCapture.Device ?? "(default)") + "' at " + microphoneCapture.Frequency + " Hz, " + microphoneCapture.Channels + " channel(s).");
    }

    /// <summary>
    /// The sample rate is set before recording starts. voiceRecording stops VoiceRecord from being
    /// switched on twice.
    /// </summary>
    private void StartSteamVoice()
    {
        EnsureSteamVoiceRate();
        if (!voiceRecording)
        {
            SteamUser.VoiceRecord = true;
            voiceRecording = true;
        }
        voiceBackend = VoiceBackend.Steam;
        voiceActiveDevice = "@steam";
        Logger.LogInfo("Voice: Steam capture started (Steam-selected input).");
    }

    /// <summary>
    /// Fallback chain: the requested device, then the Windows default if that was not already
    /// tried, then Steam voice, and finally FailVoice. Returns false only when every step throws.
    /// </summary>
    private bool StartWindowsWithFallback(string device, string reason)
    {
        try
        {
            StartWindowsVoice(device);
            if (device != "@default")
                Logger.LogWarning("Voice: using the Windows default input after " + reason + ".");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voice: Windows capture failed for '" + device + "': " + ex.Message);
            if (device != "@default")
            {
                try
                {
                    StartWindowsVoice("@default");
                    Logger.LogWarning("Voice: switched to the Windows default input after " + ex.Message + ".");
                    return true;
                }
                catch (Exception defaultEx)
                {
                    Logger.LogWarning("Voice: Windows default capture also failed: " + defaultEx.Message);
                }
            }
        }
        try
        {
            StartSteamVoice();
            Logger.LogWarning("Voice: switched to Steam voice input after " + reason + ".");
            return true;
        }
        catch (Exception ex)
        {
            FailVoice(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Handles a failure while capture is running. Backend and device are saved before
    /// StopVoiceBackend resets them. A Windows backend tries the default input and then Steam, with
    /// reason replaced by each newer exception. A Steam backend goes straight to FailVoice.
    /// </summary>
    private void FallbackVoice(string reason)
    {
        VoiceBackend backend = voiceBackend;
        string device = voiceActiveDevice;
        StopVoiceBackend();
        if (backend == VoiceBackend.Windows)
        {
            if (device != "@default")
            {
                try
                {
                    StartWindowsVoice("@default");
                    Logger.LogWarning("Voice: switched to the Windows default input after " + reason + ".");
                    return;
                }
                catch (Exception ex)
                {
                    reason = ex.Message;
                }
            }
            try
            {
                StartSteamVoice();
                Logger.LogWarning("Voice: switched to Steam voice input after " + reason + ".");
                return;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
        }
        FailVoice(reason);
    }

    /// <summary>
    /// Enters a 5-second fault cool-down and stops capture. The error log and the chat message,
    /// given in two languages, appear only when the message differs from the last one logged, so
    /// the same failure repeating on every retry is reported once.
    /// </summary>
    private void FailVoice(string message)
    {
        voiceFault = true;
        voiceFaultMessage = message;
        voiceFaultRetryAt = Time.unscaledTime + 5f;
        try
        {
            StopVoiceCapture();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voice capture cleanup: " + ex.Message);
        }
        if (voiceFaultMessage != voiceFaultLogged)
        {
            voiceFaultLogged = voiceFaultMessage;
            Logger.LogError("Voice input failed: " + message + " Retrying in 5 seconds.");
            AddSystemChat("voice-input-error", "Microphone error: " + message + " Select an input in OPTIONS > MICROPHONE.", "Erro no microfone: " + message + " Selecione uma entrada em OPTIONS > MICROPHONE.", 8f);
        }
    }

    /// <summary>
    /// Effects are ticked every frame, but positions and environment are recomputed at most every
    /// 0.2 s. Without a local player, the listener sits at the origin.
    /// </summary>
    private void UpdateVoicePlayback()
    {
        foreach (VoiceSpeaker speaker in voiceSpeakers.Values)
            speaker.TickEffects(Time.unscaledDeltaTime);
        if (Time.unscaledTime < nextVoiceEnvironment)
            return;
        nextVoiceEnvironment = Time.unscaledTime + 0.2f;
        Vector3 listener = localPlayer != null && localPlayer.cc != null ? localPlayer.cc.transform.position : Vector3.zero;
        bool underwater = LocalVoiceUnderwater();
        float volume = float.IsNaN(voiceVolume.Value) || float.IsInfinity(voiceVolume.Value) ? 1f : Mathf.Clamp(voiceVolume.Value, 0f, 2f);
        foreach (KeyValuePair<uint, VoiceSpeaker> entry in voiceSpeakers)
        {
            // A speaker with no audio for over 0.6 s is cleared and skipped.
            if (Time.unscaledTime - entry.Value.LastAudio > 0.6f)
            {
                entry.Value.Clear();
                continue;
            }
            float playerVolume = GetVoicePlayerVolume(entry.Key);
            // Until scene snapshots are synced and the player has a snapshot, playback is
            // non-spatial. Otherwise the voice source is placed one unit above the player's
            // snapshot position.
            if (!network.SceneSnapshotSyncReady || !network.Players.TryGetValue(entry.Key, out PlayerSnapshot snapshot))
                entry.Value.Fallback(volume * playerVolume, underwater);
            else
                entry.Value.Environment(snapshot.Position + Vector3.up, listener, underwater, volume * playerVolume, voiceProximity.Value);
        }
    }

    /// <summary>
    /// Callback for the Windows capture; marks the frame as raw PCM (flag 4).
    /// </summary>
    private void SendVoicePcm(byte[] bytes, int count)
    {
        SendVoice(bytes, count, false, true);
    }

    /// <summary>
    /// Splits one encoded frame into fragments that share a sequence number. Frames that are empty,
    /// null, or larger than MaxCompressed are dropped without using a sequence number.
    /// </summary>
    private void SendVoice(byte[] bytes, int count, bool adpcm = false, bool pcm = false)
    {
        if (bytes == null || count <= 0 || count > VoiceCodec.MaxCompressed)
            return;
        // Sequence 0 is skipped on wrap because receivers treat 0 as "none yet" in their
        // LastPlayed and Sequence checks.
        if (++voiceSequence == 0u)
            voiceSequence = 1u;
        // Ceiling division: count = 2 × Chunk + 1 gives 3 parts, the last holding 1 byte.
        int parts = (count + VoiceCodec.Chunk - 1) / VoiceCodec.Chunk;
        // Flag bits: 1 means the local player is underwater, 4 means raw PCM, and 2 means ADPCM.
        // Frames with neither 2 nor 4 are Steam-compressed.
        byte flags = (byte)((LocalVoiceUnderwater() ? 1 : 0) | (pcm ? 4 : adpcm ? 2 : 0));
        for (int part = 0; part < parts; part++)
        {
            byte[] data = new byte[Math.Min(VoiceCodec.Chunk, count - part * VoiceCodec.Chunk)];
            Buffer.BlockCopy(bytes, part * VoiceCodec.Chunk, data, 0, data.Length);
            byte[] payload = VoiceCodec.Encode(new VoiceFragment
            {
                Player = network.LocalPlayerId,
                Sequence = voiceSequence,
                Flags = flags,
                Part = (byte)part,
                Parts = (byte)parts,
                Total = (ushort)count,
                Data = data
            });
            // The host broadcasts directly. A client sends to the host, whose ReceiveVoice relays
            // the fragment to the others.
            if (network.IsHost)
                network.BroadcastUnreliable(MessageType.Voice, payload);
            else
                network.SendUnreliableToHost(MessageType.Voice, payload);
        }
        voiceSentFrames++;
        voiceLastSentAt = Time.unscaledTime;
        if (voiceSentFrames == 1)
            Logger.LogInfo("Voice: first outgoing frame sent (adpcm=" + adpcm + ", bytes=" + count + ", parts=" + parts + ").");
    }

    /// <summary>
    /// Reads at most 8 Steam voice chunks per call into the reused voiceCapture stream, which is
    /// reset before each read. GetBuffer exposes the stream's own array, of which only the first
    /// length bytes are sent.
    /// </summary>
    private void DrainSteamVoice()
    {
        for (int i = 0; i < 8 && SteamUser.HasVoiceData; i++)
        {
            voiceCapture.Position = 0L;
            voiceCapture.SetLength(0L);
            int length = SteamUser.ReadVoiceData(voiceCapture);
            if (length <= 0)
                break;
            if (length > VoiceCodec.MaxCompressed)
                Logger.LogWarning("Voice: Steam voice chunk exceeded the protocol limit (" + length + " bytes); drained and discarded.");
            else
                SendVoice(voiceCapture.GetBuffer(), length, false, false);
        }
    }

    private void ReceiveVoice(uint sender, byte[] payload)
    {
        // Payloads longer than 13 + Chunk bytes, and senders rejected by the per-sender rate
        // limiter, are dropped before any decoding.
        if (!network.IsConnected || payload == null || payload.Length > 13 + VoiceCodec.Chunk || !voiceRate.TryAccept(sender, Time.unscaledTime))
            return;
        VoiceFragment fragment;
        try
        {
            fragment = VoiceCodec.Decode(payload);
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Voice: discarded invalid fragment: " + ex.Message);
            return;
        }
        // The host accepts only known players whose fragment carries their own id, and relays them
        // before the local checks. Clients accept only fragments from sender 1 about a known
        // player.
        if (network.IsHost)
        {
            if (!network.Players.ContainsKey(sender) || fragment.Player != sender)
                return;
            network.BroadcastUnreliable(MessageType.Voice, payload);
        }
        else if (sender != 1u || !network.Players.ContainsKey(fragment.Player))
        {
            return;
        }
        // The relay above has already happened, so a host still forwards voice while its own voice
        // is disabled.
        if (!voiceEnabled.Value || fragment.Player == network.LocalPlayerId)
            return;
        // Raw PCM skips reassembly. It must be a single 960-byte fragment and is queued by
        // sequence. New speakers are capped at 16.
        if ((fragment.Flags & 4) != 0)
        {
            if (fragment.Parts != 1 || fragment.Total != 960 || fragment.Data.Length != 960)
                return;
            if (!voiceSpeakers.TryGetValue(fragment.Player, out VoiceSpeaker pcmSpeaker))
            {
                if (voiceSpeakers.Count >= 16)
                    return;
                voiceSpeakers.Add(fragment.Player, pcmSpeaker = new VoiceSpeaker(fragment.Player));
            }
            pcmSpeaker.Underwater = (fragment.Flags & 1) != 0;
            pcmSpeaker.QueuePcm(fragment.Sequence, fragment.Data);
            voiceReceivedFrames++;
            return;
        }
        // Reassembly state is kept per player, with at most 16 players tracked.
        if (!voiceAssembly.TryGetValue(fragment.Player, out VoiceAssembly assembly))
        {
            if (voiceAssembly.Count >= 16)
                return;
            voiceAssembly.Add(fragment.Player, assembly = new VoiceAssembly());
        }
        // Signed differences keep ordering correct across wrap. If LastPlayed is 4294967295 and
        // the next sequence is 1, then 1 − 4294967295 is 2 as an int, so the fragment is accepted.
        if (assembly.LastPlayed != 0u && (int)(fragment.Sequence - assembly.LastPlayed) <= 0)
            return;
        // A newer sequence abandons any incomplete frame and starts a new buffer sized to Total.
        // Fragments from older sequences are ignored.
        if (assembly.Sequence != fragment.Sequence)
        {
            if (assembly.Sequence != 0u && (int)(fragment.Sequence - assembly.Sequence) < 0)
                return;
            assembly.Sequence = fragment.Sequence;
            assembly.Parts = fragment.Parts;
            assembly.Flags = fragment.Flags;
            assembly.Data = new byte[fragment.Total];
            assembly.Seen = 0u;
            assembly.Started = Time.unscaledTime;
        }
        // Fragments whose size, part count or flags disagree with the frame being assembled are
        // dropped. So is any fragment arriving more than 0.35 s after the frame started, so that
        // frame can never complete.
        if (assembly.Data.Length != fragment.Total || assembly.Parts != fragment.Parts || assembly.Flags != fragment.Flags || Time.unscaledTime - assembly.Started > 0.35f)
            return;
        // Seen is a bitmask of received parts, and duplicates are ignored. The frame is complete
        // when the mask equals (1 << Parts) − 1; for Parts = 3 that is 0b111, which is 7.
        uint bit = 1u << fragment.Part;
        if ((assembly.Seen & bit) != 0u)
            return;
        Buffer.BlockCopy(fragment.Data, 0, assembly.Data, fragment.Part * VoiceCodec.Chunk, fragment.Data.Length);
        assembly.Seen |= bit;
        if ((int)assembly.Seen != (1 << assembly.Parts) - 1)
            return;
        // LastPlayed advances before decoding, so a frame that fails to decode is not retried.
        uint previous = assembly.LastPlayed;
        assembly.LastPlayed = assembly.Sequence;
        try
        {
            // Steam-compressed frames need a valid Steam client and the shared sample rate before
            // DecompressVoice.
            if ((assembly.Flags & 6) == 0)
            {
                if (!SteamClient.IsValid)
                    return;
                EnsureSteamVoiceRate();
            }
            voiceDecoded.Position = 0L;
            voiceDecoded.SetLength(0L);
            bool rawPcm = (assembly.Flags & 4) != 0;
            if (rawPcm && assembly.Data.Length != 960)
                return;
            int decoded;
            if (rawPcm)
            {
                voiceDecoded.Write(assembly.Data, 0, assembly.Data.Length);
                decoded = assembly.Data.Length;
            }
            else
            {
                decoded = (assembly.Flags & 2) != 0 ? VoiceAdpcm.Decode(assembly.Data, voiceDecoded) : SteamUser.DecompressVoice(assembly.Data, voiceDecoded);
            }
            // The decoded length must be positive, at most 48000, within the stream, and even.
            if (decoded <= 0 || decoded > 48000 || decoded > voiceDecoded.Length || decoded % 2 != 0)
                return;
            if (!voiceSpeakers.TryGetValue(fragment.Player, out VoiceSpeaker speaker))
                voiceSpeakers.Add(fragment.Player, speaker = new VoiceSpeaker(fragment.Player));
            speaker.Underwater = (assembly.Flags & 1) != 0;
            // For raw PCM, when 1–3 frames were skipped, a gap of 480 per missing frame is passed
            // to Push. For example, a step of 3 gives a gap of 960. Larger jumps get no gap.
            int gap = 0;
            uint step = assembly.Sequence - previous;
            if (rawPcm && previous != 0u && step > 1u && step <= 4u)
                gap = ((int)step - 1) * 480;
            speaker.Push(voiceDecoded.GetBuffer(), decoded, gap);
            voiceReceivedFrames++;
            // The receive log is throttled to once every 5 s across all players.
            if (Time.unscaledTime - voiceLastReceiveLogAt > 5f)
            {
                voiceLastReceiveLogAt = Time.unscaledTime;
                Logger.LogInfo("Voice: receiving player " + fragment.Player + " (adpcm=" + ((assembly.Flags & 2) != 0) + ", decoded=" + decoded + " bytes).");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Discarded invalid voice frame: " + ex.Message);
        }
    }

    /// <summary>
    /// Drops all per-player voice state, including the custom volume, and disposes the speaker.
    /// </summary>
    private void ForgetVoice(uint id)
    {
        if (voiceSpeakers.TryGetValue(id, out VoiceSpeaker speaker))
        {
            speaker.Dispose();
            voiceSpeakers.Remove(id);
        }
        voiceAssembly.Remove(id);
        voiceRate.Remove(id);
        voicePlayerVolumes.Remove(id);
    }

    /// <summary>
    /// Each cleanup step is isolated so that one failure does not skip the others. The finally
    /// blocks clear voiceRecording and voiceOwnsRate even when a Steam call throws. The old rate is
    /// restored only if it was recorded and is in range.
    /// </summary>
    private void StopVoiceBackend()
    {
        try
        {
            microphoneCapture.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voice: Windows capture cleanup failed: " + ex.Message);
        }
        try
        {
            if (voiceRecording && SteamClient.IsValid)
                SteamUser.VoiceRecord = false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voice: Steam capture cleanup failed: " + ex.Message);
        }
        finally
        {
            voiceRecording = false;
        }
        try
        {
            if (voiceOwnsRate && SteamClient.IsValid && previousVoiceRate >= 11025u && previousVoiceRate <= 48000u)
                SteamUser.SampleRate = previousVoiceRate;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voice: sample-rate restore failed: " + ex.Message);
        }
        finally
        {
            voiceOwnsRate = false;
        }
        voiceBackend = VoiceBackend.None;
    }

    /// <summary>
    /// Stop used when transmission ends normally. Buffered Windows samples are flushed and sent
    /// first. Steam data still queued is drained after recording stops, so the tail is sent. If the
    /// panel is open, the monitor window is reopened for 8 s.
    /// </summary>
    private void StopVoiceCaptureForRelease()
    {
        VoiceBackend backend = voiceBackend;
        string device = voiceActiveDevice;
        if (backend == VoiceBackend.Windows && microphoneCapture.Active)
        {
            try
            {
                microphoneCapture.Flush(SendVoicePcm);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Voice: final microphone read failed: " + ex.Message);
            }
        }
        StopVoiceBackend();
        if (backend == VoiceBackend.Steam || device == "@steam")
        {
            try
            {
                DrainSteamVoice();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Voice: final Steam read failed: " + ex.Message);
            }
        }
        if (showPanel)
            voiceMonitorUntil = Time.unscaledTime + 8f;
    }

    /// <summary>
    /// Immediate stop with no flush or drain, used for faults, for a host alone, and for cleanup.
    /// </summary>
    private void StopVoiceCapture()
    {
        voiceSpeaking = false;
        StopVoiceBackend();
    }
}
