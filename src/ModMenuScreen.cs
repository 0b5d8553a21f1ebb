/*
 * Builds and keeps up to date a full-screen overlay on a Unity canvas that first lists the
 * registered mod modules and, once one is chosen, shows that module's settings as rows of controls
 * in a scrolling list, with an optional preview pane beside it. Create builds the fixed window
 * once through Build, which ends by calling BuildRows. BuildRows destroys every row and rebuilds
 * it from ModMenuApi.Registered and the open module. Each Tick call treats Escape or the gamepad
 * east button as Back, and otherwise rebuilds only when Snapshot's text differs from the stored
 * signature, so most control callbacks just call Invalidate and leave the rebuild to the next
 * Tick. Every selectable control built is added to order, which ChainNavigation links into a
 * wrap-around up/down chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    // The mod settings screen. Choosing a module presents all of its settings.
    internal sealed class ModMenuScreen : MonoBehaviour
    {
        /// <summary>
        /// Sizes in pixels. Each Height is the drawn height of a row and each Step is how far the
        /// running offset moves, so Step minus Height is the gap below it: 58 - 46 = 12 under a
        /// heading, 58 - 52 = 6 under a setting row, and 56 - 50 = 6 under a module row.
        /// </summary>
        private const float HeadingHeight = 46f;
        private const float HeadingStep = 58f;
        private const float RowHeight = 52f;
        private const float RowStep = 58f;
        private const float NoteHeight = 40f;
        private const float ModuleRowHeight = 50f;
        private const float ModuleRowStep = 56f;
        /// <summary>
        /// Fraction of the row width used by each slider arrow button: 0 to 0.075 on the left and
        /// 0.925 to 1 on the right, outside the 0.09 to 0.91 track.
        /// </summary>
        private const float Gutter = 0.075f;

        /// <summary>
        /// rows is the scroll content that BuildRows empties and refills. area is the scroll region
        /// whose right edge moves when a preview is shown. previewHost holds the preview stack, and
        /// window's width sizes the preview images.
        /// </summary>
        private RectTransform rows, area, previewHost, window;
        private TextMeshProUGUI subtitle, status;
        /// <summary>
        /// The Snapshot text the current rows were built from. Null never equals a Snapshot result,
        /// so setting it to null makes the next Tick rebuild.
        /// </summary>
        private string signature;
        /// <summary>
        /// The module whose settings are shown, or null while the module list is shown.
        /// </summary>
        private ModModule open;
        /// <summary>
        /// Set when the view changes. The next BuildRows clears it, scrolls to the top and selects
        /// the first control.
        /// </summary>
        private bool resetScroll;
        /// <summary>
        /// Selectables in the order they were built. It drives navigation and the restored
        /// selection, and is cleared on every rebuild.
        /// </summary>
        private readonly List<Selectable> order = new List<Selectable>();
        /// <summary>
        /// A temporary status message, shown until Time.unscaledTime passes flashUntil. A rebuild
        /// inside that window puts it back over the normal status text.
        /// </summary>
        private string flash;
        private float flashUntil;

        /// <summary>
        /// Stretches a new object over the whole canvas and makes it the last sibling, so it draws
        /// above the other children. It builds all the UI before returning, so the caller gets a
        /// screen that already shows the module list.
        /// </summary>
        internal static ModMenuScreen Create(Transform canvas)
        {
            var go = new GameObject("FATE Mod Menu", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(canvas, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.SetAsLastSibling();

            var screen = go.AddComponent<ModMenuScreen>();
            screen.Build();
            return screen;
        }

        /// <summary>
        /// Only clears the signature. Nothing is rebuilt until Tick next compares a fresh Snapshot
        /// against it.
        /// </summary>
        internal void Invalidate() { signature = null; }

        private void Build()
        {
            ModMenuTheme.Font = FindFont();

            // A 62% black backdrop over the whole screen. Because it is a raycast target, pointer
            // clicks outside the window land on it and not on the UI behind it.
            var scrim = ModMenuTheme.Box(transform, "Backdrop", 0, 0, 1, 1, new Color(0f, 0f, 0f, 0.62f));
            scrim.GetComponent<Image>().raycastTarget = true;

            // The window fills 66% of the screen width and 89% of its height, given as anchor
            // fractions.
            var panel = ModMenuTheme.Box(transform, "Window", 0.17f, 0.055f, 0.83f, 0.945f, ModMenuTheme.Panel);
            window = panel;
            var frame = panel.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.55f, 0.4f, 0.2f, 0.9f);
            frame.effectDistance = new Vector2(2, -2);
            // The decorative rules turn off raycastTarget so they never catch pointer input meant
            // for the controls.
            ModMenuTheme.Box(panel, "Top rule", 0.03f, 0.936f, 0.97f, 0.944f, ModMenuTheme.Gold)
                .GetComponent<Image>().raycastTarget = false;
            ModMenuTheme.Box(panel, "Bottom rule", 0.03f, 0.145f, 0.97f, 0.151f, new Color(0.68f, 0.49f, 0.24f, 0.7f))
                .GetComponent<Image>().raycastTarget = false;

            ModMenuTheme.Caption(panel, "MOD SETTINGS", 0.04f, 0.855f, 0.70f, 0.925f, 26, ModMenuTheme.Gold, FontStyles.Bold);
            subtitle = ModMenuTheme.Caption(panel, "", 0.04f, 0.80f, 0.96f, 0.855f, 14, ModMenuTheme.Muted);

            // The list sits between the subtitle (above 0.795) and the bottom rule (below 0.151).
            // The viewport takes 96.5% of its width and the scrollbar track uses 0.97 to 1.
            area = ModMenuTheme.Box(panel, "List", 0.04f, 0.175f, 0.96f, 0.795f);
            var viewport = ModMenuTheme.Box(area, "Viewport", 0, 0, 0.965f, 1f, ModMenuTheme.Inset);
            viewport.gameObject.AddComponent<RectMask2D>();

            // The content is anchored to the viewport's top edge with a top pivot. Rows are placed
            // downward with negative y, and BuildRows sets the total height through sizeDelta.y.
            rows = ModMenuTheme.Box(viewport, "Content", 0, 1, 1, 1);
            rows.anchorMin = new Vector2(0, 1);
            rows.anchorMax = new Vector2(1, 1);
            rows.pivot = new Vector2(0.5f, 1);
            rows.anchoredPosition = Vector2.zero;
            // 58 is the same minimum height that BuildRows keeps.
            rows.sizeDelta = new Vector2(0, 58);

            var track = ModMenuTheme.Box(area, "Scrollbar", 0.97f, 0, 1f, 1f, ModMenuTheme.ScrollTrack);
            var thumb = ModMenuTheme.Box(track, "Handle", 0, 0, 1, 1, ModMenuTheme.Gold);
            var scroll = track.gameObject.AddComponent<Scrollbar>();
            scroll.handleRect = thumb;
            scroll.targetGraphic = thumb.GetComponent<Image>();
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            scroll.direction = Scrollbar.Direction.BottomToTop;

            var scrollRect = area.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.content = rows;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // With no inertia and clamped movement, scrolling stops exactly at the ends with no
            // overshoot or coasting.
            scrollRect.inertia = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.verticalScrollbar = scroll;
            // The scroll helper gets a step of 58 * 0.45 = 26.1 pixels.
            ModMenuScroll.Attach(scrollRect, rows, viewport, RowStep * 0.45f);

            // Preview pane beside the settings list. Shown only when a module registers a preview.
            previewHost = ModMenuTheme.Box(panel, "Preview", 0.695f, 0.175f, 0.96f, 0.795f, ModMenuTheme.Inset);
            // These anchors, 0.695 to 0.96, overlap the list's full width. BuildRows narrows the
            // list to end at 0.655 whenever this pane is shown, which leaves a 0.04 gap between
            // them. The RectMask2D clips any previews that stack past the pane's height.
            previewHost.gameObject.AddComponent<RectMask2D>();
            var previewFrame = previewHost.gameObject.AddComponent<Outline>();
            previewFrame.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.55f);
            previewFrame.effectDistance = new Vector2(1, -1);
            previewHost.gameObject.SetActive(false);

            // The Back button goes left of the status line, which takes the rest of the bottom
            // strip.
            ModMenuTheme.Control(panel, "Back", 0.04f, 0.045f, 0.19f, 0.12f, Back);
            status = ModMenuTheme.Caption(panel, "", 0.21f, 0.045f, 0.96f, 0.12f, 14, ModMenuTheme.Muted);

            // open is still null here, so the first fill is the module list.
            BuildRows();
        }

        /// <summary>
        /// Goes up one level per call. From a module's settings it returns to the module list,
        /// scrolled to the top with the first control selected. From the list it asks the plugin to
        /// close the screen.
        /// </summary>
        private void Back()
        {
            if (open != null)
            {
                open = null;
                resetScroll = true;
                Invalidate();
                BuildRows();
            }
            else
            {
                ModMenuPlugin.CloseScreen();
            }
        }

        private void BuildRows()
        {
            // A rebuild of the same view keeps the selection at the same place in the control
            // order, so a gamepad can press the same arrow again. A new view starts at the first.
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // FindIndex gives -1 when the selection is not in the old order, for example nothing
            // selected or the Back button, and Max turns that into 0. Example: index 3 was
            // selected and the rebuild yields only 3 controls, so the clamp when selecting picks
            // index 2.
            int keep = resetScroll ? 0 : System.Math.Max(0, order.FindIndex(s => s.gameObject == selected));
            // Each child is hidden at once, because Destroy only takes effect later in the frame.
            // Until then the old rows would otherwise still draw and take input beside the new
            // ones.
            for (int i = rows.childCount - 1; i >= 0; i--)
            {
                var child = rows.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            order.Clear();
            // The signature is taken before the rows are built, so Tick rebuilds again only if the
            // state changes after this point.
            signature = Snapshot();

            // A module that has been disposed while open is shown as the module list. open stays
            // set, so Snapshot still writes its Id.
            bool detail = open != null && !open.Disposed;
            bool hasPreview = detail && open.Settings.Any(s => s is ModPreview && !s.Removed);

            // Give the settings list less width while a preview occupies the right pane.
            area.anchorMin = new Vector2(0.04f, 0.175f);
            area.anchorMax = new Vector2(hasPreview ? 0.655f : 0.96f, 0.795f);
            previewHost.gameObject.SetActive(hasPreview);

            if (resetScroll)
            {
                resetScroll = false;
                rows.anchoredPosition = Vector2.zero;
            }

            // The first row starts 6 px below the content top. Each builder returns the offset
            // just past its last row.
            float offset = 6;
            // The module list counts the shown settings of every live module.
            int count = detail ? 0 : ModMenuApi.Registered.Where(m => !m.Disposed).Sum(m => m.Settings.Count(s => !s.Removed));
            // In the settings view, count starts at 0 and BuildSettings adds one per shown
            // setting, including notes and previews.
            if (!detail) offset = BuildModules(offset);
            else offset = BuildSettings(open, offset, ref count);

            // The content is never shorter than 58 px, even for a view with no rows.
            rows.sizeDelta = new Vector2(0, Mathf.Max(offset, 58));
            // Example: a module named Audio with one shown setting reads "Audio  /  1 setting".
            subtitle.text = detail ? open.Name + "  /  " + count + " setting" + (count == 1 ? "" : "s")
                                   : "Choose a mod to adjust. Key bindings stay in Options > Controls.";
            // With no live module, the status shows the menu's own version line. Otherwise it
            // shows the setting count and the API version.
            status.text = ModMenuApi.Registered.Count(m => !m.Disposed) == 0
                ? "FATE Mod Menu 0.4.2 / API v" + ModMenuApi.ApiVersion
                : count + " setting" + (count == 1 ? "" : "s") + " / API v" + ModMenuApi.ApiVersion;
            // An unexpired flash message wins over the text just set, so a rebuild does not wipe a
            // fresh message.
            if (!string.IsNullOrEmpty(flash) && Time.unscaledTime < flashUntil) status.text = flash;

            // The preview pane is rebuilt on every BuildRows that shows it. It is sized from the
            // window's current width.
            if (hasPreview) BuildPreviewPane(open);

            ChainNavigation();
            // Every rebuild selects a control so keyboard and gamepad input has a target.
            if (order.Count > 0 && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(order[System.Math.Min(keep, order.Count - 1)].gameObject);
        }

        /// <summary>
        /// Lists live modules that have at least one setting not removed, sorted by name with
        /// ordinal comparison, so every uppercase letter sorts before any lowercase one.
        /// </summary>
        private float BuildModules(float offset)
        {
            var modules = ModMenuApi.Registered.Where(m => !m.Disposed && m.Settings.Any(s => !s.Removed))
                                               .OrderBy(m => m.Name, System.StringComparer.Ordinal).ToArray();
            // With no modules, a 64 px message row is drawn and the offset moves 80. No selectable
            // is added, so nothing is selected afterwards.
            if (modules.Length == 0)
            {
                var none = Row(offset, 64);
                ModMenuTheme.Caption(none, "No mod settings are registered yet. A mod appears here once it registers with FATE Mod Menu.",
                                     0.02f, 0, 0.98f, 1, 15, ModMenuTheme.Muted);
                return offset + 80;
            }

            foreach (var module in modules)
            {
                var target = module;
                int configured = module.Settings.Count(s => !s.Removed);
                var row = Row(offset, ModuleRowHeight);
                offset += ModuleRowStep;
                // The trailing text reads "1 setting" or, for example, "3 settings". A click opens
                // the module and rebuilds at once instead of waiting for Tick.
                order.Add(RowButton(row, module.Name, configured + (configured == 1 ? " setting" : " settings"),
                                    () => { open = target; resetScroll = true; Invalidate(); BuildRows(); }));
            }
            return offset;
        }

        /// <summary>
        /// Draws one heading per distinct category with the shown settings of that category under
        /// it, and returns the offset past the last row. Settings already removed are skipped.
        /// </summary>
        private float BuildSettings(ModModule module, float offset, ref int count)
        {
            var shown = module.Settings.Where(s => !s.Removed).ToArray();
            var groups = shown.Select(s => s.Category).Distinct().ToArray();
            for (int g = 0; g < groups.Length; g++)
            {
                var category = groups[g];

                var header = Row(offset, HeadingHeight);
                offset += HeadingStep;
                var band = header.gameObject.AddComponent<Image>();
                band.color = ModMenuTheme.Header;
                band.raycastTarget = false;
                ModMenuTheme.Box(header, "Divider", 0.015f, 0, 0.985f, 0.03f, new Color(0.68f, 0.49f, 0.24f, 0.7f))
                    .GetComponent<Image>().raycastTarget = false;
                ModMenuTheme.Caption(header, category, 0.02f, 0.06f, 0.62f, 0.96f, 19, ModMenuTheme.Gold, FontStyles.Bold);
                // Defaults resets only this category. It only invalidates, so the rows change on
                // the next Tick.
                order.Add(ModMenuTheme.Control(header, "Defaults", 0.80f, 0.14f, 0.985f, 0.88f,
                                               () => { module.ResetCategory(category); Invalidate(); }));

                foreach (var setting in shown.Where(s => s.Category == category))
                {
                    // Every shown setting is counted here, including notes and previews that add
                    // no selectable control.
                    count++;
                    if (setting is ModNote note)
                    {
                        var noteRow = Row(offset, NoteHeight);
                        // Note rows are 40 px tall but move the offset by HeadingHeight, 46.
                        offset += HeadingHeight;
                        ModMenuTheme.Caption(noteRow, note.Content, 0.02f, 0, 0.98f, 1, 14, ModMenuTheme.Muted);
                        continue;
                    }

                    // A preview takes no row in the list. It is drawn in the preview pane instead.
                    if (setting is ModPreview) continue;

                    // A colour setting uses four rows: a label row with swatch, hex field and
                    // Copy, then one slider per channel. That moves the offset 4 * 58 = 232 px.
                    if (setting is ModColor colorSetting)
                    {
                        var target = colorSetting;
                        var colorRow = Row(offset, RowHeight);
                        offset += RowStep;
                        ModMenuTheme.Caption(colorRow, target.Label, 0.02f, 0, 0.4f, 1, 16, ModMenuTheme.Text);

                        var swatch = ModMenuTheme.Box(colorRow, "Swatch", 0.42f, 0.22f, 0.50f, 0.78f, target.Value);
                        var swatchFrame = swatch.gameObject.AddComponent<Outline>();
                        swatchFrame.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.9f);
                        swatchFrame.effectDistance = new Vector2(1, -1);

                        var hexBox = ModMenuTheme.Box(colorRow, "Hex", 0.52f, 0.18f, 0.845f, 0.82f, ModMenuTheme.Inset);
                        var hexOutline = hexBox.gameObject.AddComponent<Outline>();
                        hexOutline.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.7f);
                        hexOutline.effectDistance = new Vector2(1, -1);
                        var hexLabel = ModMenuTheme.Caption(hexBox, target.Hex, 0.06f, 0, 0.94f, 1, 15, ModMenuTheme.Text);
                        // The hex field reads and writes through Hex and SetHex, and reports its
                        // messages through Flash.
                        ModMenuHexField.Attach(hexBox, hexLabel, () => target.Hex, value => target.SetHex(value),
                                               message => Flash(message));

                        order.Add(ModMenuTheme.Control(colorRow, "Copy", 0.855f, 0.18f, 0.99f, 0.82f,
                                                       () => Copy(target.Hex)));

                        // index is copied because all the lambdas below would otherwise share the
                        // one loop variable ch and all see 3.
                        for (int ch = 0; ch < 3; ch++)
                        {
                            int index = ch;
                            var sliderRow = Row(offset, RowHeight);
                            offset += RowStep;
                            SliderRow(sliderRow, ChannelName(index),
                                      () => target.Channel(index),
                                      p => target.SetChannel(index, p),
                                      dir => target.SetChannel(index, target.Channel(index) + dir * 5f / 255f),
                                      v => Mathf.RoundToInt(target.Channel(index) * 255f).ToString());
                        }
                        continue;
                    }

                    // The row holds a play or stop icon, an optional remove cross, the name, an
                    // enabled checkbox, and the loop text between < and > glyphs. The icon
                    // reflects IsPlaying at build time, and the click handler checks IsPlaying
                    // again when pressed.
                    if (setting is ModTrack track)
                    {
                        var trackRow = Row(offset, RowHeight);
                        offset += RowStep;
                        bool playing = track.IsPlaying;
                        order.Add(ModMenuTheme.Icon(trackRow, playing ? ModMenuTheme.Square() : ModMenuTheme.Triangle(),
                                       0f, 0.22f, 0.04f, 0.78f, playing ? new Color(0.85f, 0.55f, 0.30f) : ModMenuTheme.Gold,
                                       () => { if (track.IsPlaying) track.Stop(); else track.Preview(); Invalidate(); }));

                        var labelLeft = 0.046f;
                        // The name starts at 0.086 instead of 0.046 when a remove cross takes the
                        // space after the play icon.
                        if (track.RemoveAction != null)
                        {
                            order.Add(ModMenuTheme.Icon(trackRow, ModMenuTheme.Cross(), 0.046f, 0.30f, 0.078f, 0.70f,
                                           new Color(0.78f, 0.42f, 0.32f), () => { track.Remove(); Invalidate(); }));
                            labelLeft = 0.086f;
                        }
                        var name = ModMenuTheme.Caption(trackRow, track.Label, labelLeft, 0, 0.55f, 1, 16, ModMenuTheme.Text, FontStyles.Bold);
                        name.overflowMode = TextOverflowModes.Ellipsis;

                        // The checkbox's action goes through ModMenuPress.Pressed. Its Button gets
                        // no click listener of its own.
                        order.Add(Checkbox(trackRow, track.Enabled, () => { track.ToggleEnabled(); Invalidate(); }));

                        order.Add(Glyph(trackRow, "<", 0.605f, 0.30f, 0.635f, 0.72f, () => { track.NudgeLoop(-1); Invalidate(); }));
                        var loop = ModMenuTheme.Caption(trackRow, track.LoopText, 0.64f, 0.58f, 0.965f, 1, 12, ModMenuTheme.Gold,
                                                        FontStyles.Normal, TextAlignmentOptions.Center);
                        ModMenuTrackRow.Attach(trackRow, track, loop);
                        order.Add(Glyph(trackRow, ">", 0.968f, 0.30f, 0.998f, 0.72f, () => { track.NudgeLoop(1); Invalidate(); }));
                        continue;
                    }

                    // Every remaining setting gets one row before its type is checked, so a
                    // setting of none of the types below still takes an empty 58 px slot.
                    var row = Row(offset, RowHeight);
                    offset += RowStep;

                    if (setting is ModToggle toggle)
                    {
                        ModMenuTheme.Caption(row, setting.Label, 0.02f, 0, 0.56f, 1, 16, ModMenuTheme.Text);
                        // The button text shows the current value. A click stores the opposite
                        // value.
                        order.Add(ModMenuTheme.Control(row, toggle.Value ? "On" : "Off", 0.62f, 0.16f, 1f, 0.86f,
                                                       () => { toggle.SetValue(!toggle.Value); Invalidate(); }));
                    }
                    else if (setting is ModSlider slider)
                    {
                        // Slider values are read and changed through the setting's Normalized,
                        // Seek, Nudge and Text.
                        SliderRow(row, slider.Label, () => slider.Normalized, p => slider.Seek(p),
                                  slider.Nudge, v => slider.Text);
                    }
                    else if (setting is ModChoice choice)
                    {
                        ModMenuTheme.Caption(row, setting.Label, 0.02f, 0, 0.56f, 1, 16, ModMenuTheme.Text);
                        // The choice shows its current text between arrows that call Cycle with -1
                        // or +1.
                        NumberRow(row, choice.Text, choice.Cycle);
                    }
                    else if (setting is ModAction action)
                    {
                        // A wide action fills the right 55% of the row with its label on the
                        // button. Otherwise the label sits on the left with a Run button.
                        if (action.Wide)
                        {
                            order.Add(ModMenuTheme.Control(row, action.Label, 0.45f, 0.06f, 0.996f, 0.94f,
                                                           () => { action.Invoke(); Invalidate(); }));
                        }
                        else
                        {
                            ModMenuTheme.Caption(row, setting.Label, 0.02f, 0, 0.56f, 1, 16, ModMenuTheme.Text);
                            order.Add(ModMenuTheme.Control(row, "Run", 0.62f, 0.16f, 1f, 0.86f,
                                                           () => { action.Invoke(); Invalidate(); }));
                        }
                    }
                }
            }
            return offset;
        }

        /// <summary>
        /// Any exception from setting the clipboard is turned into a failure message instead of
        /// being thrown.
        /// </summary>
        private void Copy(string hex)
        {
            try { GUIUtility.systemCopyBuffer = hex; Flash("Copied " + hex + "."); }
            catch { Flash("Could not reach the clipboard."); }
        }

        /// <summary>
        /// Uses unscaled time, so the message expires on schedule even when game time is scaled or
        /// paused. status is checked for null before it is written.
        /// </summary>
        private void Flash(string message, float seconds = 3.5f)
        {
            flash = message;
            flashUntil = Time.unscaledTime + seconds;
            if (status != null) status.text = message;
        }

        // Preview stack: each texture is centred square under its label.
        private void BuildPreviewPane(ModModule module)
        {
            // Old preview children are hidden at once for the same reason as the list rows, since
            // Destroy is deferred.
            for (int i = previewHost.childCount - 1; i >= 0; i--)
            {
                var child = previewHost.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            var previews = module.Settings.OfType<ModPreview>().Where(p => !p.Removed).ToArray();
            // Uses 26.5% of the window width, or 190 px before the window has a real width (1 px
            // or less). Example: an 800 px window gives 212, and 212 - 26 = 186 for size.
            float available = window != null && window.rect.width > 1f ? window.rect.width * 0.265f : 190f;
            float size = Mathf.Clamp(available - 26, 80, 260);

            float offset = 10;
            foreach (var preview in previews)
            {
                // Each image is a square no larger than its ImageHeight or size, held to 80..260.
                // Example: ImageHeight 64 with size 186 gives 80.
                float dim = Mathf.Clamp(Mathf.Min(preview.ImageHeight, size), 80, 260);
                var label = ModMenuTheme.Caption(previewHost, preview.Label, 0, 0, 1, 0, 14, ModMenuTheme.Muted,
                                                 FontStyles.Normal, TextAlignmentOptions.Center);
                // The label is 22 px tall at the current offset. Its frame begins 26 px lower.
                Pin(label.rectTransform, -offset, 22);
                offset += 26;

                var frame = ModMenuTheme.Box(previewHost, "Frame", 0.5f, 0.5f, 0.5f, 0.5f, ModMenuTheme.Panel);
                frame.anchorMin = new Vector2(0.5f, 1); frame.anchorMax = new Vector2(0.5f, 1); frame.pivot = new Vector2(0.5f, 1);
                // The frame hangs from the top centre of the pane, offset pixels down.
                frame.anchoredPosition = new Vector2(0, -offset);
                frame.sizeDelta = new Vector2(dim, dim);
                var frameLine = frame.gameObject.AddComponent<Outline>();
                frameLine.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.75f);
                frameLine.effectDistance = new Vector2(1, -1);

                var texture = preview.Texture;
                if (texture == null)
                {
                    ModMenuTheme.Caption(frame, "Preview unavailable", 0.06f, 0.06f, 0.94f, 0.94f, 12, ModMenuTheme.Muted,
                                         FontStyles.Normal, TextAlignmentOptions.Center);
                }
                else
                {
                    var raw = ModMenuTheme.Box(frame, "Image", 0.04f, 0.04f, 0.96f, 0.96f).gameObject.AddComponent<RawImage>();
                    raw.texture = texture;
                    raw.color = Color.white;
                    raw.raycastTarget = false;
                }
                // The next preview starts 14 px below this frame.
                offset += dim + 14;
            }
        }

        /// <summary>
        /// Makes the whole row one button, using the row's background Image as the tinted graphic.
        /// The label goes on the left and the trailing text is right-aligned.
        /// </summary>
        private Button RowButton(RectTransform row, string label, string trailing, System.Action clicked)
        {
            var background = row.gameObject.AddComponent<Image>();
            background.color = ModMenuTheme.RowFill;
            var frame = row.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.7f);
            frame.effectDistance = new Vector2(1, -1);
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.86f, 0.62f, 1f);
            colors.pressedColor = new Color(0.8f, 0.59f, 0.32f, 1f);
            colors.selectedColor = new Color(1f, 0.9f, 0.7f, 1f);
            button.colors = colors;
            ModMenuTheme.Caption(row, label, 0.03f, 0, 0.68f, 1, 18, ModMenuTheme.Text);
            ModMenuTheme.Caption(row, trailing, 0.70f, 0, 0.97f, 1, 15, ModMenuTheme.Muted, FontStyles.Normal, TextAlignmentOptions.MidlineRight);
            button.onClick.AddListener(() => clicked());
            return button;
        }

        /// <summary>
        /// Each arrow calls step with -1 or +1 and then invalidates, so the value text changes on
        /// the next Tick.
        /// </summary>
        private void NumberRow(RectTransform row, string value, System.Action<int> step)
        {
            order.Add(ModMenuTheme.Control(row, "<", 0.58f, 0.16f, 0.66f, 0.86f, () => { step(-1); Invalidate(); }));
            var label = ModMenuTheme.Caption(row, value, 0.665f, 0.16f, 0.90f, 0.86f, 16, ModMenuTheme.Text,
                                             FontStyles.Normal, TextAlignmentOptions.Center);
            label.overflowMode = TextOverflowModes.Ellipsis;
            order.Add(ModMenuTheme.Control(row, ">", 0.905f, 0.16f, 1f, 0.86f, () => { step(1); Invalidate(); }));
        }

        /// <summary>
        /// read is called again for each value shown, so the fill, handle and value text match the
        /// setting when the row is built. Later updates during a drag are left to ModMenuSlider.
        /// </summary>
        private void SliderRow(RectTransform row, string label, System.Func<float> read, System.Action<float> seek,
                               System.Action<int> nudge, System.Func<float, string> format)
        {
            ModMenuTheme.Caption(row, label, 0.09f, 0.46f, 0.60f, 1, 16, ModMenuTheme.Text);
            var value = ModMenuTheme.Caption(row, format(read()), 0.60f, 0.46f, 0.91f, 1, 16, ModMenuTheme.Gold,
                                             FontStyles.Normal, TextAlignmentOptions.MidlineRight);
            var track = ModMenuTheme.Box(row, "Track", 0.09f, 0.06f, 0.91f, 0.4f, ModMenuTheme.Inset);
            // The fill spans from 0 to the value clamped to 0..1.
            var fill = ModMenuTheme.Box(track, "Fill", 0, 0, Mathf.Clamp01(read()), 1, ModMenuTheme.Gold);
            fill.GetComponent<Image>().raycastTarget = false;
            var handle = ModMenuTheme.Box(track, "Handle", 0, 0, 0, 1, new Color(1f, 0.94f, 0.78f, 1f));
            handle.anchorMin = new Vector2(Mathf.Clamp01(read()), 0);
            handle.anchorMax = new Vector2(Mathf.Clamp01(read()), 1);
            // The handle's anchors form a zero-width line at the value. A sizeDelta of 8 makes it
            // 8 px wide and 8 px taller than the track, centred on that line.
            handle.sizeDelta = new Vector2(8, 8);
            handle.anchoredPosition = Vector2.zero;
            handle.GetComponent<Image>().raycastTarget = false;
            ModMenuSlider.Attach(track, fill, value, read, seek, format);

            // Arrow clicks call nudge and then invalidate, so the change shows on the next Tick.
            order.Add(ModMenuTheme.Control(row, "<", 0f, 0.14f, Gutter, 0.86f, () => { nudge(-1); Invalidate(); }));
            order.Add(ModMenuTheme.Control(row, ">", 1f - Gutter, 0.14f, 1f, 0.86f, () => { nudge(1); Invalidate(); }));
        }

        // Compact accessory button (arrow glyph) that shares a row without crowding the label.
        private Button Glyph(RectTransform row, string glyph, float left, float bottom, float right, float top, System.Action clicked)
        {
            var box = ModMenuTheme.Box(row, glyph, left, bottom, right, top, new Color(0.22f, 0.16f, 0.1f, 0.55f));
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box.GetComponent<Image>();
            var colors = button.colors;
            // The glyph is dimmed to 35% opacity until it is highlighted or selected.
            colors.normalColor = new Color(1f, 1f, 1f, 0.35f);
            colors.highlightedColor = new Color(1f, 0.86f, 0.62f, 1f);
            colors.pressedColor = new Color(0.8f, 0.59f, 0.32f, 1f);
            colors.selectedColor = new Color(1f, 0.9f, 0.7f, 1f);
            button.colors = colors;
            ModMenuTheme.Caption(box, glyph, 0.02f, 0, 0.98f, 1, 18, ModMenuTheme.Gold, FontStyles.Bold, TextAlignmentOptions.Center);
            button.onClick.AddListener(() => clicked());
            return button;
        }

        // Plain checkbox, vertically centred against the track row.
        private Button Checkbox(RectTransform row, bool on, System.Action toggle)
        {
            var box = ModMenuTheme.Box(row, "Check", 0.565f, 0.24f, 0.595f, 0.76f, ModMenuTheme.Inset);
            var frame = box.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.62f, 0.47f, 0.26f, 0.95f);
            frame.effectDistance = new Vector2(1, -1);
            // The inner gold square reflects on only at build time. The toggle's Invalidate gets
            // it redrawn.
            if (on)
                ModMenuTheme.Box(box, "On", 0.18f, 0.18f, 0.82f, 0.82f, ModMenuTheme.Gold).GetComponent<Image>().raycastTarget = false;
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box.GetComponent<Image>();
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.86f, 0.62f, 1f);
            colors.pressedColor = new Color(0.8f, 0.59f, 0.32f, 1f);
            colors.selectedColor = new Color(1f, 0.9f, 0.7f, 1f);
            button.colors = colors;
            box.gameObject.AddComponent<ModMenuPress>().Pressed = toggle;
            return button;
        }

        /// <summary>
        /// Adds a full-width row under rows, hung from the content top offset pixels down. The
        /// caller is responsible for moving offset past it.
        /// </summary>
        private RectTransform Row(float offset, float height)
        {
            var row = ModMenuTheme.Box(rows, "Row", 0, 1, 1, 1);
            row.anchorMin = new Vector2(0, 1);
            row.anchorMax = new Vector2(1, 1);
            row.pivot = new Vector2(0.5f, 1);
            row.anchoredPosition = new Vector2(0, -offset);
            row.sizeDelta = new Vector2(0, height);
            return row;
        }

        /// <summary>
        /// Gives any rect the same top-hung, full-width placement as Row. Preview labels pass a
        /// negative top.
        /// </summary>
        private static void Pin(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, top);
            rect.sizeDelta = new Vector2(0, height);
        }

        /// <summary>
        /// Makes up/down navigation explicit and wrapping, in build order. With 3 controls, index 0
        /// goes up to (0 + 2) % 3 = 2, and index 2 goes down to 0. With fewer than two controls,
        /// the default navigation is left in place.
        /// </summary>
        private void ChainNavigation()
        {
            if (order.Count < 2) return;
            for (int i = 0; i < order.Count; i++)
            {
                var nav = order[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = order[(i + order.Count - 1) % order.Count];
                nav.selectOnDown = order[(i + 1) % order.Count];
                order[i].navigation = nav;
            }
        }

        internal void Tick()
        {
            // Typing into a hex field must not be read as Back, and a drag must not rebuild the row
            // out from under the pointer.
            if (ModMenuHexField.Editing) return;

            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            // Escape or the gamepad east button acts as Back, and the rest of this Tick is
            // skipped.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) ||
                (gamepad != null && gamepad.buttonEast.wasPressedThisFrame))
            {
                Back();
                return;
            }

            if (ModMenuSlider.Dragging) return;
            string snapshot = Snapshot();
            // A rebuild happens only when the snapshot text has changed, and the new text is
            // stored first.
            if (snapshot != signature) { signature = snapshot; BuildRows(); }
        }

        /// <summary>
        /// Writes the open module's Id, or "&lt;mods&gt;" for the list, followed by every
        /// registered module's Id and each setting's Id and Describe text. Disposed modules and
        /// removed settings are included, so any change in Describe output causes a rebuild.
        /// </summary>
        private string Snapshot()
        {
            var text = new StringBuilder(256);
            text.Append(open == null ? "<mods>" : open.Id).Append('\n');
            foreach (var module in ModMenuApi.Registered)
            {
                text.Append(module.Id).Append('#');
                foreach (var setting in module.Settings)
                    text.Append(setting.Id).Append('=').Append(setting.Describe()).Append(';');
            }
            return text.ToString();
        }

        /// <summary>
        /// 0 is Red, 1 is Green, and any other index is Blue.
        /// </summary>
        private static string ChannelName(int index) { return index == 0 ? "Red" : index == 1 ? "Green" : "Blue"; }

        private static TMP_FontAsset FindFont()
        {
            // FindObjectsOfTypeAll also returns inactive objects. Labels under a menu screen, this
            // one or an earlier one, are skipped. The result is null when no other text with a
            // font is found, and is stored in ModMenuTheme.Font before any caption is built.
            foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                if (text != null && text.font != null && text.GetComponentInParent<ModMenuScreen>(true) == null)
                    return text.font;
            return null;
        }
    }
}
