using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    // A track row's own part: the loop rail under the loop caption, and the row's fill, which shows
    // whether the track is selected. A click on the row selects the track.
    internal sealed class ModMenuTrackRow : MonoBehaviour, IPointerClickHandler
    {
        private ModTrack track;

        internal static ModMenuTrackRow Attach(RectTransform row, ModTrack track, TextMeshProUGUI loopCaption)
        {
            // The row is rebuilt when the selection changes, so the fill is set once here.
            Image background = row.gameObject.AddComponent<Image>();
            background.color = track.IsSelected ? ModMenuTheme.Header : ModMenuTheme.RowFill;

            // The rail sits between the < and > glyphs and seeks like the other sliders; its caption
            // is the loop caption above it.
            RectTransform rail = ModMenuTheme.Box(row, "Loop", 0.64f, 0.30f, 0.965f, 0.50f, ModMenuTheme.Inset);
            RectTransform fill = ModMenuTheme.Box(rail, "Fill", 0f, 0f, track.LoopNormalized, 1f, ModMenuTheme.Gold);
            fill.GetComponent<Image>().raycastTarget = false;
            ModMenuSlider.Attach(rail, fill, loopCaption, () => track.LoopNormalized, track.SeekLoop, value => track.LoopText);

            ModMenuTrackRow part = row.gameObject.AddComponent<ModMenuTrackRow>();
            part.track = track;
            return part;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (track != null)
            {
                track.Select(true);
            }
        }
    }
}
