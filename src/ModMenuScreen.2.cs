/*
 * Builds and runs a full-screen settings overlay with two pages: a list of registered mod modules,
 * and a detail page of one module's settings with an optional preview pane beside it. Create makes
 * the component and calls Build once for the fixed frame; BuildRows then tears down and rebuilds
 * every row from the registry. Tick runs the loop: Escape or the gamepad's east button goes back,
 * and a text snapshot of the registry is compared with the stored signature so any outside change
 * triggers a rebuild. Invalidate clears that signature to force a rebuild on the next Tick. Each
 * rebuild refills the order list, which drives gamepad navigation and keeps focus in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    internal sealed class ModMenuScreen : MonoBehaviour
    {
        // Heights stay constant at every resolution. Clamped positions are not
        // automatically constant heights.
        private const float HeadingHeight = 46f;
        /// <summary>
        /// The step minus the height is the gap under a row: 58 - 46 leaves 12 units below a
        /// category heading, and RowStep leaves 6 below a setting row.
        /// </summary>
        private const float HeadingStep = 58f;
        private const float RowHeight = 52f;
        private const float RowStep = 58f;
        private const float NoteHeight = 40f;
        /// <summary>
        /// A module row is 50 tall on a 56 step, so module rows sit 6 units apart.
        /// </summary>
        private const float ModuleRowHeight = 50f;
        private const float ModuleRowStep = 56f;
        /// <summary>
        /// Right edge, as a fraction of the row width, of the outward `&lt;` nudge button in
        /// SliderRow; the slider label starts at 0.09, just past it.
        /// </summary>
        private const float Gutter = 0.075f;
        /// <summary>
        /// Scroll content that every Row is parented to; BuildRows empties it and resets its height
        /// on each rebuild.
        /// </summary>
        private RectTransform rows;
        private RectTransform area;
        private RectTransform previewHost;
        /// <summary>
        /// The window frame, kept so BuildPreviewPane can size previews from its current pixel
        /// width.
        /// </summary>
        private RectTransform window;
        private TextMeshProUGUI subtitle;
        private TextMeshProUGUI status;
        /// <summary>
        /// Text from the last Snapshot taken; Tick rebuilds when a new snapshot differs, and null
        /// always differs.
        /// </summary>
        private string signature;
        /// <summary>
        /// Module whose detail page is shown, or null for the module list.
        /// </summary>
        private ModModule open;
        /// <summary>
        /// Set when the page changes so the next BuildRows scrolls to the top and selects the first
        /// control.
        /// </summary>
        private bool resetScroll;
        /// <summary>
        /// A temporary status message and the unscaled time it expires; BuildRows keeps putting it
        /// back into the status line until then.
        /// </summary>
        private string flash;
        private float flashUntil;
        /// <summary>
        /// Selectable controls in creation order, top to bottom, used for the wrapping navigation
        /// chain and to restore the selection after a rebuild.
        /// </summary>
        private readonly List<Selectable> order = new List<Selectable>();

        /// <summary>
        /// Makes the overlay as the last child of the canvas, stretched over its whole rect with
        /// zero offsets, so it draws above earlier siblings, then builds its frame and first page.
        /// </summary>
        internal static ModMenuScreen Create(Transform canvas)
        {
            GameObject host = new GameObject("FATE Mod Menu", typeof(RectTransform));
            RectTransform root = (RectTransform)host.transform;
            root.SetParent(canvas, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.SetAsLastSibling();

            ModMenuScreen screen = host.AddComponent<ModMenuScreen>();
            screen.Build();
            return screen;
        }

        internal void Invalidate()
        {
            signature = null;
        }

        /// <summary>
        /// Builds the fixed frame once: backdrop, window, title, scrolling list, hidden preview
        /// pane, Back button and status line. Only the list content and the preview pane's children
        /// are replaced later, and BuildRows at the end fills the first page.
        /// </summary>
        private void Build()
        {
            ModMenuTheme.Font = FindFont();

            // The backdrop stays a raycast target so pointer clicks land on it and not on game UI
            // behind the overlay.
            Graphic backdrop = ModMenuTheme.Box(transform, "Backdrop", 0f, 0f, 1f, 1f, new Color(0f, 0f, 0f, 0.62f))
                .GetComponent<Image>();
            backdrop.raycastTarget = true;

            RectTransform framed = ModMenuTheme.Box(transform, "Window", 0.17f, 0.055f, 0.83f, 0.945f,
                ModMenuTheme.Panel);
            window = framed;
            Outline frame = framed.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(0.55f, 0.4f, 0.2f, 0.9f);
            frame.effectDistance = new Vector2(2f, -2f);
            (ModMenuTheme.Box(framed, "Top rule", 0.03f, 0.936f, 0.97f, 0.944f, ModMenuTheme.Gold)
                .GetComponent<Image>()).raycastTarget = false;
            (ModMenuTheme.Box(framed, "Bottom rule", 0.03f, 0.145f, 0.97f, 0.151f,
                new Color(0.68f, 0.49f, 0.24f, 0.7f)).GetComponent<Image>()).raycastTarget = false;
            ModMenuTheme.Caption(framed, "MOD SETTINGS", 0.04f, 0.855f, 0.7f, 0.925f, 26,
                ModMenuTheme.Gold, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
            subtitle = ModMenuTheme.Caption(framed, "", 0.04f, 0.8f, 0.96f, 0.855f, 14,
                ModMenuTheme.Muted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);

            // The list area spans the window by default; BuildRows narrows it to 0.655 when a
            // preview pane takes the right side.
            area = ModMenuTheme.Box(framed, "List", 0.04f, 0.175f, 0.96f, 0.795f);
            RectTransform viewport = ModMenuTheme.Box(area, "Viewport", 0f, 0f, 0.965f, 1f, ModMenuTheme.Inset);
            viewport.gameObject.AddComponent<RectMask2D>();
            rows = ModMenuTheme.Box(viewport, "Content", 0f, 1f, 1f, 1f);
            // Top-anchored and grown explicitly by each build. A stretched
            // content rect would end each rebuild back at the viewport bottom.
            rows.anchorMin = new Vector2(0f, 1f);
            rows.anchorMax = new Vector2(1f, 1f);
            rows.pivot = new Vector2(0.5f, 1f);
            rows.anchoredPosition = Vector2.zero;
            // Starts at 58 tall, the same floor BuildRows applies to an empty or short page.
            rows.sizeDelta = new Vector2(0f, 58f);
            RectTransform gutter = ModMenuTheme.Box(area, "Scrollbar", 0.97f, 0f, 1f, 1f, ModMenuTheme.ScrollTrack);
            RectTransform handle = ModMenuTheme.Box(gutter, "Handle", 0f, 0f, 1f, 1f, ModMenuTheme.Gold);
            Scrollbar bar = gutter.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handle.GetComponent<Image>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            ScrollRect scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = rows;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.inertia = false;
            // Clamped movement with no inertia stops the list dead at its ends instead of
            // overshooting and bouncing back.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = bar;

            ModMenuScroll.Attach(scroll, rows, viewport, 26.1f);

            // Sits at 0.695 to 0.96, right of where the narrowed list ends at 0.655, and stays
            // hidden until a module with a preview is opened.
            previewHost = ModMenuTheme.Box(framed, "Preview", 0.695f, 0.175f, 0.96f, 0.795f, ModMenuTheme.Inset);
            previewHost.gameObject.AddComponent<RectMask2D>();
            Outline hostFrame = previewHost.gameObject.AddComponent<Outline>();
            hostFrame.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.55f);
            hostFrame.effectDistance = new Vector2(1f, -1f);
            previewHost.gameObject.SetActive(false);

            ModMenuTheme.Control(framed, "Back", 0.04f, 0.045f, 0.19f, 0.12f, Back);
            status = ModMenuTheme.Caption(framed, "", 0.21f, 0.045f, 0.96f, 0.12f, 14, ModMenuTheme.Muted,
                FontStyles.Normal, TextAlignmentOptions.MidlineLeft);

            BuildRows();
        }

        /// <summary>
        /// From a module page, returns to the module list with a scroll reset and an immediate
        /// rebuild; from the module list, closes the whole screen.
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
            // A rebuild of the same page keeps the selection at the same place in the control
            // order, so a gamepad can press the same arrow again. A new page starts at the first.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // FindIndex gives -1 when the selected object is not in the old order, such as a click
            // outside the list, and Math.Max turns that into 0.
            int keep = resetScroll ? 0 : Math.Max(0, order.FindIndex(s => s.gameObject == selected));
            for (int i = rows.childCount - 1; i >= 0; i--)
            {
                GameObject stale = rows.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame, so each old row is
                // deactivated first and vanishes from view and input right away.
                stale.SetActive(false);
                Destroy(stale);
            }
            order.Clear();
            // Storing the snapshot here means a rebuild started by a click does not trigger a
            // second one on the next Tick.
            signature = Snapshot();
            // If the open module has been disposed, the list page is shown while open stays set,
            // so the next Back only clears it.
            bool detail = open != null && !open.Disposed;
            bool framed = detail && open.Settings.Any(s => s is ModPreview && !s.Removed);
            area.anchorMin = new Vector2(0.04f, 0.175f);
            // With a live preview the list ends at 0.655, leaving the right side for the preview
            // pane.
            area.anchorMax = framed ? new Vector2(0.655f, 0.795f) : new Vector2(0.96f, 0.795f);
            previewHost.gameObject.SetActive(framed);
            if (resetScroll)
            {
                resetScroll = false;
                rows.anchoredPosition = Vector2.zero;
            }
            float offset = 6f;
            // The module list counts the shown settings of every live module.
            int count = detail ? 0 : ModMenuApi.Registered.Where(m => !m.Disposed).Sum(m => m.Settings.Count(s => !s.Removed));
            if (!detail)
            {
                offset = BuildModules(offset);
            }
            else
            {
                offset = BuildSettings(open, offset, ref count);
            }
            // The content height follows the last offset so the scrollbar matches the rows, with
            // 58 as a floor for short pages.
            rows.sizeDelta = new Vector2(0f, Mathf.Max(offset, 58f));

            subtitle.text = detail
                ? open.Name + "  /  " + count + " setting" + (count == 1 ? "" : "s")
                : "Choose a mod to adjust. Key bindings stay in Options > Controls.";
            int registered = ModMenuApi.Registered.Count(m => !m.Disposed);
            status.text = registered == 0
                ? "FATE Mod Menu 0.3.4 / API v" + ModMenuApi.ApiVersion
                : count + " setting" + (count == 1 ? "" : "s") + " / API v" + ModMenuApi.ApiVersion;
            // Time.unscaledTime keeps a flash timing out normally even when the game's time scale
            // is paused or slowed.
            if (!string.IsNullOrEmpty(flash) && Time.unscaledTime < flashUntil)
            {
                status.text = flash;
            }
            if (framed)
            {
                BuildPreviewPane(open);
            }
            ChainNavigation();
            // A control is selected so keyboard and gamepad input have a focus right after every
            // rebuild.
            if (order.Count > 0 && EventSystem.current != null)
            {
                // Min clamps the kept index when the new page has fewer controls, e.g. index 7 on
                // a page of 5 selects the fifth control.
                EventSystem.current.SetSelectedGameObject(order[Math.Min(keep, order.Count - 1)].gameObject);
            }
        }

        /// <summary>
        /// Lists live modules that have at least one shown setting, sorted by name with ordinal
        /// comparison, one clickable row each, and returns the offset below the last row. With
        /// none, one 64-tall note row is written and the offset advances by 80.
        /// </summary>
        private float BuildModules(float offset)
        {
            ModModule[] modules = ModMenuApi.Registered
                .Where(m => !m.Disposed && m.Settings.Any(s => !s.Removed))
                .OrderBy(m => m.Name, StringComparer.Ordinal).ToArray();
            if (modules.Length == 0)
            {
                RectTransform empty = Row(offset, 64f);
                ModMenuTheme.Caption(empty, "No mod settings are registered yet. " +
                    "A mod appears here once it registers with FATE Mod Menu.",
                    0.02f, 0f, 0.98f, 1f, 15, ModMenuTheme.Muted, FontStyles.Normal);
                return offset + 80f;
            }
            foreach (ModModule module in modules)
            {
                // A local copy for the click lambda, which opens that module's page with a scroll
                // reset.
                ModModule target = module;
                int settings = module.Settings.Count(s => !s.Removed);
                RectTransform row = Row(offset, ModuleRowHeight);
                offset += ModuleRowStep;
                order.Add(RowButton(row, module.Name,
                    settings + (settings == 1 ? " setting" : " settings"),
                    () => { open = target; resetScroll = true; Invalidate(); BuildRows(); }));
            }
            return offset;
        }

        /// <summary>
        /// Lays out one module's shown settings grouped under category headings and returns the
        /// offset below the last row; count grows by one for every setting visited, notes and
        /// previews included. Categories appear in order of first use because Distinct keeps the
        /// first occurrence.
        /// </summary>
        private float BuildSettings(ModModule module, float offset, ref int count)
        {
            ModSetting[] settings = module.Settings.Where(s => !s.Removed).ToArray();
            string[] categories = settings.Select(s => s.Category).Distinct().ToArray();
            for (int c = 0; c < categories.Length; c++)
            {
                string category = categories[c];
                // A category is a grouping, not an action. It must be dimmer
                // and flatter than a setting row or the list reads as ten
                // interactive choices before any settings start.
                RectTransform heading = Row(offset, HeadingHeight);
                offset += HeadingStep;
                Image shade = heading.gameObject.AddComponent<Image>();
                shade.color = ModMenuTheme.Header;
                shade.raycastTarget = false;
                (ModMenuTheme.Box(heading, "Divider", 0.015f, 0f, 0.985f, 0.03f,
                    new Color(0.68f, 0.49f, 0.24f, 0.7f)).GetComponent<Image>()).raycastTarget = false;
                ModMenuTheme.Caption(heading, category, 0.02f, 0.06f, 0.62f, 0.96f, 19,
                    ModMenuTheme.Gold, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
                // Each category heading gets a Defaults button, and every one of them calls the
                // same module-wide ResetDefaults, then forces a rebuild.
                order.Add(ModMenuTheme.Control(heading, "Defaults", 0.8f, 0.14f, 0.985f, 0.88f, () =>
                { module.ResetDefaults(); Invalidate(); }));

                foreach (ModSetting setting in settings.Where(s => s.Category == category))
                {
                    count++;
                    ModNote note = setting as ModNote;
                    if (note != null)
                    {
                        RectTransform notrow = Row(offset, NoteHeight);
                        offset += HeadingHeight;
                        ModMenuTheme.Caption(notrow, note.Content, 0.02f, 0f, 0.98f, 1f, 14,
                            ModMenuTheme.Muted, FontStyles.Normal);
                    }
                    else if (setting is ModPreview)
                    {
                        // Previews count as settings above and occupy no
                        // row of their own.
                    }
                    else if (setting is ModColor picker)
                    {
                        // A color takes four rows: label, swatch, hex field and Copy button, then
                        // a slider row for each of red, green and blue.
                        RectTransform row = Row(offset, RowHeight);
                        offset += RowStep;
                        ModMenuTheme.Caption(row, picker.Label, 0.02f, 0f, 0.4f, 1f, 16,
                            ModMenuTheme.Text, FontStyles.Normal);
                        Outline swatch = ModMenuTheme.Box(row, "Swatch", 0.42f, 0.22f, 0.5f, 0.78f, picker.Value)
                            .gameObject.AddComponent<Outline>();
                        swatch.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.9f);
                        swatch.effectDistance = new Vector2(1f, -1f);

                        ModColor target = picker;
                        RectTransform hexbox = ModMenuTheme.Box(row, "Hex", 0.52f, 0.18f, 0.845f, 0.82f,
                            ModMenuTheme.Inset);
                        Outline hexframe = hexbox.gameObject.AddComponent<Outline>();
                        hexframe.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.7f);
                        hexframe.effectDistance = new Vector2(1f, -1f);
                        TextMeshProUGUI hextext = ModMenuTheme.Caption(hexbox, target.Hex, 0.06f, 0f, 0.94f, 1f,
                            15, ModMenuTheme.Text, FontStyles.Normal);
                        // Hex edits go through SetHex, and any message the field reports shows in
                        // the status line for 3.5 seconds.
                        ModMenuHexField.Attach(hexbox, hextext, () => target.Hex,
                            value => target.SetHex(value), message => Flash(message, 3.5f));
                        order.Add(ModMenuTheme.Control(row, "Copy", 0.855f, 0.18f, 0.99f, 0.82f,
                            () => Copy(target.Hex)));

                        for (int c2 = 0; c2 < 3; c2++)
                        {
                            // Copied per iteration so each channel's lambdas keep their own index
                            // instead of the loop variable's final value.
                            int index = c2;
                            RectTransform channel = Row(offset, RowHeight);
                            offset += RowStep;
                            SliderRow(channel, ChannelName(index),
                                () => target.Channel(index),
                                value => target.SetChannel(index, value),
                                dir => target.SetChannel(index, target.Channel(index) + dir * 5f / 255f),
                                value => Mathf.RoundToInt(target.Channel(index) * 255f).ToString());
                        }
                    }
                    else
                    {
                        RectTransform row = Row(offset, RowHeight);
                        offset += RowStep;
                        if (setting is ModToggle toggle)
                        {
                            ModMenuTheme.Caption(row, setting.Label, 0.02f, 0f, 0.56f, 1f, 16, ModMenuTheme.Text,
                                FontStyles.Normal);
                            // The button text shows the current state, and pressing it flips the
                            // value and forces a rebuild that redraws the text.
                            order.Add(ModMenuTheme.Control(row, toggle.Value ? "On" : "Off", 0.62f, 0.16f, 1f, 0.86f,
                                () => { toggle.SetValue(!toggle.Value); Invalidate(); }));
                        }
                        else if (setting is ModSlider slider)
                        {
                            SliderRow(row, slider.Label,
                                () => slider.Normalized, slider.Seek, dir => slider.Nudge(dir),
                                value => slider.Text);
                        }
                        else if (setting is ModChoice choice)
                        {
                            ModMenuTheme.Caption(row, setting.Label, 0.02f, 0f, 0.56f, 1f, 16, ModMenuTheme.Text,
                                FontStyles.Normal);
                            // The choice's current text sits between `<` and `>`, which cycle
                            // backward and forward.
                            NumberRow(row, choice.Text, dir => choice.Cycle(dir));
                        }
                        else if (setting is ModAction action)
                        {
                            ModMenuTheme.Caption(row, setting.Label, 0.02f, 0f, 0.56f, 1f, 16, ModMenuTheme.Text,
                                FontStyles.Normal);
                            order.Add(ModMenuTheme.Control(row, "Run", 0.62f, 0.16f, 1f, 0.86f,
                                () => { action.Invoke(); Invalidate(); }));
                        }
                    }
                }
            }
            return offset;
        }

        /// <summary>
        /// Writes the hex string to the system clipboard and reports the outcome in the status
        /// line; any exception from the clipboard becomes a failure message instead of escaping.
        /// </summary>
        private void Copy(string hex)
        {
            try
            {
                GUIUtility.systemCopyBuffer = hex;
                Flash("Copied " + hex + ".");
            }
            catch
            {
                Flash("Could not reach the clipboard.");
            }
        }

        /// <summary>
        /// Shows the message at once, when the status line exists, and records when it expires so
        /// later rebuilds keep it until then.
        /// </summary>
        private void Flash(string message, float seconds = 3.5f)
        {
            flash = message;
            flashUntil = Time.unscaledTime + seconds;
            if (status != null)
            {
                status.text = message;
            }
        }

        /// <summary>
        /// Draws every preview of a module in one fixed pane, each framed at a
        /// size clamped to the pane's width.
        /// </summary>
        private void BuildPreviewPane(ModModule module)
        {
            // Old preview children are deactivated before the deferred Destroy so they disappear
            // in this frame.
            for (int i = previewHost.childCount - 1; i >= 0; i--)
            {
                GameObject stale = previewHost.GetChild(i).gameObject;
                stale.SetActive(false);
                Destroy(stale);
            }
            ModPreview[] previews = module.Settings.OfType<ModPreview>().Where(p => !p.Removed).ToArray();

            // The pane width is estimated as 0.265 of the window width, with 190 used before the
            // window has a usable size. For a 1000-wide window, pane is 265 and inner is
            // clamp(239, 80, 260) = 239.
            float pane = window != null && window.rect.width > 1f
                ? window.rect.width * 0.265f
                : 190f;
            float inner = Mathf.Clamp(pane - 26f, 80f, 260f);
            float offset = 10f;
            foreach (ModPreview preview in previews)
            {
                // The preview is its own image height capped by inner and kept within 80 to 260;
                // an image height of 300 with inner 239 gives a square of 239.
                float size = Mathf.Clamp(Mathf.Min(preview.ImageHeight, inner), 80f, 260f);

                TextMeshProUGUI label = ModMenuTheme.Caption(previewHost, preview.Label,
                    0f, 0f, 1f, 0f, 14, ModMenuTheme.Muted, FontStyles.Normal, TextAlignmentOptions.Center);
                // Layout runs top down: with offset 10 the label sits 10 below the top, the frame
                // starts at 36, and after a 239 frame the next label starts at 36 + 239 + 14 =
                // 289.
                Pin(label.rectTransform, -offset, 22f);
                offset += 26f;

                RectTransform frame = ModMenuTheme.Box(previewHost, "Frame", 0.5f, 0.5f, 0.5f, 0.5f,
                    ModMenuTheme.Panel);
                frame.anchorMin = new Vector2(0.5f, 1f);
                frame.anchorMax = new Vector2(0.5f, 1f);
                frame.pivot = new Vector2(0.5f, 1f);
                frame.anchoredPosition = new Vector2(0f, -offset);
                frame.sizeDelta = new Vector2(size, size);
                Outline trim = frame.gameObject.AddComponent<Outline>();
                trim.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.75f);
                trim.effectDistance = new Vector2(1f, -1f);

                Texture2D texture = preview.Texture;
                if (texture == null)
                {
                    ModMenuTheme.Caption(frame, "Preview unavailable", 0.06f, 0.06f, 0.94f, 0.94f, 12,
                        ModMenuTheme.Muted, FontStyles.Normal, TextAlignmentOptions.Center);
                }
                else
                {
                    RectTransform imageRect = ModMenuTheme.Box(frame, "Image", 0.04f, 0.04f, 0.96f, 0.96f);
                    RawImage image = imageRect.gameObject.AddComponent<RawImage>();
                    image.texture = texture;
                    image.color = Color.white;
                    image.raycastTarget = false;
                }
                offset += size + 14f;
            }
        }

        /// <summary>
        /// Turns a module row into a button with a filled background, outline, name on the left and
        /// setting count on the right, and returns it for the navigation order.
        /// </summary>
        private Button RowButton(RectTransform row, string label, string trailing, Action clicked)
        {
            Image fill = row.gameObject.AddComponent<Image>();
            fill.color = ModMenuTheme.RowFill;
            Outline outline = row.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.47f, 0.37f, 0.24f, 0.7f);
            outline.effectDistance = new Vector2(1f, -1f);
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            // White only tints an opaque sprite, which just changes its
            // brightness. To mean anything the fill has to cross hues, so
            // hovering gold over the row fill is a visible step.
            ColorBlock palette = button.colors;
            palette.normalColor = Color.white;
            palette.highlightedColor = new Color(1f, 0.86f, 0.62f, 1f);
            palette.pressedColor = new Color(0.8f, 0.59f, 0.32f, 1f);
            palette.selectedColor = new Color(1f, 0.9f, 0.7f, 1f);
            button.colors = palette;
            ModMenuTheme.Caption(row, label, 0.03f, 0f, 0.68f, 1f, 18, ModMenuTheme.Text, FontStyles.Normal);
            ModMenuTheme.Caption(row, trailing, 0.7f, 0f, 0.97f, 1f, 15, ModMenuTheme.Muted,
                FontStyles.Normal, TextAlignmentOptions.MidlineRight);
            button.onClick.AddListener(() => clicked());
            return button;
        }

        /// <summary>
        /// Adds `&lt;` and `&gt;` buttons around a centred value label; each press passes -1 or +1
        /// to step and forces a rebuild so the label shows the new value.
        /// </summary>
        private void NumberRow(RectTransform row, string value, Action<int> step)
        {
            order.Add(ModMenuTheme.Control(row, "<", 0.58f, 0.16f, 0.66f, 0.86f, () => { step(-1); Invalidate(); }));
            TextMeshProUGUI label = ModMenuTheme.Caption(row, value, 0.665f, 0.16f, 0.9f, 0.86f, 16,
                ModMenuTheme.Text, FontStyles.Normal, TextAlignmentOptions.Center);
            label.overflowMode = TextOverflowModes.Ellipsis;
            order.Add(ModMenuTheme.Control(row, ">", 0.905f, 0.16f, 1f, 0.86f, () => { step(1); Invalidate(); }));
        }

        /// <summary>
        /// Lays out a slider in one row: label and formatted value in the top half, track in the
        /// bottom. The fill and knob are placed from read(), clamped to 0 to 1.
        /// ModMenuSlider.Attach wires pointer input on the track to seek and updates the value
        /// label with format; the outer arrow buttons call nudge with -1 or +1 and force a rebuild.
        /// </summary>
        private void SliderRow(RectTransform row, string label, Func<float> read, Action<float> seek,
            Action<int> nudge, Func<float, string> format)
        {
            ModMenuTheme.Caption(row, label, 0.09f, 0.46f, 0.6f, 1f, 16, ModMenuTheme.Text, FontStyles.Normal);
            TextMeshProUGUI value = ModMenuTheme.Caption(row, format(read()), 0.6f, 0.46f, 0.91f, 1f, 16,
                ModMenuTheme.Gold, FontStyles.Normal, TextAlignmentOptions.MidlineRight);
            RectTransform track = ModMenuTheme.Box(row, "Track", 0.09f, 0.06f, 0.91f, 0.4f, ModMenuTheme.Inset);
            RectTransform fill = ModMenuTheme.Box(track, "Fill", 0f, 0f, Mathf.Clamp01(read()), 1f, ModMenuTheme.Gold);
            ((Graphic)fill.GetComponent<Image>()).raycastTarget = false;
            RectTransform knob = ModMenuTheme.Box(track, "Handle", 0f, 0f, 0f, 1f,
                new Color(1f, 0.94f, 0.78f, 1f));
            knob.anchorMin = new Vector2(Mathf.Clamp01(read()), 0f);
            knob.anchorMax = new Vector2(Mathf.Clamp01(read()), 1f);
            // The knob's anchors match in x, so its 8-unit width is all of it; the y anchors span
            // the track, so the 8 makes it that much taller than the track.
            knob.sizeDelta = new Vector2(8f, 8f);
            knob.anchoredPosition = Vector2.zero;
            ((Graphic)knob.GetComponent<Image>()).raycastTarget = false;
            ModMenuSlider.Attach(track, fill, value, read, seek, format);
            // Hung outward rather than inside the label column, so `<` reads
            // as nudging the slider and not as an orphaned arrow at the left.
            order.Add(ModMenuTheme.Control(row, "<", 0f, 0.14f, Gutter, 0.86f, () => { nudge(-1); Invalidate(); }));
            order.Add(ModMenuTheme.Control(row, ">", 0.925f, 0.14f, 1f, 0.86f, () => { nudge(1); Invalidate(); }));
        }

        /// <summary>
        /// Adds an empty row under the content, stretched across its width, whose top sits offset
        /// units below the content's top and which is height units tall.
        /// </summary>
        private RectTransform Row(float offset, float height)
        {
            RectTransform row = ModMenuTheme.Box(rows, "Row", 0f, 1f, 1f, 1f);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.anchoredPosition = new Vector2(0f, -offset);
            row.sizeDelta = new Vector2(0f, height);
            return row;
        }

        /// <summary>
        /// Gives an existing rect the same top-anchored, full-width placement that Row uses for new
        /// rows.
        /// </summary>
        private static void Pin(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, top);
            rect.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// Links the created controls into a wrapping up/down chain.
        /// </summary>
        private void ChainNavigation()
        {
            // With one control, or none, there is nothing to link, so Unity's default navigation
            // is left as is.
            if (order.Count < 2)
            {
                return;
            }
            for (int i = 0; i < order.Count; i++)
            {
                Navigation nav = order[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // Adding Count before the modulo keeps the index non-negative: with three
                // controls, control 0 goes up to 2 and down to 1, and control 2 goes down to 0.
                nav.selectOnUp = order[(i + order.Count - 1) % order.Count];
                nav.selectOnDown = order[(i + 1) % order.Count];
                order[i].navigation = nav;
            }
        }

        /// <summary>
        /// Per-frame work: while a hex field is being edited it does nothing, so typing and Escape
        /// stay with the field; otherwise back input is handled first, then the list is rebuilt if
        /// the snapshot changed.
        /// </summary>
        internal void Tick()
        {
            if (ModMenuHexField.Editing)
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            Gamepad pad = Gamepad.current;
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) ||
                (pad != null && pad.buttonEast.wasPressedThisFrame))
            {
                Back();
                return;
            }
            // A repaint mid-drag would tear the knob out from under the thumb.
            if (ModMenuSlider.Dragging)
            {
                return;
            }
            // Taking the snapshot and rebuilding only when it differs keeps the rows in place on
            // frames where nothing changed.
            string now = Snapshot();
            if (now != signature)
            {
                signature = now;
                BuildRows();
            }
        }

        /// <summary>
        /// Builds a text fingerprint of the open page and every registered module with each
        /// setting's id and Describe() result, so any change there, including disposed modules and
        /// removed settings, makes the string differ.
        /// </summary>
        private string Snapshot()
        {
            StringBuilder builder = new StringBuilder(256);
            builder.Append(open == null ? "<mods>" : open.Id).Append('\n');
            foreach (ModModule module in ModMenuApi.Registered)
            {
                builder.Append(module.Id).Append('#');
                foreach (ModSetting setting in module.Settings)
                {
                    builder.Append(setting.Id).Append('=').Append(setting.Describe()).Append(';');
                }
            }
            return builder.ToString();
        }

        private static string ChannelName(int index)
        {
            // Index 0 is Red, 1 is Green, and every other index is Blue.
            return index == 0 ? "Red" : index == 1 ? "Green" : "Blue";
        }

        private static TMP_FontAsset FindFont()
        {
            // Borrows the first font found on a text object outside every menu screen, so the
            // overlay matches the game's lettering and never picks up a menu's own font. It
            // returns null when no such label exists.
            foreach (TextMeshProUGUI label in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                // FindObjectsOfTypeAll also returns inactive objects, and the true argument makes
                // the parent search include inactive parents, so labels under a hidden menu screen
                // are still skipped.
                if (label != null && label.font != null &&
                    label.GetComponentInParent<ModMenuScreen>(true) == null)
                {
                    return label.font;
                }
            }
            return null;
        }
    }
}
