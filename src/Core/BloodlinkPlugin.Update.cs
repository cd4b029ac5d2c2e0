/*
 * Draws the appearance tab and the session roster of the in-game IMGUI menu, builds the shared
 * menu styles, and starts or joins network sessions. The hex text fields, the RGB picker and the
 * presets all write into the same three color strings. UpdateAppearanceConfig then copies those
 * strings to the config entries and derives the packed local colors that the live preview renders.
 * The host, relay and client start methods reset per-session sync state before asking the network
 * layer to connect. The join and status callbacks send rules, join state and world snapshots to
 * newcomers, and clear sync state when the connection drops.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.IO;
using HarmonyLib;
using LiteNetLib;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using System.Linq;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Runs on every IMGUI event, so controls edit fields directly. UpdateAppearanceConfig is
	/// called on every pass so that config and packed colors stay in step with whatever was typed,
	/// dragged or picked.
	/// </summary>
	private void DrawAppearanceTab()
	{
		GUILayout.Label("V1 COLOR PROFILE", sectionStyle);
		GUILayout.Label("Colors are saved locally and sent with your player snapshots.", labelStyle);
		GUILayout.Space(8f);
		DrawTextField("PRIMARY  #RRGGBB", ref primaryColorText, 7);
		DrawTextField("SECONDARY  #RRGGBB", ref secondaryColorText, 7);
		DrawTextField("LIGHTS  #RRGGBB", ref lightColorText, 7);
		DrawInteractiveColorPicker();
		GUILayout.BeginHorizontal();
		GUILayout.Label("GLOW INTENSITY", labelStyle, new GUILayoutOption[] { GUILayout.Width(150f) });
		// Takes 30% of the unscaled width minus 128, clamped to 100..260. At 600x400 the scale
		// clamps to 0.65, so 600/0.65 = 923, minus 128 is 795, times 0.3 is 238.6. At 1280 or
		// wider the result is always capped at 260.
		float sliderWidth = Mathf.Max(100f, Mathf.Min(260f, (Screen.width / GetUiScale() - 128f) * 0.30f));
		float glow = GUILayout.HorizontalSlider(glowIntensityConfig.Value, 0f, 255f, new GUILayoutOption[] { GUILayout.Width(sliderWidth) });
		// The slider yields a float, and rounding stores whole steps 0..255 in the integer entry,
		// so the label beside it shows the stored value.
		glowIntensityConfig.Value = Mathf.RoundToInt(glow);
		GUILayout.Label(glowIntensityConfig.Value.ToString(), labelStyle, new GUILayoutOption[] { GUILayout.Width(40f) });
		GUILayout.EndHorizontal();
		GUILayout.Space(8f);
		GUILayout.Label("PRESETS", sectionStyle);
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("BLOOD", buttonStyle))
		{
			// Presets set text and config together, so the UpdateAppearanceConfig call below finds
			// no text/config mismatch and the preview uses the preset in this same pass.
			ApplyAppearancePreset("#CC2F3D", "#30343B", "#75D9FF", 96);
		}

		if (GUILayout.Button("CERULEAN", buttonStyle))
		{
			ApplyAppearancePreset("#236B9B", "#152D43", "#54D9FF", 180);
		}

		if (GUILayout.Button("GOLD", buttonStyle))
		{
			ApplyAppearancePreset("#C99A32", "#46351E", "#FFF0A6", 150);
		}

		GUILayout.EndHorizontal();
		UpdateAppearanceConfig();
		GUILayout.Space(8f);
		GUILayout.BeginHorizontal();
		GUILayout.Label("LIVE V1 PREVIEW", sectionStyle, new GUILayoutOption[] { GUILayout.Width(220f) });
		// A preview whose model is gone is disposed and dropped, so the block below can build a
		// new one from whichever PlayerAnimations object the scene now holds.
		if (appearancePreview != null && !appearancePreview.IsAvailable)
		{
			appearancePreview.Dispose();
			appearancePreview = null;
		}
		if (appearancePreview == null)
		{
			var model = UnityEngine.Object.FindObjectOfType<PlayerAnimations>();
			if (model != null) appearancePreview = Players.V1AppearancePreview.Create(model);
		}
		if (appearancePreview != null)
		{
			// Layout and input events also pass through here, so the preview is rendered only on
			// Repaint, once per frame, with the current packed colors and weapon choice.
			if (Event.current.type == EventType.Repaint)
			{
				appearancePreview.Render(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity, previewWeaponSlot, previewWeaponVariation);
			}
			GUILayout.Label(appearancePreview.Texture, GUILayout.Width(176f), GUILayout.Height(176f));
			// GetLastRect gives the texture label's laid-out rect, which becomes the hit area for
			// dragging and scrolling.
			Rect previewRect = GUILayoutUtility.GetLastRect();
			HandlePreviewInteraction(previewRect);
		}
		else
		{
			GUILayout.Label("V1 preview becomes available when the game's player model is loaded.", labelStyle, new GUILayoutOption[] { GUILayout.Width(280f) });
		}
		GUILayout.EndHorizontal();
		if (appearancePreview != null)
		{
			GUILayout.Label("ARRASTE PARA GIRAR  /  RODA DO MOUSE PARA ZOOM", labelStyle);
			GUILayout.BeginHorizontal();
			appearancePreview.AutoRotate = GUILayout.Toggle(appearancePreview.AutoRotate, "GIRAR AUTOMATICAMENTE");
			if (GUILayout.Button("ZOOM +", buttonStyle)) appearancePreview.Zoom(-0.3f);
			if (GUILayout.Button("ZOOM -", buttonStyle)) appearancePreview.Zoom(0.3f);
			if (GUILayout.Button("RESTAURAR VISAO", buttonStyle)) appearancePreview.ResetView();
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			// Index 0 is empty so that slot numbers 1-5 index their names directly.
			string[] slots = { "", "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET" };
			foreach (byte weaponSlot in new byte[] { 1, 2, 3, 4, 5 })
			{
				if (GUILayout.Button(slots[weaponSlot], previewWeaponSlot == weaponSlot ? selectedTabStyle : buttonStyle))
					previewWeaponSlot = weaponSlot;
			}
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			// The label shows the variation plus one, and the value cycles 0, 1, 2. From 2,
			// (2+1)%3 = 0, so the button goes from VARIANTE 3 back to VARIANTE 1.
			if (GUILayout.Button("VARIANTE " + (previewWeaponVariation + 1), buttonStyle))
				previewWeaponVariation = (byte)((previewWeaponVariation + 1) % 3);
			if (GUILayout.Button("SOCO", buttonStyle)) appearancePreview.PlayAction(Networking.PlayerAnimationAction.Punch);
			if (GUILayout.Button("MOEDA", buttonStyle)) appearancePreview.PlayAction(Networking.PlayerAnimationAction.CoinToss);
			GUILayout.EndHorizontal();
		}
		GUILayout.Label("INVALID HEX VALUES FALL BACK TO THE BLOODLINK DEFAULT.", labelStyle);
	}
	/// <summary>
	/// Left mouse down inside the rect claims a passive control id as hotControl. While it is held,
	/// horizontal drag delta times 0.8 rotates the preview, even after the cursor leaves the rect,
	/// until mouse up releases it. IMGUI keeps the id stable only because GetControlID is called on
	/// every event in the same order.
	/// </summary>
	private void HandlePreviewInteraction(Rect rect)
	{
		Event evt = Event.current;
		int controlId = GUIUtility.GetControlID(FocusType.Passive);
		if (evt.type == EventType.MouseDown && evt.button == 0 && rect.Contains(evt.mousePosition))
		{
			GUIUtility.hotControl = controlId;
			evt.Use();
		}
		else if (evt.type == EventType.MouseDrag && GUIUtility.hotControl == controlId)
		{
			appearancePreview.Rotate(evt.delta.x * 0.8f);
			evt.Use();
		}
		else if (evt.type == EventType.MouseUp && GUIUtility.hotControl == controlId)
		{
			GUIUtility.hotControl = 0;
			evt.Use();
		}
		else if (evt.type == EventType.ScrollWheel && rect.Contains(evt.mousePosition))
		{
			// A positive scroll delta zooms out, matching ZOOM - passing +0.3. A delta of 3 gives
			// 0.36.
			appearancePreview.Zoom(evt.delta.y * 0.12f);
			evt.Use();
		}
	}
	/// <summary>
	/// Edits whichever hex string appearanceColorPart selects: 0 is primary, 1 is secondary and any
	/// other value is lights. Text that will not parse starts the sliders at white but is written
	/// back only if the color actually changes, so a half-typed hex value is not overwritten each
	/// frame.
	/// </summary>
	private void DrawInteractiveColorPicker()
	{
		GUILayout.BeginHorizontal();
		string[] parts = { "ARMADURA", "DETALHES", "LUZES" };
		for (int part = 0; part < parts.Length; part++)
			if (GUILayout.Button(parts[part], appearanceColorPart == part ? selectedTabStyle : buttonStyle))
				appearanceColorPart = part;
		GUILayout.EndHorizontal();
		string selected = appearanceColorPart == 0 ? primaryColorText : appearanceColorPart == 1 ? secondaryColorText : lightColorText;
		Color color;
		if (!ColorUtility.TryParseHtmlString(selected, out color)) color = Color.white;
		Color previous = color;
		color.r = DrawColorSlider("R", color.r);
		color.g = DrawColorSlider("G", color.g);
		color.b = DrawColorSlider("B", color.b);
		GUILayout.BeginHorizontal();
		string[] swatches = { "#CC2F3D", "#236B9B", "#C99A32", "#57CB86", "#9955DD", "#F0F0F0", "#25252D", "#FF843D" };
		foreach (string swatch in swatches)
		{
			Color swatchColor;
			ColorUtility.TryParseHtmlString(swatch, out swatchColor);
			// Each swatch is a 26x24 rect drawn as a tinted white texture. An invisible button on
			// the same rect catches the click.
			Rect rect = GUILayoutUtility.GetRect(26f, 24f, new GUILayoutOption[] { GUILayout.Width(26f) });
			// GUI.color is restored so the swatch tint does not carry over to later controls.
			Color old = GUI.color;
			GUI.color = swatchColor;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = old;
			if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) color = swatchColor;
		}
		// Saturation is at least 0.5 and value at least 0.45, over any hue.
		if (GUILayout.Button("ALEATORIO", buttonStyle)) color = UnityEngine.Random.ColorHSV(0f, 1f, .5f, 1f, .45f, 1f);
		GUILayout.EndHorizontal();
		if (color != previous)
		{
			// ToHtmlStringRGB returns six hex digits without '#' and drops alpha, so the prefix
			// restores the 7-character #RRGGBB form that the text fields accept.
			string html = "#" + ColorUtility.ToHtmlStringRGB(color);
			if (appearanceColorPart == 0) primaryColorText = html; else if (appearanceColorPart == 1) secondaryColorText = html; else lightColorText = html;
		}
	}

	/// <summary>
	/// Returns the raw 0..1 slider value and shows it as 0..255. For example, 0.5 becomes 127.5,
	/// which RoundToInt displays as 128.
	/// </summary>
	private float DrawColorSlider(string channel, float value)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label(channel, labelStyle, new GUILayoutOption[] { GUILayout.Width(20f) });
		float result = GUILayout.HorizontalSlider(value, 0f, 1f);
		GUILayout.Label(Mathf.RoundToInt(result * 255f).ToString(), labelStyle, new GUILayoutOption[] { GUILayout.Width(36f) });
		GUILayout.EndHorizontal();
		return result;
	}

	private void ApplyAppearancePreset(string primary, string secondary, string light, int glow)
	{
		// Each chained assignment stores the preset in the config entry and in the text field the
		// UI edits.
		primaryColorText = primaryColorConfig.Value = primary;
		secondaryColorText = secondaryColorConfig.Value = secondary;
		lightColorText = lightColorConfig.Value = light;
		glowIntensityConfig.Value = glow;
		UpdateAppearanceConfig();
	}

	/// <summary>
	/// Does nothing until the config entries are bound. Config entries are written only when the
	/// text differs. Packed colors are always re-derived from the config values, not from the text.
	/// </summary>
	private void UpdateAppearanceConfig()
	{
		if (primaryColorConfig == null) return;
		if (primaryColorText != primaryColorConfig.Value) primaryColorConfig.Value = primaryColorText;
		if (secondaryColorText != secondaryColorConfig.Value) secondaryColorConfig.Value = secondaryColorText;
		if (lightColorText != lightColorConfig.Value) lightColorConfig.Value = lightColorText;
		// The clamp keeps the byte cast below from wrapping. A hand-edited 300 becomes 255 rather
		// than 300 mod 256 = 44.
		glowIntensityConfig.Value = Mathf.Clamp(glowIntensityConfig.Value, 0, 255);
		// Each fallback equals the matching BLOOD preset color, so an unparsable entry yields that
		// scheme.
		localPrimaryColor = ParseAppearanceColor(primaryColorConfig.Value, 0xCC2F3Du);
		localSecondaryColor = ParseAppearanceColor(secondaryColorConfig.Value, 0x30343Bu);
		localLightColor = ParseAppearanceColor(lightColorConfig.Value, 0x75D9FFu);
		localGlowIntensity = (byte)glowIntensityConfig.Value;
	}

	/// <summary>
	/// Packs a parsed color through PlayerAppearanceColor.Pack and returns the fallback unchanged
	/// when parsing fails.
	/// </summary>
	private uint ParseAppearanceColor(string html, uint fallback)
	{
		if (ColorUtility.TryParseHtmlString(html, out Color color))
		{
			return PlayerAppearanceColor.Pack(color);
		}

		return fallback;
	}

	private void DrawPlayerRoster()
	{
		GUILayout.Space(8f);
		GUILayout.Label("SESSION ROSTER", sectionStyle);
		// Players are listed by ascending id, so the order stays stable across frames whatever the
		// dictionary order.
		foreach (var player in network.Players.Values.OrderBy(p => p.PlayerId))
		{
			// Movement flag bit 4 is shown as DEAD in place of the health value.
			string state = (player.MovementFlags & 4) != 0 ? "DEAD" : player.Health + " HP";
			GUILayout.Label("#" + player.PlayerId + "  " + player.PlayerName + "   //   " + state, labelStyle);
		}
		if (spectator.IsActive)
		{
			GUILayout.Label(spectator.Status, labelStyle);
		}
	}

	/// <summary>
	/// The ref string is replaced with the field's content on every pass. maxLength caps typed
	/// input, and 7 fits '#' plus six hex digits.
	/// </summary>
	private void DrawTextField(string label, ref string value, int maxLength, bool secret = false)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label(label, labelStyle, new GUILayoutOption[] { GUILayout.Width(150f) });
		value = secret
			? GUILayout.PasswordField(value, '*', maxLength, textFieldStyle, new GUILayoutOption[] { GUILayout.Height(32f) })
			: GUILayout.TextField(value, maxLength, textFieldStyle, new GUILayoutOption[] { GUILayout.Height(32f) });
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Builds every texture and style once. panelStyle being non-null marks that this has run. It
	/// reads GUI.skin, which Unity allows only inside OnGUI.
	/// </summary>
	private void EnsureMenuStyles()
	{
		if (panelStyle != null)
		{
			return;
		}

		panelTexture = MakeMenuTexture(new Color(0.035f, 0.025f, 0.03f, 0.98f));
		accentTexture = MakeMenuTexture(new Color(0.42f, 0.025f, 0.04f, 1f));
		accentHoverTexture = MakeMenuTexture(new Color(0.68f, 0.035f, 0.055f, 1f));
		fieldTexture = MakeMenuTexture(new Color(0.09f, 0.075f, 0.08f, 1f));
		scrimTexture = MakeMenuTexture(new Color(0.015f, 0.01f, 0.015f, 0.72f));
		panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = panelTexture }, border = new RectOffset(2, 2, 2, 2) };
		scrimStyle = new GUIStyle(GUI.skin.box) { normal = { background = scrimTexture }, border = new RectOffset(0, 0, 0, 0) };
		titleStyle = new GUIStyle(GUI.skin.label)
		{
			fontSize = 24,
			fontStyle = FontStyle.Bold,
			normal = { textColor = new Color(1f, 0.20f, 0.23f) }
		};
		sectionStyle = new GUIStyle(GUI.skin.label)
		{
			fontSize = 14,
			fontStyle = FontStyle.Bold,
			normal = { textColor = new Color(1f, 0.38f, 0.36f) }
		};
		labelStyle = new GUIStyle(GUI.skin.label)
		{
			fontSize = 13,
			wordWrap = true,
			normal = { textColor = new Color(0.88f, 0.84f, 0.84f) }
		};
		statusStyle = new GUIStyle(labelStyle)
		{
			wordWrap = true,
			clipping = TextClipping.Clip
		};
		loadingStatusStyle = new GUIStyle(labelStyle)
		{
			fontSize = 17,
			wordWrap = true,
			alignment = TextAnchor.MiddleLeft,
			normal = { textColor = Color.white }
		};
		hudTextStyle = new GUIStyle(labelStyle)
		{
			fontSize = 12,
			wordWrap = false,
			clipping = TextClipping.Clip,
			normal = { textColor = Color.white }
		};
		buttonStyle = MakeButtonStyle(accentTexture, accentHoverTexture);
		selectedTabStyle = MakeButtonStyle(accentHoverTexture, accentHoverTexture);
		textFieldStyle = new GUIStyle(GUI.skin.textField)
		{
			fontSize = 14,
			normal = { background = fieldTexture, textColor = Color.white },
			focused = { background = fieldTexture, textColor = Color.white }
		};
	}

	/// <summary>
	/// Scales against 1280x720 using the smaller ratio, clamped to 0.65..1. 1920x1080 gives 1.5,
	/// clamped to 1. 800x600 gives 0.625, raised to 0.65.
	/// </summary>
	private static float GetUiScale()
	{
		float widthScale = Screen.width / 1280f;
		float heightScale = Screen.height / 720f;
		return Mathf.Clamp(Mathf.Min(widthScale, heightScale), 0.65f, 1f);
	}

	private static GUIStyle MakeButtonStyle(Texture2D normal, Texture2D hover)
	{
		return new GUIStyle(GUI.skin.button)
		{
			fontSize = 13,
			fontStyle = FontStyle.Bold,
			wordWrap = true,
			alignment = TextAnchor.MiddleCenter,
			normal = { background = normal, textColor = Color.white },
			hover = { background = hover, textColor = Color.white },
			active = { background = hover, textColor = Color.white }
		};
	}

	/// <summary>
	/// Builds a 1x1 solid-color texture. HideAndDontSave keeps it out of the hierarchy and alive
	/// across scene loads. Point filtering keeps the color flat, and Apply uploads the pixel.
	/// </summary>
	private static Texture2D MakeMenuTexture(Color color)
	{
		Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
		texture.hideFlags = HideFlags.HideAndDontSave;
		texture.filterMode = FilterMode.Point;
		texture.SetPixel(0, 0, color);
		texture.Apply();
		return texture;
	}

	/// <summary>
	/// A non-numeric port throws before any state is reset, and the catch below turns it into the
	/// status message. Difficulty is clamped to 0..4 and co-op mode to 0..2. The difficulty
	/// override is applied only after StartHost returns without throwing.
	/// </summary>
	private void StartHost()
	{
		try
		{
			EnableBackgroundExecution();
			if (!int.TryParse(portText, out int port))
			{
				throw new ArgumentException("Port must be a number.");
			}

			network.LobbyName = lobbyName;
			SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
			CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
			Levels.SceneLoadPatch.ResetSession();
			enemyProjectileSync.Reset();
			activeTeamMarkers.Clear();
			teamMarkerSequences.Clear();
			teamMarkerRateLimiter.Clear();
			nextTeamMarkerSequence = 0;
			damageRequestSequences.Clear();
			playerVitalsRequestSequences.Clear();
			Combat.PlayerVitalsRequestAuthority.Reset();
			damageRequestRateLimiter.Clear();
			resyncRequestRateLimiter.Clear();
			nextDamageRequestSequence = 0;
			enemyExplosionSync.Reset();
			doorStateSync.Reset();
			weaponPickupSync.Reset();
			ResetSecretBonusSession();
			network.StartHost(port, maxPlayers, playerName, password, isPublic, bindAddress);
			Levels.SessionDifficultyOverride.Apply(SessionDifficulty);
		}
		catch (Exception e)
		{
			// Background execution is restored only when the network did not end up running, so a
			// failure after startup leaves it enabled.
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "Host failed: " + e.Message;
			Logger.LogError(status);
		}
	}

	/// <summary>
	/// An async void method, so every exception is caught here. relayStartPending stays true across
	/// the await and is cleared in finally whether the start succeeds or fails. The join code is
	/// read only after the relay host has started.
	/// </summary>
	private async void StartRelayHost()
	{
		relayStartPending = true;
		try
		{
			EnableBackgroundExecution();
			network.LobbyName = lobbyName;
			SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
			CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
			Levels.SceneLoadPatch.ResetSession();
			enemyProjectileSync.Reset();
			enemyExplosionSync.Reset();
			doorStateSync.Reset();
			weaponPickupSync.Reset();
			ResetSecretBonusSession();
			activeTeamMarkers.Clear();
			teamMarkerSequences.Clear();
			teamMarkerRateLimiter.Clear();
			nextTeamMarkerSequence = 0;
			damageRequestSequences.Clear();
			playerVitalsRequestSequences.Clear();
			Combat.PlayerVitalsRequestAuthority.Reset();
			damageRequestRateLimiter.Clear();
			resyncRequestRateLimiter.Clear();
			nextDamageRequestSequence = 0;
			await network.StartRelayHostAsync(relayProjectIdConfig.Value, maxPlayers, playerName);
			Levels.SessionDifficultyOverride.Apply(SessionDifficulty);
			status = "Relay room ready. Share code: " + network.RelayJoinCode;
		}
		catch (Exception e)
		{
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "Relay host failed: " + e.Message;
			Logger.LogError(status + Environment.NewLine + e);
		}
		finally
		{
			relayStartPending = false;
		}
	}

	/// <summary>
	/// Unlike the host paths, this does not set difficulty or clear team markers. The status is set
	/// only once the relay connection attempt has been issued.
	/// </summary>
	private async void StartRelayClient()
	{
		try
		{
			EnableBackgroundExecution();
			Levels.SceneLoadPatch.ResetSession();
			damageRequestSequences.Clear();
			playerVitalsRequestSequences.Clear();
			Combat.PlayerVitalsRequestAuthority.Reset();
			damageRequestRateLimiter.Clear();
			resyncRequestRateLimiter.Clear();
			nextDamageRequestSequence = 0;
			enemyProjectileSync.Reset();
			enemyExplosionSync.Reset();
			doorStateSync.Reset();
			weaponPickupSync.Reset();
			ResetSecretBonusSession();
			await network.StartRelayClientAsync(relayProjectIdConfig.Value, relayJoinCode, playerName);
			status = "Connecting through Unity Relay...";
		}
		catch (Exception e)
		{
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "Relay join failed: " + e.Message;
			Logger.LogError(status + Environment.NewLine + e);
		}
	}

	/// <summary>
	/// A non-numeric port throws before anything is reset. The reset order here does not matter,
	/// because every reset finishes before StartClient is called.
	/// </summary>
	private void StartClient()
	{
		try
		{
			EnableBackgroundExecution();
			if (!int.TryParse(portText, out int port))
			{
				throw new ArgumentException("Port must be a number.");
			}

			Levels.SceneLoadPatch.ResetSession();
			damageRequestSequences.Clear();
			playerVitalsRequestSequences.Clear();
			Combat.PlayerVitalsRequestAuthority.Reset();
			damageRequestRateLimiter.Clear();
			resyncRequestRateLimiter.Clear();
			nextDamageRequestSequence = 0;
			enemyProjectileSync.Reset();
			enemyExplosionSync.Reset();
			doorStateSync.Reset();
			weaponPickupSync.Reset();
			ResetSecretBonusSession();
			network.StartClient(address, port, playerName, password);
		}
		catch (Exception e)
		{
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "Connect failed: " + e.Message;
			Logger.LogError(status);
		}
	}

	/// <summary>
	/// Needs only a valid port. No session state is reset, because discovery does not join a
	/// session.
	/// </summary>
	private void DiscoverLan()
	{
		try
		{
			EnableBackgroundExecution();
			if (!int.TryParse(portText, out int port))
			{
				throw new ArgumentException("Port must be a number.");
			}

			network.DiscoverLan(port);
		}
		catch (Exception e)
		{
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "LAN search failed: " + e.Message;
			Logger.LogError(status);
		}
	}

	private void JoinLobby(DiscoveredLobby lobby)
	{
		try
		{
			EnableBackgroundExecution();
			network.JoinDiscovered(lobby, playerName, password);
		}
		catch (Exception e)
		{
			if (!network.IsRunning)
			{
				RestoreBackgroundExecution();
			}
			status = "Join failed: " + e.Message;
			Logger.LogError(status);
		}
	}

	/// <summary>
	/// The difficulty override is cleared only when this side is neither host nor connected. Any
	/// status arriving while not connected drops per-connection flags, pending vitals and the
	/// projectile, explosion, door and pickup sync state.
	/// </summary>
	private void OnNetworkStatus(string message)
	{
		status = message;
		if (!network.IsHost && !network.IsConnected) Levels.SessionDifficultyOverride.Clear();
		if (!network.IsConnected)
		{
			remoteFriendlyFire = false;
			automaticWorldResyncStarted = false;
			automaticResyncsRemaining = 0;
			pendingLocalVitals = null;
			pendingSceneVitalsReset = false;
			enemyProjectileSync.Reset();
			enemyExplosionSync.Reset();
			doorStateSync.Reset();
			weaponPickupSync.Reset();
		}
		Logger.LogInfo(message);
	}

	/// <summary>
	/// The host sends the friendly-fire rule as a single byte, 1 or 0. If SceneLoadPatch does not
	/// send a prepare message, the host falls back to sending the current scene and difficulty, and
	/// skips that when the scene name is empty.
	/// </summary>
	private void OnPlayerJoined(PlayerSnapshot player)
	{
		if (network.IsHost)
		{
			network.SendToPlayer(player.PlayerId, MessageType.SessionRules, new[] { FriendlyFireEnabled ? (byte)1 : (byte)0 });
		}

		Logger.LogInfo($"Player joined: #{player.PlayerId} {player.PlayerName}");

		if (network.IsHost && !Levels.SceneLoadPatch.SendPrepareToJoiningPlayer(player.PlayerId))
		{
			string currentScene = SceneHelper.CurrentScene;
			if (!string.IsNullOrEmpty(currentScene))
			{
				network.SendToPlayer(player.PlayerId, MessageType.JoinSessionState,
					Networking.JoinSessionStateCodec.Encode(currentScene, (byte)SessionDifficulty));
			}
		}
	}

	/// <summary>
	/// Sends one player the current state of each sync module in a fixed order, starting with the
	/// chess and encounter sessions. On the host it then replays every collected secret bonus as a
	/// pickup.
	/// </summary>
	internal void SendInitialEnemySnapshot(uint playerId)
	{
		Levels.MuseumChessSession.SendCurrent(this, playerId);
		Levels.EncounterRecovery.SendCurrent(this, playerId);
		enemySync.SendFullSnapshotToPlayer(network, playerId);
		enemyProjectileSync.SendCurrentToPlayer(network, playerId);
		doorStateSync.SendCurrentToPlayer(network, playerId);
		worldObjectSync.SendCurrentToPlayer(network, playerId);
		sceneObjectStateSync.SendCurrentToPlayer(network, playerId);
		ItemSync.SendCurrent(network, playerId);
		Levels.LevelProgressionCoordinator.SendCurrentToPlayer(network, playerId);
		if (network.IsHost)
		{
			foreach (SecretBonusLocation bonus in collectedSecretBonuses)
				network.SendToPlayer(playerId, MessageType.BonusPickup, BonusPickupCodec.EncodeRelay(bonus));
		}
	}

	internal void ApplyInitialEnemySnapshot()
	{
		enemySync.ApplyJoinSnapshot();
	}

	/// <summary>
	/// Host only, and only when the scene has a current checkpoint. If no object matches the path,
	/// the event is still sent, with a null position.
	/// </summary>
	internal void SendCurrentCheckpointToPlayer(uint playerId, string sceneName)
	{
		if (!network.IsHost || !Levels.CheckpointCoordinator.TryGetCurrentCheckpoint(sceneName, out string path))
		{
			return;
		}

		var checkpoint = Levels.CheckpointCoordinator.FindByStablePath(path);
		network.SendToPlayer(playerId, MessageType.CheckpointEvent,
			Networking.CheckpointEventCodec.Encode(CheckpointEventKind.Activated, path, checkpoint?.transform.position));
	}

	/// <summary>
	/// Clients only. Ghost and supercharge bonuses, negative secret numbers and bonuses whose scene
	/// identity cannot be built are refused. Returns whether SendToHost accepted the request.
	/// </summary>
	internal bool RequestSecretBonusPickup(Bonus bonus)
	{
		if (network.IsHost || !network.IsConnected || bonus == null || bonus.ghost || bonus.superCharge || bonus.secretNumber < 0)
			return false;
		if (!Levels.SceneObjectIdentity.TryBuild(bonus, out string scene, out string path, out byte type))
			return false;
		nextSecretBonusSequence++;
		// When the increment wraps to 0 it is bumped to 1, so a request never carries sequence 0.
		if (nextSecretBonusSequence == 0) nextSecretBonusSequence = 1;
		var location = new SecretBonusLocation(scene, path, type, bonus.secretNumber);
		return network.SendToHost(MessageType.BonusPickupRequest,
			BonusPickupCodec.EncodeRequest(nextSecretBonusSequence, location));
	}

	/// <summary>
	/// Host only. A location from a scene other than the current one is ignored. Otherwise it is
	/// recorded, so SendInitialEnemySnapshot can replay it to later joiners, and broadcast
	/// reliably.
	/// </summary>
	internal void NotifyHostSecretBonusPickedUp(SecretBonusLocation location)
	{
		if (!network.IsHost || !network.IsConnected || location == null)
			return;
		if (!Levels.SceneObjectIdentity.IsCurrentScene(location.SceneName))
			return;
		RecordCollectedSecretBonus(location);
		network.BroadcastReliable(MessageType.BonusPickup,
			BonusPickupCodec.EncodeRelay(location));
	}

}
