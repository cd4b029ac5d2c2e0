using BepInEx;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.UI;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The room's chat carries at most 240 characters per line (SteamLobbyService.SendChat and
        /// ReceiveChat), so the draft stops there.
        /// </summary>
        private const int ChatMaxLength = 240;
        private const int ChatHistoryLimit = 50;
        private const float ChatSendInterval = 0.5f;
        private static readonly Vector2 ChatPanelPosition = new Vector2(24f, 140f);
        private int chatOpenedFrame = -1;

        /// <summary>
        /// A line is sent only when it is not blank and fits the room's chat limit.
        /// </summary>
        internal static bool CanSendChat(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= ChatMaxLength;

        private void EnsureChatConfig()
        {
            if (chatKeyConfig != null) return;
            chatKeyConfig = Config.Bind("Chat", "OpenKey", KeyCode.T, "Opens text chat while in a room. Enter sends, Escape closes. Lines starting with / are commands (/help).");
        }

        /// <summary>
        /// Runs each frame from Update. Typed characters arrive through CaptureChatBinding in
        /// OnGUI; this opens, sends, closes and scrolls.
        /// </summary>
        private void UpdateChat()
        {
            EnsureChatConfig();
            if (chatRebinding) return;
            bool session = chatSource != null && chatSource.HasRoom;
            if (!chatTyping)
            {
                if (session && !showPanel && !loadingOverlayInputActive && VoiceKeyDown(chatKeyConfig.Value)) OpenChatInput();
                return;
            }
            if (!session || showPanel || loadingOverlayInputActive)
            {
                CloseChatInput();
                return;
            }
            if (VoiceKeyDown(KeyCode.Escape))
            {
                // The same Escape must not open the game's pause menu.
                bloodlinkEscapeConsumedFrame = Time.frameCount;
                CloseChatInput();
                chatDraft = "";
                return;
            }
            if (VoiceKeyDown(KeyCode.Return) || VoiceKeyDown(KeyCode.KeypadEnter))
            {
                SubmitChat();
                return;
            }
            ScrollChat();
        }

        private void OpenChatInput()
        {
            // The gameplay state is saved before chatTyping is set, because the input getters
            // report locked while chat is open.
            chatCursorMode = Cursor.lockState;
            chatCursorVisible = Cursor.visible;
            GameStateManager state = GameStateManager.Instance;
            if (state != null)
            {
                chatPlayerLock = state.PlayerInputLocked;
                chatCameraLock = state.CameraLocked;
                chatCursorLock = state.CursorLocked;
            }
            chatTyping = true;
            chatOpenedFrame = Time.frameCount;
            chatScroll = 1f;
            chatHistoryDirty = true;
            EnforceMultiplayerPanelInputStatePatch.Apply(state);
        }

        /// <summary>
        /// The draft is kept; callers that discard it clear chatDraft themselves.
        /// </summary>
        private void CloseChatInput()
        {
            if (!chatTyping) return;
            chatTyping = false;
            chatDraggingScroll = false;
            chatHistoryDirty = true;
            GameStateManager state = GameStateManager.Instance;
            if (state != null) EnforceMultiplayerPanelInputStatePatch.Restore(state, chatPlayerLock, chatCameraLock, chatCursorLock);
            // Another layer that holds input keeps the cursor free and restores it itself.
            if (showPanel || loadingOverlayInputActive) return;
            Cursor.lockState = chatCursorMode;
            Cursor.visible = chatCursorVisible;
        }

        /// <summary>
        /// Enter with a blank draft only closes. A "/" line is a command and never reaches the
        /// room. While the send interval runs, the draft stays open.
        /// </summary>
        private void SubmitChat()
        {
            string text = chatDraft.Trim();
            if (text.Length == 0)
            {
                chatDraft = "";
                CloseChatInput();
                return;
            }
            if (TrySlashCommand(text))
            {
                chatDraft = "";
                CloseChatInput();
                return;
            }
            if (!CanSendChat(text) || Time.unscaledTime < chatNextSend) return;
            chatNextSend = Time.unscaledTime + ChatSendInterval;
            chatDraft = "";
            CloseChatInput();
            // The room echoes a line to its sender too; that echo is skipped in OnChatReceived, so
            // the own line is added here once it has been sent.
            if (chatSource.SendChat(text)) AddChatLine(playerName + ": " + text, true, false);
            else Logger.LogWarning("Chat: the room did not accept the line.");
        }

        private void OnChatReceived(ulong sender, string name, string text)
        {
            if (SteamClient.IsValid && sender == SteamClient.SteamId.Value) return;
            AddChatLine(name + ": " + text, false, false);
        }

        private void AddChatLine(string text, bool local, bool system)
        {
            chatLines.Enqueue(new ChatLine { Text = text, Local = local, System = system, At = Time.unscaledTime });
            while (chatLines.Count > ChatHistoryLimit) chatLines.Dequeue();
            chatHistoryDirty = true;
            if (!chatDraggingScroll) chatScroll = 1f;
        }

        /// <summary>
        /// A local red line in the current language. A key that was shown less than seconds ago
        /// is not shown again; 0 never holds a key back.
        /// </summary>
        internal void AddSystemChat(string key, string english, string portuguese, float seconds = 0f)
        {
            float now = Time.unscaledTime;
            if (chatSystemCooldowns.TryGetValue(key, out float until) && now < until) return;
            if (seconds > 0f) chatSystemCooldowns[key] = now + seconds;
            else chatSystemCooldowns.Remove(key);
            AddChatLine(BloodlinkLocalization.Portuguese ? portuguese : english, false, true);
        }

        /// <summary>
        /// OnGUI: while the chat key is being rebound, the next key press becomes the chat key
        /// (Escape and Return cancel). While typing, characters go into the draft and Backspace
        /// removes one. Returns true when the event was taken, which ends the OnGUI pass.
        /// </summary>
        private bool CaptureChatBinding()
        {
            // DrawChat reads the chat key, and OnGUI can come before the first Update.
            EnsureChatConfig();
            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown) return false;
            if (chatRebinding)
            {
                if (current.keyCode == KeyCode.None) return false;
                if (current.keyCode != KeyCode.Escape && current.keyCode != KeyCode.Return) chatKeyConfig.Value = current.keyCode;
                chatRebinding = false;
                current.Use();
                return true;
            }
            // The key that opened chat is still in this frame's events and is not typed.
            if (!chatTyping || chatOpenedFrame == Time.frameCount) return false;
            if (current.keyCode == KeyCode.Backspace)
            {
                if (chatDraft.Length > 0) chatDraft = chatDraft.Substring(0, chatDraft.Length - 1);
            }
            else if (current.character != '\0' && !char.IsControl(current.character))
            {
                if (chatDraft.Length < ChatMaxLength) chatDraft += current.character;
            }
            else return false;
            current.Use();
            return true;
        }

        /// <summary>
        /// The wheel moves 40 px of history per notch; pressing on the scroll track drags the
        /// handle.
        /// </summary>
        private void ScrollChat()
        {
            if (chatHistory == null || chatViewport == null || chatScrollTrack == null) return;
            float range = chatHistory.rectTransform.sizeDelta.y - chatViewport.rect.height;
            if (range <= 0f) { chatDraggingScroll = false; return; }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f) chatScroll = Mathf.Clamp01(chatScroll - wheel * 40f / range);
            if (!Input.GetMouseButton(0)) { chatDraggingScroll = false; return; }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(chatScrollTrack, Input.mousePosition, null, out Vector2 local)) return;
            if (Input.GetMouseButtonDown(0) && chatScrollTrack.rect.Contains(local)) chatDraggingScroll = true;
            if (!chatDraggingScroll) return;
            // The inverse of the handle placement in DrawChat, taken at the handle's centre.
            float handle = chatScrollHandle.sizeDelta.y;
            float travel = chatScrollTrack.rect.height - 8f - handle;
            if (travel > 0f) chatScroll = 1f - Mathf.Clamp01((local.y - chatScrollTrack.rect.yMin - 4f - handle * 0.5f) / travel);
        }

        /// <summary>
        /// The overlay is built once, hidden, on a canvas of its own that survives scene loads.
        /// It takes the terminal's or the HUD's font when one is known; until then the labels use
        /// the text default and the search repeats every two seconds.
        /// </summary>
        private void EnsureChatHud()
        {
            if (chatHud != null && chatHistory.font != null) return;
            if (Time.unscaledTime < nextChatHudSearch) return;
            nextChatHudSearch = Time.unscaledTime + 2f;
            TMP_FontAsset font = terminalFont != null ? terminalFont : nativeInfoFont;
            if (chatHud != null)
            {
                if (font != null) chatHistory.font = chatDraftLabel.font = chatPlaceholder.font = font;
                return;
            }
            var root = new GameObject("Bloodlink Chat", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.SetActive(false);
            DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the terminal canvas (30000), above the game's HUD.
            canvas.sortingOrder = 29000;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            chatHud = (RectTransform)root.transform;

            chatAnimatedPanel = ChatRect("Chat panel", chatHud, ChatPanelPosition, new Vector2(ChatTextWidth + 40f, 300f));
            chatAnimationGroup = chatAnimatedPanel.gameObject.AddComponent<CanvasGroup>();
            chatAnimationGroup.blocksRaycasts = false;
            ChatFrame(chatAnimatedPanel, new Color(0f, 0f, 0f, 0.6f), new Color(1f, 0.15f, 0.1f, 0.9f));

            chatViewport = ChatRect("Chat viewport", chatAnimatedPanel, new Vector2(10f, 52f), new Vector2(ChatTextWidth, 238f));
            chatViewport.gameObject.AddComponent<RectMask2D>();
            chatHistory = MakeChatText(chatViewport, "Chat history", font, Vector2.zero, new Vector2(ChatTextWidth, 238f));
            // Top-anchored, so a larger anchored y moves the text up and shows later lines.
            chatHistory.rectTransform.anchorMin = chatHistory.rectTransform.anchorMax = chatHistory.rectTransform.pivot = new Vector2(0f, 1f);
            chatHistory.fontSize = 22f;

            chatScrollTrack = ChatRect("Chat scroll track", chatAnimatedPanel, new Vector2(ChatTextWidth + 14f, 52f), new Vector2(22f, 238f));
            chatScrollTrack.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.08f);
            chatScrollHandle = ChatRect("Chat scroll handle", chatScrollTrack, new Vector2(4f, 4f), new Vector2(14f, 32f));
            chatScrollHandle.gameObject.AddComponent<Image>().color = new Color(1f, 0.2f, 0.15f, 0.85f);

            chatInput = ChatRect("Chat input", chatAnimatedPanel, new Vector2(10f, 8f), new Vector2(ChatTextWidth + 26f, 38f));
            ChatFrame(chatInput, new Color(0f, 0f, 0f, 0.5f), new Color(1f, 1f, 1f, 0.35f));
            chatPlaceholder = MakeChatText(chatInput, "Chat placeholder", font, new Vector2(8f, 4f), new Vector2(ChatTextWidth + 10f, 30f));
            chatPlaceholder.color = new Color(1f, 1f, 1f, 0.5f);
            chatDraftLabel = MakeChatText(chatInput, "Chat draft", font, new Vector2(8f, 4f), new Vector2(ChatTextWidth + 10f, 30f));
            chatPlaceholder.fontSize = chatDraftLabel.fontSize = 22f;
            chatPlaceholder.enableWordWrapping = chatDraftLabel.enableWordWrapping = false;
            chatHistoryDirty = true;
        }

        private static RectTransform ChatRect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static void ChatFrame(RectTransform target, Color fill, Color border)
        {
            var frame = target.gameObject.AddComponent<BloodlinkChatFrame>();
            frame.Fill = fill;
            frame.Border = border;
            frame.raycastTarget = false;
        }

        /// <summary>
        /// Advances once per frame even though OnGUI calls it per event: about 0.15 s to show and
        /// 0.25 s to hide, on unscaled time, fading in while sliding 16 px from the left.
        /// </summary>
        private void AnimateChat(bool visible)
        {
            if (chatAnimationFrame != Time.frameCount)
            {
                chatAnimationFrame = Time.frameCount;
                chatReveal = Mathf.MoveTowards(chatReveal, visible ? 1f : 0f, Time.unscaledDeltaTime * (visible ? 7f : 4f));
            }
            bool shown = chatReveal > 0f;
            if (chatHud.gameObject.activeSelf != shown) chatHud.gameObject.SetActive(shown);
            chatAnimationGroup.alpha = chatReveal;
            float eased = 1f - (1f - chatReveal) * (1f - chatReveal);
            chatAnimatedPanel.anchoredPosition = ChatPanelPosition + new Vector2((eased - 1f) * 16f, 0f);
        }

        /// <summary>
        /// Target of the transpiler on OptionsManager.Update: its key shortcuts read nothing while
        /// chat has the keyboard or the chat key is being rebound.
        /// </summary>
        private static bool ReadOptionsKeyForChat(KeyCode key)
        {
            BloodlinkPlugin mod = Instance;
            if (mod != null && (mod.chatTyping || mod.chatRebinding)) return false;
            return Input.GetKeyDown(key);
        }
    }
}
