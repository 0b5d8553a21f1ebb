// The host's part, as BepInEx and the game would play it: loads the plug-in, loads the game's scene,
// registers a sample mod, then runs one frame after each command read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using Tableflip;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PrisaDex.ModMenu.Example
{
    public static class Program
    {
        /// <summary>
        /// Any argument spelled exactly hud loads the play scene, and otherwise the pause scene is
        /// loaded. The plug-in is loaded before either scene. The exit code is always 0 once input
        /// ends.
        /// </summary>
        public static int Main(string[] args)
        {
            Host.LoadPlugin();
            if (args.Contains("hud"))
            {
                GameScene.LoadPlay();
            }
            else
            {
                GameScene.LoadPause();
            }

            SampleMod.Register();
            string line;
            // ReadLine gives null only at the end of input, which ends the loop. A line that is
            // blank or holds only spaces is skipped and runs no frame.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine("> " + line.Trim());
                    Host.Run(line);
                }
            }

            return 0;
        }
    }

    // What the screen shows that a player can click, drag or scroll.
    public sealed class Item
    {
        public GameObject Target;
        public string Caption;
        /// <summary>
        /// Each flag comes from the object's own components only, never a child's. Caption is
        /// filled in only for clickable or draggable items.
        /// </summary>
        public bool Clickable;
        public bool Draggable;
        public bool Scrollable;
    }

    public static class Host
    {
        private static GameObject manager;

        // BepInEx puts every plug-in on one manager object, so its Awake runs.
        public static void LoadPlugin()
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                manager.AddComponent<ModMenuPlugin>();
            }
        }

        /// <summary>
        /// The line is split at the first space only, so the text for type or paste keeps its inner
        /// spaces. The verb matches in any case: TYPE hello world types hello world.
        /// </summary>
        public static void Run(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            // A frame lasts one sixtieth of a second unless wait sets another span. For example,
            // wait 2 makes the frame run at the end advance unscaled time by 2 seconds.
            float seconds = 1f / 60f;
            Keyboard keyboard = Keyboard.current;
            switch (words[0].ToLowerInvariant())
            {
                case "f10": keyboard.f10Key.Press(); break;
                case "esc": keyboard.escapeKey.Press(); break;
                case "enter": keyboard.enterKey.Press(); break;
                case "backspace": keyboard.backspaceKey.Press(); break;
                case "east": Gamepad.current.buttonEast.Press(); break;
                case "up": UIInput.Move(true); break;
                case "down": UIInput.Move(false); break;
                case "submit": UIInput.Submit(); break;
                case "type": keyboard.Type(rest); break;
                case "wait": seconds = Number(rest); break;
                case "show": Console.Write(Show()); break;
                case "menu":
                    // FindObjectsOfTypeAll also finds pause screens on inactive objects, so the
                    // first one found is used even while it is hidden.
                    PauseUI pause = Resources.FindObjectsOfTypeAll<PauseUI>().FirstOrDefault();
                    if (pause == null)
                    {
                        Console.WriteLine("this scene has no pause screen");
                    }
                    else
                    {
                        pause.OnMenuButton();
                    }

                    break;
                case "paste":
                    // The text goes on the clipboard first. Then Ctrl and V are both pressed in
                    // the same frame, so a handler for Ctrl+V sees the new text.
                    GUIUtility.systemCopyBuffer = rest;
                    keyboard.ctrlKey.Press();
                    keyboard.vKey.Press();
                    break;
                case "click":
                    // Find gives null when the number or caption names nothing clickable, and Act
                    // then prints nothing there.
                    Act(Find(rest, i => i.Clickable), target => UIInput.Click(target));
                    break;
                case "drag":
                    // The last space separates the caption from the fraction, so captions may hold
                    // spaces. For example, drag Music volume 0.25 looks up Music volume and drags
                    // to a quarter of its width. With no space, nothing is looked up, and the
                    // fraction is parsed only once an item is found.
                    int split = rest.LastIndexOf(' ');
                    Act(split < 0 ? null : Find(rest.Substring(0, split), i => i.Draggable), target => UIInput.Drag(target, Number(rest.Substring(split + 1))));
                    break;
                case "scroll":
                    // No name is taken: the last scrollable item in drawing order gets the
                    // notches. For example, scroll -2 sends a scroll delta of -240.
                    Act(Items().LastOrDefault(i => i.Scrollable), target => UIInput.Scroll(target, Number(rest)));
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }

            Engine.RunFrame(seconds);
        }

        // The n-th numbered item, or the first whose caption is the text.
        public static Item Find(string what, Func<Item, bool> kind = null, GameObject under = null)
        {
            // Numbers count only clickable or draggable items, the same ones Show labels [1], [2]
            // and so on. Scroll-only items never shift the count.
            List<Item> numbered = Items(under).Where(i => i.Clickable || i.Draggable).ToList();
            if (int.TryParse(what, out int n))
            {
                // An out-of-range number, or one naming an item of the wrong kind, gives null
                // rather than the next item of that kind. For example, drag 3 finds nothing if
                // item 3 is only clickable.
                return n >= 1 && n <= numbered.Count && (kind == null || kind(numbered[n - 1])) ? numbered[n - 1] : null;
            }

            // The query is trimmed and compared without regard to case. When captions repeat, the
            // first one in drawing order wins.
            return numbered.FirstOrDefault(i => (kind == null || kind(i)) && string.Equals(i.Caption, what.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // The visible UI, active objects only and none that a mask cuts off, in drawing order; with
        // text, printed as an indented tree.
        public static List<Item> Items(GameObject under = null, StringBuilder text = null)
        {
            var items = new List<Item>();
            // The set is shared by the whole walk. A text already taken as an item's caption is
            // therefore not printed again as a plain line when the walk reaches it.
            var used = new HashSet<TMP_Text>();
            // Without under, every root object is walked. Inactive roots are found too, but Walk
            // stops at them at once.
            var roots = under != null ? new[] { under } : Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go.transform.parent == null);
            foreach (GameObject root in roots)
            {
                Walk(root.transform, 0, null, items, used, text);
            }

            return items;
        }

        public static string Show()
        {
            var text = new StringBuilder();
            Items(null, text);
            text.AppendLine($"paused={Time.timeScale == 0f} cursor={Cursor.lockState} visible={Cursor.visible} clipboard=\"{GUIUtility.systemCopyBuffer}\" blocked={ModMenuApi.IsInputBlocked}");
            return text.ToString();
        }

        private static void Walk(Transform at, int depth, Rect? clip, List<Item> items, HashSet<TMP_Text> used, StringBuilder text)
        {
            GameObject go = at.gameObject;
            var rect = at as RectTransform;
            // An inactive object cuts off its whole branch. Under a mask, a rect wholly outside
            // the clip is dropped with its children. For example, a row at y 0 to 40 under a mask
            // at y 100 to 500 is dropped. A rect that only touches the clip's edge counts as
            // outside, because the comparisons are strict.
            if (!go.activeSelf || (clip.HasValue && rect != null && !Overlaps(rect.WorldRect, clip.Value)))
            {
                return;
            }

            // A nested mask replaces the clip instead of narrowing it to the overlap with an outer
            // mask.
            if (rect != null && go.GetComponent<RectMask2D>() != null)
            {
                clip = rect.WorldRect;
            }

            TMP_Text label = go.GetComponent<TMP_Text>();
            var item = new Item
            {
                Target = go,
                Clickable = go.GetComponent<IPointerClickHandler>() != null,
                Draggable = go.GetComponent<IDragHandler>() != null,
                Scrollable = go.GetComponent<IScrollHandler>() != null,
            };
            bool shown = false;
            if (item.Clickable || item.Draggable)
            {
                // The object's own non-empty text wins. Otherwise the first non-empty text found
                // among its active descendants is used, so a button with a child label reading OK
                // gets the caption OK.
                TMP_Text caption = label != null && label.text.Length > 0 ? label : go.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.text.Length > 0);
                string children = string.Join(", ", Enumerable.Range(0, at.childCount).Select(at.GetChild).Where(c => c.gameObject.activeSelf).Select(c => c.name));
                // With no text at all, the object's name and the names of its active children are
                // used, for example Toggle (Background, Checkmark).
                item.Caption = caption != null ? caption.text : children.Length > 0 ? go.name + " (" + children + ")" : go.name;
                used.Add(caption);
                items.Add(item);
                bool selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go;
                // The printed number counts the numbered items so far, this one included, which
                // matches the position Find uses. The selected mark follows the event system's
                // current selection.
                text?.Append(' ', depth * 2).Append($"[{items.Count(i => i.Clickable || i.Draggable)}] {item.Caption}")
                    .Append(item.Draggable ? " (drag)" : string.Empty).AppendLine(selected ? "  <selected>" : string.Empty);
                shown = true;
            }
            else if (item.Scrollable)
            {
                items.Add(item);
            }
            else if (label != null && label.text.Length > 0 && !used.Contains(label))
            {
                text?.Append(' ', depth * 2).AppendLine(label.text);
                shown = true;
            }

            for (int i = 0; i < at.childCount; i++)
            {
                // Children of an object that printed a line are indented one step further.
                // Children of an object that printed nothing stay at its depth.
                Walk(at.GetChild(i), shown ? depth + 1 : depth, clip, items, used, text);
            }
        }

        private static bool Overlaps(Rect a, Rect b)
        {
            return a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;
        }

        private static void Act(Item item, Action<GameObject> act)
        {
            if (item == null)
            {
                Console.WriteLine("nothing there");
            }
            else
            {
                act(item.Target);
            }
        }

        private static float Number(string text)
        {
            // Parsing uses the invariant culture, so a point is the decimal separator on every
            // machine.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    // A mod as other mods use the menu: one option of each kind, and a second small module.
    public static class SampleMod
    {
        private static bool hints = true;
        private static float volume = 0.8f;
        private static int difficulty = 1;
        private static Color banner = new Color(0.72f, 0.38f, 0.39f);
        private static bool trackOn = true;
        private static bool trackPlaying;
        private static bool trackSelected;
        private static float loop = 4f;
        private static bool subtitles;

        public static void Register()
        {
            ModModule sample = ModMenuApi.RegisterModule("example.sample", "Sample Mod");
            sample.RegisterToggle("hints", "Show hints", () => hints, value => hints = value);
            sample.RegisterSlider("volume", "Volume", () => volume, value => volume = value, 0f, 1f);
            sample.RegisterChoice("difficulty", "Difficulty", () => difficulty, value => difficulty = value, new[] { "Easy", "Normal", "Hard" });
            sample.RegisterAction("hello", "Say hello", () => Console.WriteLine("[sample] Hello from the sample mod."));
            sample.RegisterWideAction("tutorial", "Replay the tutorial", () => Console.WriteLine("[sample] The tutorial starts over."));
            sample.RegisterNote("note", "Changes apply at once.");
            sample.RegisterColor("banner", "Banner colour", () => banner, value => banner = value, "Look");
            var picture = new Texture2D(8, 8);
            sample.RegisterPreview("preview", "Banner", () => picture, "Look", 96f);
            // The play and stop callbacks keep trackPlaying in step with the last call, and the
            // is-playing getter that follows them reports it.
            sample.RegisterTrack("forest", "Forest theme", () => trackOn, value => trackOn = value,
                () => { trackPlaying = true; Console.WriteLine("[sample] Forest theme plays."); },
                () => { trackPlaying = false; Console.WriteLine("[sample] Forest theme stops."); },
                () => trackPlaying, () => trackSelected,
                value => { trackSelected = value; Console.WriteLine("[sample] Forest theme selected: " + value + "."); },
                () => loop, value => { loop = value; Console.WriteLine("[sample] Forest theme loops every " + value + "s."); },
                2f, 10f, 1f, "Music");
            sample.RegisterTrackRemoveAction("forest", () => { trackOn = false; Console.WriteLine("[sample] Forest theme removed from the playlist."); });

            ModModule other = ModMenuApi.RegisterModule("example.other", "Other Mod");
            other.RegisterToggle("subtitles", "Subtitles", () => subtitles, value => subtitles = value);
        }
    }
}
