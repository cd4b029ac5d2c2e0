using TMPro;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.UI;

internal sealed class BloodlinkLocalizedLabel : MonoBehaviour
{
    private TMP_Text label;
    private string source;
    private string rendered;
    private bool renderedInPortuguese;

    private void Awake()
    {
        label = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        Refresh();
    }

    private void LateUpdate()
    {
        // Other screens may rewrite the visible text after activation, and the
        // language may change at any time, so the label is checked every frame.
        Refresh();
    }

    private void Refresh()
    {
        if (label == null) return;

        // Text that differs from what was last written came from elsewhere, so it becomes the new
        // source. Otherwise the stored source is rendered again only when the language flag has
        // flipped.
        bool fresh = label.text != rendered;
        if (!fresh && renderedInPortuguese == BloodlinkLocalization.Portuguese) return;
        if (fresh) source = label.text;

        renderedInPortuguese = BloodlinkLocalization.Portuguese;
        rendered = BloodlinkLocalization.Text(source);
        if (label.text != rendered) label.text = rendered;
    }
}
