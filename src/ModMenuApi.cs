/*
 * Keeps a process-wide registry of mod modules and the menu options each one registers. A caller
 * registers a module through ModMenuApi, then adds toggles, sliders, choices, actions, notes,
 * colours and previews to it. Options that hold a value store none themselves: they read and write
 * through the getter and setter delegates the caller supplies, clamping or snapping on the way.
 * Registration, value changes and disposal each call ModMenuPlugin.RequestRefresh. Disposing a
 * module flags its options as Removed, after which their readers return fixed fallbacks and their
 * setters do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    public static class ModMenuApi
    {
        public static int ApiVersion { get { return 2; } }
        public static bool IsInputBlocked { get { return ModMenuPlugin.BlocksInput; } }
        /// <summary>
        /// Exposes the live module list as a read-only view; a disposed module drops out of it
        /// because Dispose removes it from Modules.
        /// </summary>
        public static IReadOnlyList<ModModule> Registered { get { return Modules; } }

        /// <summary>
        /// Shared by every caller for the life of the process; ModModule.Dispose removes entries
        /// from it directly.
        /// </summary>
        internal static readonly List<ModModule> Modules = new List<ModModule>();

        public static ModModule RegisterModule(string id, string displayName)
        {
            // An ID must be 1 to 96 characters, not all whitespace, and free of '|', the character
            // ModChoice.Describe uses as a separator. Option IDs are held to the same rule.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|")) throw new ArgumentException("Use a stable unique mod GUID as the module ID");
            // The cap counts live modules only, so disposing a module frees a slot.
            if (Modules.Count >= 64) throw new InvalidOperationException("At most 64 modules can register");
            // IDs compare with ordinal, case-sensitive equality, so 'MyMod' and 'mymod' count as
            // different modules.
            if (Modules.Exists(module => module.Id == id)) throw new InvalidOperationException("Module already registered: " + id);
            ModModule module = new ModModule(id, displayName);
            Modules.Add(module);
            ModMenuPlugin.RequestRefresh();
            return module;
        }
    }

    /// <summary>
    /// Owns the options that one mod registers, kept in registration order in Settings. Every
    /// Register method passes through Add, which enforces the disposed check, the 256-option cap
    /// and unique option IDs.
    /// </summary>
    public sealed class ModModule : IDisposable
    {
        public string Id { get; }
        public string Name { get; }
        public bool Disposed { get; private set; }
        internal readonly List<ModSetting> Settings = new List<ModSetting>();

        internal ModModule(string id, string name)
        {
            Id = id;
            // A blank display name falls back to the ID, so a module registered without a name
            // shows its ID.
            Name = string.IsNullOrWhiteSpace(name) ? id : name;
        }

        public ModToggle RegisterToggle(string id, string label, Func<bool> get, Action<bool> set, string category = null)
        {
            Validate(id, label, get, set);
            // The getter is called once here, and its result becomes the default that
            // ResetDefaults restores. A getter that throws yields false instead of failing
            // registration.
            bool current = Read(get, false);
            ModToggle setting = new ModToggle(Id, Name, id, label, category, get, set, current);
            Add(setting);
            return setting;
        }

        public ModSlider RegisterSlider(string id, string label, Func<float> get, Action<float> set,
            float min, float max, float step = 0.05f, string category = null, string format = null)
        {
            Validate(id, label, get, set);
            // Reversed bounds are swapped, not rejected: min 10 with max 0 becomes a range of 0 to
            // 10.
            if (max < min) { float swapped = min; min = max; max = swapped; }
            // Snap divides by the step and Nudge moves by it, so a zero or negative step is
            // replaced with 0.01.
            if (step <= 0) step = 0.01f;
            // The value read at registration becomes the default, or min if the getter throws. It
            // is not clamped here, but SetValue clamps it when Reset applies it.
            ModSlider setting = new ModSlider(Id, Name, id, label, category, get, set, min, max, step, format, Read(get, min));
            Add(setting);
            return setting;
        }

        public ModChoice RegisterChoice(string id, string label, Func<int> get, Action<int> set, string[] options, string category = null)
        {
            Validate(id, label, get, set);
            // ModChoice.Cycle takes the index modulo the option count, so an empty array would
            // divide by zero there.
            if (options == null || options.Length == 0) throw new ArgumentException("A choice needs at least one option");
            // The default is clamped into range: with three options, a getter returning 5 gives 2,
            // and one that throws gives 0.
            int current = Math.Max(0, Math.Min(options.Length - 1, Read(get, 0)));
            ModChoice setting = new ModChoice(Id, Name, id, label, category, get, set, options, current);
            Add(setting);
            return setting;
        }

        public ModAction RegisterAction(string id, string label, Action invoke, string category = null)
        {
            // Actions, notes and previews have no setter, so they skip Validate and check the ID
            // and their own delegate or text here.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|")) throw new ArgumentException("Unique option ID required");
            if (invoke == null) throw new ArgumentException("An action is required");
            ModAction setting = new ModAction(Id, Name, id, label, category, invoke);
            Add(setting);
            return setting;
        }

        public ModNote RegisterNote(string id, string text, string category = null)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|")) throw new ArgumentException("Unique option ID required");
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Note text is required");
            ModNote setting = new ModNote(Id, Name, id, text, category);
            Add(setting);
            return setting;
        }

        public ModColor RegisterColor(string id, string label, Func<Color> get, Action<Color> set, string category = null)
        {
            Validate(id, label, get, set);
            // A getter that throws makes white the default.
            ModColor setting = new ModColor(Id, Name, id, label, category, get, set, Read(get, Color.white));
            Add(setting);
            return setting;
        }

        public ModPreview RegisterPreview(string id, string label, Func<Texture2D> get, string category = null, float height = 150)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|")) throw new ArgumentException("Unique option ID required");
            if (get == null) throw new ArgumentException("An image getter is required");
            ModPreview setting = new ModPreview(Id, Name, id, label, category, get, height);
            Add(setting);
            return setting;
        }

        public void ResetDefaults()
        {
            // Loops over a copy so that a setter callback which registers options or disposes the
            // module cannot break the loop. Removed is checked per item because such a callback
            // may dispose the module partway through.
            foreach (ModSetting setting in Settings.ToArray()) if (!setting.Removed) setting.Reset();
            ModMenuPlugin.RequestRefresh();
        }

        public void Dispose()
        {
            // A second call returns at once, so disposing twice is harmless.
            if (Disposed) return;
            Disposed = true;
            // Callers may still hold option references, so each one is flagged before the list is
            // cleared; Removed turns its setters into no-ops and its readers into fallbacks.
            foreach (ModSetting setting in Settings) setting.Removed = true;
            Settings.Clear();
            // Removing the module frees its ID, so the same ID can be registered again.
            ModMenuApi.Modules.Remove(this);
            ModMenuPlugin.RequestRefresh();
        }

        private void Add(ModSetting setting)
        {
            // Register calls on a disposed module fail here with ObjectDisposedException, after
            // their own argument checks and getter read have already run.
            if (Disposed) throw new ObjectDisposedException("Module " + Id + " is disposed");
            if (Settings.Count >= 256) throw new InvalidOperationException("At most 256 options per module");
            // Option IDs only need to be unique within this module; two modules can reuse the same
            // one.
            foreach (ModSetting existing in Settings) if (existing.Id == setting.Id) throw new ArgumentException("Duplicate option ID: " + setting.Id);
            Settings.Add(setting);
            ModMenuPlugin.RequestRefresh();
        }

        private static void Validate(string id, string label, Delegate get, Delegate set)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|")) throw new ArgumentException("Unique option ID required");
            if (get == null || set == null) throw new ArgumentException("A getter and a setter are required");
            if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("A label is required");
        }

        /// <summary>
        /// Each Read overload catches any exception from the getter and returns the fallback. They
        /// are used only at registration; the Value and Index readers of toggles, sliders, choices
        /// and colours call the getter without such a guard.
        /// </summary>
        private static bool Read(Func<bool> get, bool fallback) { try { return get(); } catch { return fallback; } }
        private static float Read(Func<float> get, float fallback) { try { return get(); } catch { return fallback; } }
        private static int Read(Func<int> get, int fallback) { try { return get(); } catch { return fallback; } }
        private static Color Read(Func<Color> get, Color fallback) { try { return get(); } catch { return fallback; } }
    }

    /// <summary>
    /// Base class for every option kind. Owner and OwnerName copy the owning module's Id and Name,
    /// and Removed is set only by ModModule.Dispose. Every subclass's Describe returns 'removed'
    /// once that flag is set.
    /// </summary>
    public abstract class ModSetting
    {
        internal string Owner;
        internal string OwnerName;
        internal bool Removed;
        internal abstract void Reset();
        internal abstract string Describe();
        public string Id { get; }
        public string Label { get; }
        public string Category { get; }
        internal ModSetting(string owner, string ownerName, string id, string label, string category)
        {
            Owner = owner; OwnerName = ownerName; Id = id; Label = label;
            // A blank category puts the option under 'General'.
            Category = string.IsNullOrWhiteSpace(category) ? "General" : category;
        }
    }

    public sealed class ModToggle : ModSetting
    {
        internal Func<bool> Get; internal Action<bool> Set; internal bool Default;
        internal ModToggle(string owner, string ownerName, string id, string label, string category, Func<bool> get, Action<bool> set, bool defaultValue)
            : base(owner, ownerName, id, label, category) { Get = get; Set = set; Default = defaultValue; }
        /// <summary>
        /// A removed toggle, or one with no getter, reads as false.
        /// </summary>
        public bool Value { get { return !Removed && Get != null && Get(); } set { SetValue(value); } }
        public void SetValue(bool value) { if (Removed || Set == null) return; Set(value); ModMenuPlugin.RequestRefresh(); }
        internal override void Reset() { SetValue(Default); }
        internal override string Describe() { return Removed ? "removed" : Value ? "1" : "0"; }
    }

    public sealed class ModSlider : ModSetting
    {
        internal Func<float> Get; internal Action<float> Set; internal float Min; internal float Max; internal float Step;
        internal float Default; internal string Format;
        internal ModSlider(string owner, string ownerName, string id, string label, string category, Func<float> get,
            Action<float> set, float min, float max, float step, string format, float defaultValue)
            : base(owner, ownerName, id, label, category)
        { Get = get; Set = set; Min = min; Max = max; Step = step; Format = format; Default = defaultValue; }
        /// <summary>
        /// A removed slider reads as Min. Otherwise the getter's value is clamped, so an
        /// out-of-range stored value still shows inside the range.
        /// </summary>
        public float Value { get { if (Removed || Get == null) return Min; return Clamp(Get()); } set { SetValue(value); } }
        /// <summary>
        /// Without a format, the decimal places follow the step: a step of 1 or more shows '0', a
        /// step from 0.1 up to 1 shows '0.0', and a smaller step shows '0.00', so with step 0.05 a
        /// value of 0.35 prints as '0.35'.
        /// </summary>
        public string Text { get { float value = Value; return Format != null ? value.ToString(Format) : value.ToString(Step >= 1 ? "0" : Step >= 0.1f ? "0.0" : "0.00"); } }
        /// <summary>
        /// Gives the value's position in the range, from 0 to 1: min 10, max 20 and value 15 give
        /// 0.5. A zero-width range reports 0 instead of dividing by zero.
        /// </summary>
        public float Normalized { get { return Max <= Min ? 0 : Mathf.Clamp01((Value - Min) / (Max - Min)); } }
        /// <summary>
        /// Snaps first and clamps second, so the setter only receives values on the step grid that
        /// lie inside the range.
        /// </summary>
        public void SetValue(float value) { if (Removed || Set == null) return; Set(Clamp(Snap(value))); ModMenuPlugin.RequestRefresh(); }
        /// <summary>
        /// Maps a 0 to 1 position back onto the range: with min 0 and max 2, a position of 0.25
        /// gives 0.5, which SetValue then snaps.
        /// </summary>
        public void Seek(float normalized) { SetValue(Min + (Max - Min) * Mathf.Clamp01(normalized)); }
        /// <summary>
        /// Moves one step per unit of direction from the clamped current value; at either end the
        /// clamp in SetValue holds it there.
        /// </summary>
        public void Nudge(int direction) { SetValue(Value + direction * Step); }
        internal override void Reset() { SetValue(Default); }
        internal override string Describe() { return Removed ? "removed" : Value.ToString("R"); }
        private float Clamp(float value) { return Math.Max(Min, Math.Min(Max, value)); }
        /// <summary>
        /// Rounds to the nearest multiple of Step counted from Min: with min 0 and step 0.05, a
        /// value of 0.33 is 6.6 steps, which rounds to 7 and gives 0.35.
        /// </summary>
        private float Snap(float value) { return Min + Mathf.Round((value - Min) / Step) * Step; }
    }

    public sealed class ModChoice : ModSetting
    {
        internal Func<int> Get; internal Action<int> Set; internal string[] Options; internal int Default;
        internal ModChoice(string owner, string ownerName, string id, string label, string category, Func<int> get,
            Action<int> set, string[] options, int defaultIndex)
            : base(owner, ownerName, id, label, category) { Get = get; Set = set; Options = options; Default = defaultIndex; }
        /// <summary>
        /// The index from the getter is clamped into the options, and a removed choice reads as the
        /// first option.
        /// </summary>
        public int Index { get { int value = Removed || Get == null ? 0 : Get(); return Math.Max(0, Math.Min(Options.Length - 1, value)); } }
        public string Text { get { return Options.Length == 0 ? "" : Options[Index]; } }
        /// <summary>
        /// Out-of-range indices are clamped, not wrapped; Cycle does the wrapping.
        /// </summary>
        public void SetIndex(int index) { if (Removed || Set == null || Options.Length == 0) return; Set(Math.Max(0, Math.Min(Options.Length - 1, index))); ModMenuPlugin.RequestRefresh(); }
        /// <summary>
        /// Wraps in both directions: with three options, index 0 and direction -1 give ((0 - 1) % 3
        /// + 3) % 3 = 2. Adding Length undoes the negative remainder that C#'s % returns.
        /// </summary>
        public void Cycle(int direction) { SetIndex(((Index + direction) % Options.Length + Options.Length) % Options.Length); }
        internal override void Reset() { SetIndex(Default); }
        internal override string Describe() { return Removed ? "removed" : Index + "|" + Text; }
    }

    public sealed class ModAction : ModSetting
    {
        internal Action Run;
        internal ModAction(string owner, string ownerName, string id, string label, string category, Action run)
            : base(owner, ownerName, id, label, category) { Run = run; }
        /// <summary>
        /// A removed action does nothing, and if Run throws, no refresh is requested.
        /// </summary>
        public void Invoke() { if (Removed || Run == null) return; Run(); ModMenuPlugin.RequestRefresh(); }
        internal override void Reset() { }
        internal override string Describe() { return Removed ? "removed" : "action"; }
    }

    // Text that shows on its own line and takes no input.
    public sealed class ModNote : ModSetting
    {
        internal string Content;
        /// <summary>
        /// The note's text also serves as its label.
        /// </summary>
        internal ModNote(string owner, string ownerName, string id, string text, string category)
            : base(owner, ownerName, id, text, category) { Content = text; }
        internal override void Reset() { }
        internal override string Describe() { return Removed ? "removed" : Content; }
    }

    public sealed class ModColor : ModSetting
    {
        internal Func<Color> Get; internal Action<Color> Set; internal Color Default;
        internal ModColor(string owner, string ownerName, string id, string label, string category,
            Func<Color> get, Action<Color> set, Color defaultValue)
            : base(owner, ownerName, id, label, category) { Get = get; Set = set; Default = defaultValue; }
        /// <summary>
        /// Each channel is clamped to 0 to 1 on read, so a getter returning red 1.5 shows as 1. A
        /// removed colour reads as its default.
        /// </summary>
        public Color Value { get { Color color = Removed || Get == null ? Default : Get(); return new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), Mathf.Clamp01(color.a)); } }
        // #RRGGBB.
        public string Hex { get { return "#" + ColorUtility.ToHtmlStringRGB(Value); } }
        /// <summary>
        /// Indices 0 to 2 pick red, green and blue; any other index, negatives included, picks
        /// alpha.
        /// </summary>
        public float Channel(int index) { switch (index) { case 0: return Value.r; case 1: return Value.g; case 2: return Value.b; default: return Value.a; } }

        // Accepts the form a player copies - '#RRGGBB' - with or without the '#', and the six
        // nibbles in either case because TryParseHtmlString already normalises that.
        public bool SetHex(string text)
        {
            if (Removed || Set == null) return false;
            Color color;
            if (!TryParseHex(text, out color)) return false;
            Set(color);
            ModMenuPlugin.RequestRefresh();
            return true;
        }

        public static bool TryParseHex(string text, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string code = text.Trim();
            // Adding the prefix lets 'abc' parse the same way as '#abc'.
            if (!code.StartsWith("#")) code = "#" + code;
            return ColorUtility.TryParseHtmlString(code, out color);
        }

        public void SetChannel(int index, float value)
        {
            if (Removed || Set == null) return;
            Color color = Value;
            // One colour step, so a stored 200 round-trips through Get unchanged instead of
            // coming back as 199.6 - the same rule ModSlider.Snap applies, sized for eight bits.
            float stepped = Mathf.Round(Mathf.Clamp01(value) * 255f) / 255f;
            // Uses the same index mapping as Channel: any index other than 0 to 2 writes alpha.
            if (index == 0) color.r = stepped;
            else if (index == 1) color.g = stepped;
            else if (index == 2) color.b = stepped;
            else color.a = stepped;
            Set(color);
            ModMenuPlugin.RequestRefresh();
        }
        /// <summary>
        /// Writes the default straight to the setter, without the eight-bit rounding that
        /// SetChannel applies.
        /// </summary>
        internal override void Reset() { if (Removed || Set == null) return; Set(Default); ModMenuPlugin.RequestRefresh(); }
        internal override string Describe() { return Removed ? "removed" : Hex; }
    }

    public sealed class ModPreview : ModSetting
    {
        internal Func<Texture2D> Get;
        internal float Height;
        internal ModPreview(string owner, string ownerName, string id, string label, string category, Func<Texture2D> get, float height)
            : base(owner, ownerName, id, label, category) { Get = get; Height = Mathf.Clamp(height, 60, 320); }
        /// <summary>
        /// Exceptions from the getter are caught here and treated as no texture, unlike the value
        /// readers of the other option kinds.
        /// </summary>
        public Texture2D Texture { get { try { return Removed || Get == null ? null : Get(); } catch { return null; } } }
        public float ImageHeight { get { return Height; } }
        internal override void Reset() { }
        internal override string Describe() { return Removed ? "removed" : "preview:" + Height; }
    }
}
