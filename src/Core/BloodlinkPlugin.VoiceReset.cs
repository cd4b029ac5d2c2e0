/*
 * Tears down voice chat by stopping any active backend, disposing remote speakers and clearing
 * buffered voice data. Per-player volumes, fault status, counters and the output-device override
 * are kept while the network is connected, and reset only after disconnect.
 */
using BepInEx;
using System;
using ULTRAKILL.Bloodlink.Voice;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    #region Voice state
    private void ResetVoice()
    {
        // Any one of these flags is enough to trigger a stop, and a failure is only logged so the
        // rest of the cleanup still runs.
        if (voiceRecording || voiceOwnsRate || microphoneCapture.Active || voiceBackend != VoiceBackend.None)
        {
            try
            {
                StopVoiceBackend();
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Voice cleanup: {exception.Message}");
            }
        }

        voiceSpeaking = false;

        foreach (VoiceSpeaker speaker in voiceSpeakers.Values)
        {
            speaker.Dispose();
        }

        voiceSpeakers.Clear();
        voiceAssembly.Clear();
        voiceRate.Clear();

        if (!network.IsConnected)
        {
            voicePlayerVolumes.Clear();
        }

        // Returning here keeps fault state and counters intact during a live session.
        if (network.IsConnected)
        {
            return;
        }

        voiceFault = false;
        voiceFaultMessage = "";
        voiceFaultLogged = "";
        voiceFaultRetryAt = 0;
        voiceSequence = 0;
        voiceSentFrames = 0;
        voiceReceivedFrames = 0;
        voiceActiveDevice = "";
        voiceLastReceiveLogAt = 0;

        // The restore runs only when the output device was changed, and the flag is cleared first
        // so a repeated reset skips it.
        if (!voiceOutputChanged)
        {
            return;
        }

        voiceOutputChanged = false;

        if (!VoiceOutputDevice.TryRestoreOriginalDefault(out string error))
        {
            Logger.LogWarning($"Voice output restore failed: {error}");
        }

        // Settings go back to the default device even when the restore failed.
        voiceOutputDevice.Value = "@default";
        voiceOutputName.Value = "WINDOWS DEFAULT";
    }
    #endregion
}
