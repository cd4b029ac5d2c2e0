/*
 * Builds on-screen teammate health cards by cloning the game's own health panel, and builds and
 * drives a full-screen overlay terminal menu. CreateNativeFriendCard copies the panel inside an
 * inactive holder and strips it down to its sliders, hp text and HealthBar binding. It then
 * parents the copy into a world-anchored card, which LayoutNativeFriendCard fits and
 * RefreshNativeFriendFrame recolours. RegisterNativeTerminalTemplate must run before any terminal
 * call, since it captures the button template, reads config and builds the canvas. After that,
 * SetNativeTerminalVisible opens and closes the menu, UpdateNativeTerminal refreshes it, and
 * ShowTerminalScreen rebuilds the page around the shared terminalFlow and per-page caches.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core {
	public sealed partial class BloodlinkPlugin {
		/// <summary>
		/// Cards stack down from the top by slot. Slot 0 spans y 0.867–0.975 and slot 1 spans
		/// 0.745–0.853, so each card is 0.108 tall with a 0.014 gap.
		/// </summary>
		void CreateNativeFriendCard(NativeFriendView view, int index) {
			var hud = HudController.Instance;
			if (hud == null || hud.gunCanvas == null || nativeHealthTemplate == null) return;
			var source = nativeHealthTemplate.transform;
			while (source.parent != null && source.parent != hud.gunCanvas.transform) source = source.parent;
			if (source.parent != hud.gunCanvas.transform || source is not RectTransform sourceRect) return;
			nativeFriendSource = sourceRect;
			view.Slot = index;
			var y = 0.975f - index * 0.122f;
			view.Card = WorldAnchor(nativeCanvasRect, "Native teammate " + view.Id, new Vector2(0.018f, y - 0.108f), new Vector2(0.265f, y));
			// Combines the inverse canvas rotation with the source's world rotation, which
			// expresses the source's orientation in the canvas's frame.
			view.Card.localRotation = Quaternion.Inverse(nativeCanvasRect.rotation) * source.rotation;
			var construction = new GameObject("Native teammate HUD construction");
			// The copy is made under this inactive holder so its components stay dormant while it
			// is stripped. The finally block destroys the holder whatever happens.
			construction.SetActive(false);
			try {
				var copy = UnityEngine.Object.Instantiate(source.gameObject, construction.transform, false);
				var binding = copy.GetComponentsInChildren<HealthBar>(true).FirstOrDefault(bar => !bar.antiHpText);
				if (binding == null) { UnityEngine.Object.Destroy(copy); return; }
				var keep = new HashSet<Transform> { copy.transform };
				var bars = new[] { binding.hpSliders ?? Array.Empty<Slider>(), binding.afterImageSliders ?? Array.Empty<Slider>() }.SelectMany(x => x).Where(bar => bar != null).ToArray();
				// The copy is accepted only if every slider fills right to left and the hp text
				// sits inside it. On rejection the card already exists but has no HealthRect, so
				// LayoutNativeFriendCard skips it.
				if (bars.Any(bar => bar.direction != Slider.Direction.RightToLeft) || binding.hpText == null || !binding.hpText.transform.IsChildOf(copy.transform)) { UnityEngine.Object.Destroy(copy); return; }
				foreach (var bar in bars) Anchor(bar.transform);
				Anchor(binding.hpText.transform);
				// Each slider and hpText is kept with its descendants and its ancestors up to the copy root.
				foreach (var kept in bars.Select(bar => bar.transform).Concat(new[] { binding.hpText.transform })) {
					keep.UnionWith(kept.GetComponentsInChildren<Transform>(true));
					for (var retained = kept; retained != null; retained = retained.parent) {
						keep.Add(retained);
						if (retained == copy.transform) break;
					}
				}
				// The HealthBar's own chain up to the root is kept too, so the binding component
				// survives the pruning below.
				for (var retained = binding.transform; retained != null; retained = retained.parent) {
					keep.Add(retained);
					if (retained == copy.transform) break;
				}

				// Walks the list in reverse so descendants are destroyed before their ancestors.
				// DestroyImmediate acts at once, so this also keeps pruning to the unkept nodes
				// themselves.
				foreach (var child in copy.GetComponentsInChildren<Transform>(true).Reverse()) {
					if (child != copy.transform && !keep.Contains(child)) UnityEngine.Object.DestroyImmediate(child.gameObject);
				}
				// Removes every script except the binding and the UI drawing, masking and layout
				// types. DestroyImmediate ensures the next pass no longer sees them.
				foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) {
					if (behaviour != binding && behaviour is not Graphic && behaviour is not Slider && behaviour is not Mask
						&& behaviour is not RectMask2D && behaviour is not LayoutGroup && behaviour is not ContentSizeFitter) UnityEngine.Object.DestroyImmediate(behaviour);
				}
				// This pass also disables the HealthBar binding, which keeps it as a data holder
				// reached through view.Binding while stopping its own updates.
				foreach (var behaviour in copy.GetComponentsInChildren<Behaviour>(true)) {
					if (behaviour is not Graphic && behaviour is not Slider && behaviour is not Mask && behaviour is not RectMask2D
						&& behaviour is not LayoutGroup && behaviour is not ContentSizeFitter) behaviour.enabled = false;
				}
				foreach (var graphic in copy.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
				foreach (var bar in bars) bar.interactable = false;
				// Alpha is forced to 1 so a faded source panel at copy time cannot leave the card
				// invisible.
				foreach (var group in copy.GetComponentsInChildren<CanvasGroup>(true)) {
					group.alpha = 1f;
					group.interactable = false;
					group.blocksRaycasts = false;
				}
				// Reactivates each kept slider and text path up to the root, in case those objects
				// were inactive when the source was copied.
				foreach (var retained in bars.Select(slider => slider.transform).Concat(new[] { binding.hpText.transform })) {
					for (var node = retained; node != null; node = node.parent) {
						node.gameObject.SetActive(true);
						if (node == copy.transform) break;
					}
				}
				// The root is a RectTransform because the source passed that type check.
				var health = (RectTransform)copy.transform;
				health.SetParent(view.Card, false);
				health.anchorMin = health.anchorMax = new Vector2(0f, 1f);
				health.pivot = new Vector2(0f, 1f);
				health.localRotation = Quaternion.identity;
				SetLayerRecursive(health, nativeHudLayer);
				view.HealthRect = health;
				view.Binding = binding;
				view.SourceWidth = sourceRect.rect.width;
				view.SourceHeight = sourceRect.rect.height;
				var worldAnchorScale = nativeCanvasRect.lossyScale;
				var sourceScale = source.lossyScale;
				// Stores the source's scale relative to the canvas. For example, a source scale of
				// 0.002 over a canvas scale of 0.001 gives 2, and Abs drops any mirroring.
				view.SourceScale = new Vector3(Mathf.Abs(sourceScale.x / worldAnchorScale.x), Mathf.Abs(sourceScale.y / worldAnchorScale.y), Mathf.Abs(sourceScale.z / worldAnchorScale.z));
				view.Background = copy.GetComponent<Image>();
				// The name label covers the top band of the card and reuses the hp text's font and
				// material so the two match.
				view.Name = NativeWorldLabel(view.Card, "", new Vector2(0.015f, 0.72f), new Vector2(0.985f, 0.99f), 21f, binding.hpText.font, TextAlignmentOptions.MidlineLeft);
				view.Name.fontSharedMaterial = binding.hpText.fontSharedMaterial;
				var namePosition = view.Name.rectTransform.localPosition;
				// Offsets the label by −0.001 on local z so it does not share a plane with the bar
				// graphics.
				namePosition.z = -0.001f;
				view.Name.rectTransform.localPosition = namePosition;
				copy.name = "Native StatsPanel / teammate " + view.Id;
				copy.SetActive(true);
				// Collected only after activation, so the list includes the name label and all
				// kept graphics.
				view.Graphics = view.Card.GetComponentsInChildren<Graphic>(true);
			} finally {
				// On success the copy has already moved under the card and survives. On an
				// exception it is still under the holder and is destroyed with it.
				UnityEngine.Object.Destroy(construction);
			}
		}

		/// <summary>
		/// Only cards whose construction finished get fitted.
		/// </summary>
		void LayoutNativeFriendCard(NativeFriendView view) {
			if (view == null || view.Card == null || view.HealthRect == null) return;
			FitNativeFriendToScreen(view);
		}

		void RefreshNativeFriendFrame(NativeFriendView view) {
			// Mirrors the live source panel's background colour on every refresh, so the card
			// follows the game's own tint.
			if (view.Background != null && nativeFriendSource != null) {
				var background = nativeFriendSource.GetComponent<Image>();
				if (background != null) view.Background.color = background.color;
			}
		}

		/// <summary>
		/// Compared against the numbers ShowTerminalScreen uses: 0 host, 1 join, 2 options, 3
		/// replays.
		/// </summary>
		int terminalScreen => (int)terminalFlow.Page;
		bool NativeTerminalReady => terminalCanvas != null && terminalTemplate != null;

		/// <summary>
		/// Runs each time a main menu registers. The menu reference, scene handle and map sprites
		/// update on every call, while the bank, template, config and canvas are built once. A
		/// Steam name replaces the default "Player".
		/// </summary>
		internal void RegisterNativeTerminalTemplate(Button source, GameObject mainMenu) {
			terminalMainMenu = mainMenu;
			terminalMenuSceneHandle = mainMenu.scene.handle;
			if (Steamworks.SteamClient.IsValid && playerName == "Player") playerName = Steamworks.SteamClient.Name;
			CaptureTerminalMapSprites(true);
			if (terminalTemplate != null) return;
			terminalBank = new GameObject("Bloodlink native menu templates", typeof(RectTransform));
			terminalBank.SetActive(false);
			// The template bank is kept across scene loads, so later menus reuse the first
			// captured button.
			DontDestroyOnLoad(terminalBank);
			PreserveTerminalMapSprites();
			var button = NativeMenuButtonFactory.Clone(source, terminalBank.transform, "Native MUSEUM template", "MUSEUM", null);
			terminalTemplate = button.GetComponent<Button>();
			terminalFont = button.GetComponentInChildren<TMP_Text>(true).font;
			terminalOpacityConfig = Config.Bind("Interface", "PanelOpacity", .5f, "Terminal panel opacity from 0.5 to 1.");
			// A stored opacity of exactly .84 or .68 is reset to .5. NaN and infinity are reset
			// next, then the value is clamped to .5–1, so 0.3 becomes 0.5.
			if (Mathf.Approximately(terminalOpacityConfig.Value, .84f) || Mathf.Approximately(terminalOpacityConfig.Value, .68f)) terminalOpacityConfig.Value = .5f;
			// Font scale is only sanitised here; it is clamped to .85–1.25 where
			// ShowTerminalScreen uses it.
			terminalFontScaleConfig = Config.Bind("Interface", "FontScale", 1f, "Terminal font size multiplier from 0.85 to 1.25.");
			if (float.IsNaN(terminalOpacityConfig.Value) || float.IsInfinity(terminalOpacityConfig.Value)) terminalOpacityConfig.Value = .5f;
			if (float.IsNaN(terminalFontScaleConfig.Value) || float.IsInfinity(terminalFontScaleConfig.Value)) terminalFontScaleConfig.Value = 1f;
			terminalOpacity = Mathf.Clamp(terminalOpacityConfig.Value, .5f, 1f);
			BuildTerminalCanvas();
			if (showPanel) SetNativeTerminalVisible(true);
			Logger.LogInfo("Native terminal templates captured: complete MUSEUM button, sliced sprite and TMP font.");
		}

		void BuildTerminalCanvas() {
			// Sorting order 30000 draws the overlay above the game's UI. Scaling from 1280×720
			// with Expand gives a factor of 1.5 at 1920×1080.
			terminalCanvas = new GameObject("Bloodlink SmileOS Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			terminalCanvas.SetActive(false);
			DontDestroyOnLoad(terminalCanvas);
			var canvas = terminalCanvas.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = 30000;
			var scaler = terminalCanvas.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1280, 720);
			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
			BuildTerminalInput();
			// A full-screen 25% black Image sits behind the panel, and since Images catch raycasts
			// by default it absorbs clicks aimed at the game's UI.
			var shield = TerminalRect("Input shield", terminalCanvas.transform, 0, 0, 0, 0);
			shield.anchorMin = Vector2.zero; shield.anchorMax = Vector2.one; shield.offsetMin = Vector2.zero; shield.offsetMax = Vector2.zero;
			shield.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .25f);
			terminalPanel = TerminalRect("Terminal", terminalCanvas.transform, 0, 0, 1180, 650);
			terminalPanel.anchorMin = terminalPanel.anchorMax = new Vector2(.5f, .5f);
			terminalPanel.pivot = new Vector2(.5f, .5f);
			terminalPanel.anchoredPosition = Vector2.zero;
			terminalPanelImage = terminalPanel.gameObject.AddComponent<Image>();
			terminalPanelImage.color = new Color(0, 0, 0, terminalOpacity);
			TerminalBorder(terminalPanel);
			terminalHeader = TerminalLabel(terminalPanel, "BLOODLINK  //  SMILEOS 2.0", 24, 18, 850, 35, 26, true);
			terminalHeader.enableAutoSizing = true;
			terminalHeader.fontSizeMin = 14;
			terminalHeader.enableWordWrapping = false;
			// Size and position here are provisional; ShowTerminalScreen repositions the status
			// line for each layout.
			terminalStatus = TerminalLabel(terminalPanel, "OFFLINE", 24, 614, 1132, 26, 16, true);
		}

		void SetNativeTerminalVisible(bool visible) {
			if (!NativeTerminalReady) return;
			// Opens only when no load is in progress and the terminal is not already open. Input
			// is captured only when the canvas was hidden, and the main menu's prior state is
			// remembered so closing can restore it.
			if (visible && !SceneLoadPatch.IsGameLoading && !terminalFlow.IsOpen) {
				if (!terminalCanvas.activeSelf) CaptureTerminalInput();
				terminalMenuWasActive = terminalMainMenu != null && terminalMainMenu.activeSelf;
				if (terminalMenuWasActive) terminalMainMenu.SetActive(false);
				terminalCanvas.SetActive(true);
				terminalPanel.gameObject.SetActive(true);
				if (terminalReadinessRoot != null) terminalReadinessRoot.SetActive(false);
				terminalFlow.Open();
				EnsureTerminalInput();
				ShowTerminalScreen(-1);
			} else if (!visible && terminalFlow.IsOpen) {
				// Closing hides only the panel, so the canvas itself stays active.
				terminalPanel.gameObject.SetActive(false);
				terminalFlow.Close();
				CloseTerminalModal();
				if (appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
				if (terminalMenuWasActive && terminalMainMenu != null) terminalMainMenu.SetActive(true);
				terminalMenuWasActive = false;
			}
			// Readiness is updated on every call, including calls that change nothing.
			UpdateNativeReadiness();
		}

		void UpdateNativeTerminal() {
			if (!showPanel || SceneLoadPatch.IsGameLoading || !NativeTerminalReady || !terminalCanvas.activeSelf) return;
			EnsureTerminalInput();
			// Heavy refreshes are throttled to every 0.2 s of unscaled time, so they keep running
			// while the game is paused. Bindings run over a copy so one can alter the list
			// mid-loop.
			if (Time.unscaledTime >= terminalNextRefresh) {
				terminalNextRefresh = Time.unscaledTime + .2f;
				terminalStatus.text = (network.IsConnected ? "ONLINE" : network.IsRunning ? "CONNECTING" : "OFFLINE") + "  //  " + status;
				foreach (var binding in terminalBindings.ToArray()) binding();
				if (terminalScreen == 1) RefreshTerminalRooms();
				if (terminalScreen == 0) RefreshTerminalPlayerCards();
			}
			// The appearance preview updates every frame while the options screen is shown.
			if (terminalScreen == 2) UpdateTerminalPreview();
		}

		void ShowTerminalScreen(int screen) {
			CloseTerminalModal();
			// If navigation is refused, only the modal is closed and the current page stays.
			if (!terminalFlow.Navigate(screen)) return;
			if (screen != 2 && appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
			// All per-page caches are reset because the page is rebuilt. The empty signatures
			// force the next refresh to repopulate rooms and rosters.
			terminalBindings.Clear();
			terminalRooms.Clear();
			terminalRoomSignature = "";
			terminalPreview = null;
			terminalPreviewStatus = null;
			terminalPreviewRetry = null;
			terminalRosterContent = null;
			terminalRosterSignature = "";
			terminalPlayerCards.Clear();
			terminalLifeLabels.Clear();
			if (terminalPage != null) {
				// Deactivated first because Destroy is deferred to the end of the frame, and the
				// old page would otherwise stay visible and clickable until then.
				terminalPage.SetActive(false);
				Destroy(terminalPage);
			}
			var layout = screen < 0 ? TerminalLayout.Home : TerminalLayout.Full;
			terminalPanel.sizeDelta = new Vector2(layout.Width, layout.Height);
			terminalHeader.rectTransform.sizeDelta = new Vector2(layout.Width - 48, 35);
			// The header's maximum font size is 20 on home and 26 elsewhere, times the clamped
			// scale. A stored scale of 1.5 clamps to 1.25, giving 32.5 on full screens.
			terminalHeader.fontSizeMax = (screen < 0 ? 20 : 26) * Mathf.Clamp(terminalFontScaleConfig.Value, .85f, 1.25f);
			var status = (RectTransform)terminalStatus.transform;
			status.sizeDelta = new Vector2(layout.Width - 48, 26);
			status.anchoredPosition = new Vector2(24, -(layout.Height - 36));
			// The page starts 62 units down and is 110 shorter than the panel, leaving room for
			// the header and status line.
			terminalPage = TerminalRect("Page", terminalPanel, 0, 62, layout.Width, layout.Height - 110).gameObject;
			terminalPageGroup = terminalPage.AddComponent<CanvasGroup>();

			if (screen < 0) {
				var card = TerminalCard(terminalPage.transform, "B L O O D L I N K", 20, 0, 420, 450);
				TerminalButton(card, "HOST", 28, 80, 364, 60, () => ShowTerminalScreen(0));
				// JOIN starts a room browser refresh when the network is not running or is still
				// discovering.
				TerminalButton(card, "JOIN", 28, 150, 364, 60, () => { ShowTerminalScreen(1); if (!network.IsRunning || network.IsDiscovering) RefreshRoomBrowser(); });
				TerminalButton(card, "OPTIONS", 28, 220, 364, 60, () => ShowTerminalScreen(2));
				TerminalButton(card, "REPLAYS", 28, 290, 364, 60, () => ShowTerminalScreen(3));
				TerminalButton(card, "FECHAR", 28, 360, 364, 48, () => SetPanelVisible(false));
				return;
			}

			TerminalButton(terminalPage.transform, "HOST", 20, 0, 220, 42, () => ShowTerminalScreen(0));
			TerminalButton(terminalPage.transform, "JOIN", 250, 0, 220, 42, () => ShowTerminalScreen(1));
			TerminalButton(terminalPage.transform, "OPTIONS", 480, 0, 220, 42, () => ShowTerminalScreen(2));
			TerminalButton(terminalPage.transform, "VOLTAR", 710, 0, 220, 42, () => ShowTerminalScreen(-1));
			TerminalButton(terminalPage.transform, "FECHAR", 940, 0, 220, 42, () => SetPanelVisible(false));
			// Any screen other than 0, 1 and 3 builds the options page.
			if (screen == 0) BuildTerminalHost(); else if (screen == 1) BuildTerminalJoin(); else if (screen == 3) BuildTerminalReplays(); else BuildTerminalOptions();
		}
	}
}
