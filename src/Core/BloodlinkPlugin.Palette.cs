using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin
    {
        private static readonly string[] AppearancePaletteParts = { "ARMADURA", "DETALHES", "LUZES" };
        private static readonly string[] AppearancePaletteColors =
        {
            "#CC2F3D", "#236B9B", "#C99A32", "#FFFFFF", "#30343B",
            "#101010", "#75D9FF", "#54FF9F", "#FFF0A6", "#FF8A32",
            "#9B54FF", "#FF54A0", "#3A506B", "#00B5AD", "#AAAAAA"
        };
        private string palettePrimaryBackup, paletteSecondaryBackup, paletteLightBackup;

        /// <summary>
        /// The colour palette of the OPTIONS page. A pick is a draft: while appearancePaletteEditing
        /// is set the preview renders the drafts and the config is left alone. CONFIRMAR writes them
        /// to the colour config; closing the modal any other way puts the previous colours back.
        /// </summary>
        private void BuildInteractiveAppearancePalette()
        {
            RectTransform panel = OpenTerminalModal("PALETA DO V1", 520f);
            palettePrimaryBackup = primaryColorText;
            paletteSecondaryBackup = secondaryColorText;
            paletteLightBackup = lightColorText;
            appearancePaletteEditing = true;
            TMP_Text editing = TerminalLabel(panel, "", 24f, 396f, 472f, 26f, 18f);
            void ShowPart() => editing.text = BloodlinkLocalization.Text("EDITING: ") + AppearancePaletteParts[Mathf.Clamp(appearanceColorPart, 0, 2)];
            ShowPart();
            for (int index = 0; index < AppearancePaletteParts.Length; index++)
            {
                // Each button captures its own copy of the index.
                int part = index;
                TerminalButton(panel, AppearancePaletteParts[index], 24f + index * 160f, 64f, 152f, 42f, () =>
                {
                    appearanceColorPart = part;
                    ShowPart();
                });
            }
            for (int index = 0; index < AppearancePaletteColors.Length; index++)
            {
                string hex = AppearancePaletteColors[index];
                // Three columns of 160 and rows of 54: index 7 sits in column 1, row 2, at x 184,
                // y 234.
                Button swatch = TerminalButton(panel, hex, 24f + index % 3 * 160f, 126f + index / 3 * 54f, 152f, 42f,
                    () => SetAppearancePaletteColor(hex));
                Image sample = TerminalRect("Color sample", swatch.transform, 10f, 12f, 18f, 18f).gameObject.AddComponent<Image>();
                ColorUtility.TryParseHtmlString(hex, out Color color);
                sample.color = color;
                sample.raycastTarget = false;
                foreach (TMP_Text label in swatch.GetComponentsInChildren<TMP_Text>(true))
                    label.margin = new Vector4(34f, 0f, 5f, 0f);
            }
            TerminalButton(panel, "CONFIRMAR", 24f, 434f, 228f, 42f, ConfirmAppearancePalette);
            TerminalButton(panel, "CANCELAR", 268f, 434f, 228f, 42f, CloseTerminalModal);
        }

        /// <summary>
        /// Any part other than 0 or 1 edits the lights colour.
        /// </summary>
        private void SetAppearancePaletteColor(string hex)
        {
            if (!appearancePaletteEditing) return;
            if (appearanceColorPart == 0) primaryColorText = hex;
            else if (appearanceColorPart == 1) secondaryColorText = hex;
            else lightColorText = hex;
        }

        private void ConfirmAppearancePalette()
        {
            appearancePaletteEditing = false;
            UpdateAppearanceConfig();
            // The OPTIONS page is rebuilt so its colour fields show the new values; that also
            // closes the modal.
            ShowTerminalScreen(2);
        }

        /// <summary>
        /// Runs whenever a terminal modal closes. Only an unconfirmed palette is undone.
        /// </summary>
        private void CancelAppearancePalette()
        {
            if (!appearancePaletteEditing) return;
            appearancePaletteEditing = false;
            primaryColorText = palettePrimaryBackup;
            secondaryColorText = paletteSecondaryBackup;
            lightColorText = paletteLightBackup;
            UpdateAppearanceConfig();
        }
    }
}
