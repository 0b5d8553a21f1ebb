/*
 * Lets mods add modules and typed options (toggles, sliders, choices, buttons, notes, colours,
 * image previews and tracks) to a shared menu, and provides a click-to-edit hex colour field. A
 * mod calls ModMenuApi.RegisterModule and then the module's Register methods. Each of these checks
 * its arguments, reads a default through the mod's getter, wraps the delegates in a ModSetting
 * subclass and stores it through Add. Values are never stored here: reads go through the mod's
 * getter, writes go through its setter, and most writes then call ModMenuPlugin.RequestRefresh.
 * Shared state is the static Modules list, each setting's Removed flag (set by ModModule.Dispose)
 * and the static Editing flag of the hex field. Options can only be added to a module that has not
 * been disposed.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    // The stable surface: every mod compiles against these names and these
    // names only.
    public static class ModMenuApi
    {
        /// <summary>
        /// Fixed at 3 in this code, so a mod can compare it with the version it was built against.
        /// </summary>
        public static int ApiVersion
        {
            get { return 3; }
        }

        // True while the world must ignore mouse and keyboard.
        public static bool IsInputBlocked
        {
            // Forwards to ModMenuPlugin.BlocksInput on every read, so the value is never cached
            // here.
            get { return ModMenuPlugin.BlocksInput; }
        }

        // The modules currently registered, in registration order, for the
        // handful that inspect each other.
        public static IReadOnlyList<ModModule> Registered
        {
            // Hands out the live list behind a read-only interface, so callers see later
            // registrations and disposals as they happen.
            get { return Modules; }
        }

        /// <summary>
        /// Filled only by RegisterModule and emptied only by ModModule.Dispose, and held to 64
        /// entries.
        /// </summary>
        internal static readonly List<ModModule> Modules = new List<ModModule>();

        public static ModModule RegisterModule(string id, string displayName)
        {
            // The id becomes a setting key and a line in the shared file, so
            // it holds to a set of characters that can never end a field early.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Use a stable unique mod GUID as the module ID");
            }

            // With 64 modules registered, a 65th call throws even for a new id; disposing a module
            // frees its slot.
            if (Modules.Count >= 64)
            {
                throw new InvalidOperationException("At most 64 modules can register");
            }

            // Ids are compared with ordinal, case-sensitive string equality, so "Mod.A" and
            // "mod.a" count as two different modules.
            if (Modules.Exists(module => module.Id == id))
            {
                throw new InvalidOperationException("Module already registered: " + id);
            }

            // The constructor is internal, so outside this assembly this is the only way to obtain
            // a module.
            ModModule module = new ModModule(id, displayName);
            Modules.Add(module);
            ModMenuPlugin.RequestRefresh();
            return module;
        }
    }

    /// <summary>
    /// Owns one mod's options and reset hooks; the options stay usable until Dispose marks them
    /// removed and drops the module from the shared list.
    /// </summary>
    public sealed class ModModule : IDisposable
    {
        public string Id { get; }
        public string Name { get; }
        public bool Disposed { get; private set; }

        // Registration order is the order the menu shows.
        internal readonly List<ModSetting> Settings = new List<ModSetting>();
        /// <summary>
        /// Run by ResetGroup after a full reset, that is, when the category is null.
        /// </summary>
        internal Action ResetCallback;
        /// <summary>
        /// Run with the category name after ResetCategory, in place of ResetCallback; an exception
        /// from either hook is swallowed.
        /// </summary>
        internal Action<string> CategoryResetCallback;

        internal ModModule(string id, string name)
        {
            Id = id;
            // A blank display name falls back to the id, so RegisterModule("x.y", " ") shows as
            // "x.y".
            Name = string.IsNullOrWhiteSpace(name) ? id : name;
        }

        public ModToggle RegisterToggle(string id, string label, Func<bool> get, Action<bool> set, string category = null)
        {
            Validate(id, label, get, set);
            // The default is whatever the getter returns at registration; a getter that throws
            // gives false.
            bool fallback = Read(get, false);
            ModToggle setting = new ModToggle(Id, Name, id, label, category, get, set, fallback);
            Add(setting);
            return setting;
        }

        /// <summary>
        /// Reversed bounds are swapped, so min 10 and max 0 become the range 0 to 10. A step of
        /// zero or less becomes 0.01.
        /// </summary>
        public ModSlider RegisterSlider(string id, string label, Func<float> get, Action<float> set, float min, float max, float step = 0.05f, string category = null, string format = null)
        {
            Validate(id, label, get, set);
            if (max < min)
            {
                float swap = min;
                min = max;
                max = swap;
            }

            if (step <= 0f)
            {
                step = 0.01f;
            }

            // The default comes from the getter, or from min if the getter throws, and is stored
            // unclamped; SetValue clamps it when Reset applies it.
            ModSlider setting = new ModSlider(Id, Name, id, label, category, get, set, min, max, step, format, Read(get, min));
            Add(setting);
            return setting;
        }

        public ModChoice RegisterChoice(string id, string label, Func<int> get, Action<int> set, string[] options, string category = null)
        {
            Validate(id, label, get, set);
            if (options == null || options.Length == 0)
            {
                throw new ArgumentException("A choice needs at least one option");
            }

            // The read default is clamped into the options: with three options, a getter that
            // returns 5 gives default 2, and -1 gives 0.
            int fallback = Math.Max(0, Math.Min(options.Length - 1, Read(get, 0)));
            ModChoice setting = new ModChoice(Id, Name, id, label, category, get, set, options, fallback);
            Add(setting);
            return setting;
        }

        // A button of its own rather than a list value, so a mod wires in
        // behaviour the menu does not have to know.
        public ModAction RegisterAction(string id, string label, Action invoke, string category = null)
        {
            // Uses the same id rules as Validate, but the only delegate it needs is the invoke
            // callback.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (invoke == null)
            {
                throw new ArgumentException("An action is required");
            }

            ModAction setting = new ModAction(Id, Name, id, label, category, invoke);
            Add(setting);
            return setting;
        }

        // Gives a track's row its remove button.
        public void RegisterTrackRemoveAction(string trackId, Action remove)
        {
            if (string.IsNullOrWhiteSpace(trackId) || remove == null)
            {
                throw new ArgumentException("A track ID and an action are required");
            }

            // Searches this module's settings by option id. The first track that matches gets the
            // callback, replacing any earlier one. An id that names a non-track option, or nothing
            // at all, falls through to the throw.
            foreach (ModSetting setting in Settings)
            {
                ModTrack track = setting as ModTrack;
                if (track != null && track.Id == trackId)
                {
                    track.RemoveAction = remove;
                    ModMenuPlugin.RequestRefresh();
                    return;
                }
            }

            throw new ArgumentException("Unknown track: " + trackId);
        }

        /// <summary>
        /// Identical to RegisterAction except that the action it creates has Wide set to true.
        /// </summary>
        public ModAction RegisterWideAction(string id, string label, Action invoke, string category = null)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (invoke == null)
            {
                throw new ArgumentException("An action is required");
            }

            ModAction setting = new ModAction(Id, Name, id, label, category, invoke, true);
            Add(setting);
            return setting;
        }

        /// <summary>
        /// Only getEnabled, setEnabled and preview are required. The track's members treat any
        /// other null delegate as false, as Min, or as a call that does nothing.
        /// </summary>
        public ModTrack RegisterTrack(string id, string label, Func<bool> getEnabled, Action<bool> setEnabled, Action preview, Action stop, Func<bool> playing, Func<bool> selected, Action<bool> setSelected, Func<float> getLoop, Action<float> setLoop, float loopMin, float loopMax, float loopStep, string category = null)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (getEnabled == null || setEnabled == null || preview == null)
            {
                throw new ArgumentException("A track needs an enable getter and setter and a preview action");
            }

            // Bounds swapping and the step fallback happen inside the ModTrack constructor, where
            // a step of zero or less becomes 0.1 rather than the slider's 0.01.
            ModTrack setting = new ModTrack(Id, Name, id, label, category, getEnabled, setEnabled, preview, stop, playing, selected, setSelected, getLoop, setLoop, loopMin, loopMax, loopStep);
            Add(setting);
            return setting;
        }

        // A line of commentary.
        public ModNote RegisterNote(string id, string text, string category = null)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Note text is required");
            }

            // The note's text serves as both its label and its content.
            ModNote setting = new ModNote(Id, Name, id, text, category);
            Add(setting);
            return setting;
        }

        // The default is the value read at registration, white if it cannot
        // be read.
        public ModColor RegisterColor(string id, string label, Func<Color> get, Action<Color> set, string category = null)
        {
            Validate(id, label, get, set);
            ModColor setting = new ModColor(Id, Name, id, label, category, get, set, Read(get, Color.white));
            Add(setting);
            return setting;
        }

        // A read-only preview tile. A missing image leaves the tile empty rather
        // than failing the section. The height is in unscaled menu pixels.
        public ModPreview RegisterPreview(string id, string label, Func<Texture2D> get, string category = null, float height = 150f)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (get == null)
            {
                throw new ArgumentException("An image getter is required");
            }

            // ModPreview clamps the height to 60 through 320, so 400 becomes 320 and 20 becomes
            // 60.
            ModPreview preview = new ModPreview(Id, Name, id, label, category, get, height);
            Add(preview);
            return preview;
        }

        /// <summary>
        /// Replaces any earlier hook; passing null clears it.
        /// </summary>
        public void SetResetCallback(Action callback)
        {
            ResetCallback = callback;
        }

        /// <summary>
        /// A category reset runs only this hook, never the one set by SetResetCallback.
        /// </summary>
        public void SetCategoryResetCallback(Action<string> callback)
        {
            CategoryResetCallback = callback;
        }

        // Reverts only this module.
        public void ResetDefaults()
        {
            // Null means every category.
            ResetGroup(null);
        }

        public void ResetCategory(string category)
        {
            // ResetCategory(null) behaves exactly like ResetDefaults, because ResetGroup reads
            // null as all categories.
            ResetGroup(category);
        }

        void ResetGroup(string? category)
        {
            // Loops over a snapshot, so a setter that registers or disposes options on this module
            // during the reset cannot break the loop.
            foreach (ModSetting setting in Settings.ToArray())
            {
                // Categories must match exactly. An option registered with a blank category is
                // stored as "General", so ResetCategory("General") reaches it and
                // ResetCategory("") reaches nothing.
                if (!setting.Removed && (category == null || setting.Category == category))
                {
                    // Actions, notes and previews do nothing on reset, and a track restores only
                    // its enabled state, not its loop length or selection.
                    setting.Reset();
                }
            }

            // The hooks run after the options have been reset, so they see the default values.
            try
            {
                if (category == null)
                {
                    if (ResetCallback != null)
                    {
                        ResetCallback();
                    }
                }
                else if (CategoryResetCallback != null)
                {
                    CategoryResetCallback(category);
                }
            }
            catch
            {
                // Leave the module registered even if its own reset hook throws.
            }

            // Runs even when a hook threw, because the catch above swallows the exception.
            ModMenuPlugin.RequestRefresh();
        }

        // Unregisters every option, so a module that breaks leaves the rest of
        // the menu intact.
        public void Dispose()
        {
            // A second call returns here, so the removal and the refresh happen only once.
            if (Disposed)
            {
                return;
            }

            Disposed = true;
            // Marking options removed before clearing the list turns any references a mod still
            // holds into calls that do nothing or return fallback values.
            foreach (ModSetting setting in Settings)
            {
                setting.Removed = true;
            }

            Settings.Clear();
            // Frees both the module id and a slot under the 64-module cap, so the same id can
            // register again.
            ModMenuApi.Modules.Remove(this);
            ModMenuPlugin.RequestRefresh();
        }

        void Add(ModSetting setting)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("Module " + Id + " is disposed");
            }

            // Every kind of option counts toward the 256 cap, notes and previews included.
            if (Settings.Count >= 256)
            {
                throw new InvalidOperationException("At most 256 options per module");
            }

            // Option ids only need to be unique within one module, so two modules may each have an
            // option named "speed".
            foreach (ModSetting existing in Settings)
            {
                if (existing.Id == setting.Id)
                {
                    throw new ArgumentException("Duplicate option ID: " + setting.Id);
                }
            }

            // Appending keeps registration order, which is the order the menu shows.
            Settings.Add(setting);
            ModMenuPlugin.RequestRefresh();
        }

        /// <summary>
        /// Runs its checks in order (id, then both delegates, then label), so a call that breaks
        /// several rules reports the first one.
        /// </summary>
        static void Validate(string id, string label, Delegate get, Delegate set)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|"))
            {
                throw new ArgumentException("Unique option ID required");
            }

            if (get == null || set == null)
            {
                throw new ArgumentException("A getter and a setter are required");
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                throw new ArgumentException("A label is required");
            }
        }

        /// <summary>
        /// These overloads call the getter once; any exception yields the fallback, so a getter
        /// that is not yet ready still lets the option register.
        /// </summary>
        static bool Read(Func<bool> get, bool fallback)
        {
            try { return get(); } catch { return fallback; }
        }

        static float Read(Func<float> get, float fallback)
        {
            try { return get(); } catch { return fallback; }
        }

        static int Read(Func<int> get, int fallback)
        {
            try { return get(); } catch { return fallback; }
        }

        static Color Read(Func<Color> get, Color fallback)
        {
            try { return get(); } catch { return fallback; }
        }
    }

    // The getter is the only place a value lives and the setter the only place
    // it changes, which is what keeps the menu showing the current truth.
    // Every setter asks the plugin to refresh.
    public abstract class ModSetting
    {
        public string Id { get; }
        public string Label { get; }
        public string Category { get; }

        // The module that owns this option.
        internal string Owner;
        /// <summary>
        /// The module's display name as it stood when the option was created.
        /// </summary>
        internal string OwnerName;
        /// <summary>
        /// Set only by ModModule.Dispose; once true, the value and action members stop calling the
        /// mod's delegates.
        /// </summary>
        internal bool Removed;

        /// <summary>
        /// Puts the option back to the default captured at registration; a stateless option does
        /// nothing.
        /// </summary>
        internal abstract void Reset();
        /// <summary>
        /// A compact text form of the current state, or "removed" once disposed.
        /// </summary>
        internal abstract string Describe();

        internal ModSetting(string owner, string ownerName, string id, string label, string category)
        {
            Owner = owner;
            OwnerName = ownerName;
            Id = id;
            Label = label;
            // A blank category becomes "General", which is also the name a category reset must use
            // to reach it.
            Category = string.IsNullOrWhiteSpace(category) ? "General" : category;
        }
    }

    public sealed class ModToggle : ModSetting
    {
        internal Func<bool> Get;
        internal Action<bool> Set;
        /// <summary>
        /// Captured from the getter at registration, not supplied by the mod.
        /// </summary>
        internal bool Default;

        internal ModToggle(string owner, string ownerName, string id, string label, string category, Func<bool> get, Action<bool> set, bool defaultValue)
            : base(owner, ownerName, id, label, category)
        {
            Get = get;
            Set = set;
            Default = defaultValue;
        }

        public bool Value
        {
            // Reads false once removed. An exception from Get passes through to the caller, unlike
            // ModTrack's getters.
            get { return !Removed && Get != null && Get(); }
            set { SetValue(value); }
        }

        public void SetValue(bool value)
        {
            // A removed toggle ignores writes and requests no refresh.
            if (Removed || Set == null)
            {
                return;
            }

            Set(value);
            ModMenuPlugin.RequestRefresh();
        }

        internal override void Reset()
        {
            SetValue(Default);
        }

        internal override string Describe()
        {
            // Gives "1" or "0".
            return Removed ? "removed" : (Value ? "1" : "0");
        }
    }

    // Snaps onto a step rather than running free.
    public sealed class ModSlider : ModSetting
    {
        internal Func<float> Get;
        internal Action<float> Set;
        internal float Min;
        internal float Max;
        internal float Step;
        internal float Default;
        internal string Format;

        internal ModSlider(string owner, string ownerName, string id, string label, string category, Func<float> get, Action<float> set, float min, float max, float step, string format, float defaultValue)
            : base(owner, ownerName, id, label, category)
        {
            Get = get;
            Set = set;
            Min = min;
            Max = max;
            Step = step;
            Format = format;
            Default = defaultValue;
        }

        public float Value
        {
            // Reads Min once removed, and otherwise clamps whatever the getter returns, so a
            // getter returning 1.4 on a 0 to 1 slider reads 1.
            get { return Removed || Get == null ? Min : Clamp(Get()); }
            set { SetValue(value); }
        }

        public string Text
        {
            get
            {
                if (Format != null)
                {
                    // Format is a .NET numeric format string applied to the clamped value, for
                    // example "0%".
                    return Value.ToString(Format);
                }

                // The value to the step's own precision, so a slider in tenths
                // reads as tenths rather than as whatever a bound happens to be.
                return Value.ToString(Step >= 1f ? "0" : Step >= 0.1f ? "0.0" : "0.00");
            }
        }

        /// <summary>
        /// For example, on a 0 to 10 slider a value of 2.5 gives 0.25.
        /// </summary>
        public float Normalized
        {
            // Zero when the range is empty, so a flat slider never draws a NaN fill.
            get { return Max > Min ? Mathf.Clamp01((Value - Min) / (Max - Min)) : 0f; }
        }

        public void SetValue(float value)
        {
            if (Removed || Set == null)
            {
                return;
            }

            // Snaps first and then clamps: with min 0, max 1 and step 0.25, an input of 0.6
            // becomes 2.4 steps, rounds to 2 and is set to 0.5.
            Set(Clamp(Snap(value)));
            ModMenuPlugin.RequestRefresh();
        }

        public void Seek(float normalized)
        {
            // Maps 0 to 1 onto the range before snapping: on 10 to 20 with step 1, 0.37 gives
            // 13.7, which is set as 14.
            SetValue(Min + ((Max - Min) * Mathf.Clamp01(normalized)));
        }

        // Unclamped so SetValue performs the clamp and the rounding.
        public void Nudge(int direction)
        {
            // For example, a value of 0.5 with step 0.05 and direction -1 requests 0.45.
            SetValue(Value + (direction * Step));
        }

        internal override void Reset()
        {
            SetValue(Default);
        }

        internal override string Describe()
        {
            // "R" is the round-trip format, so the text parses back to the same float.
            return Removed ? "removed" : Value.ToString("R");
        }

        float Clamp(float value)
        {
            return Math.Max(Min, Math.Min(Max, value));
        }

        float Snap(float value)
        {
            // Steps are counted from Min rather than from zero, so with min 0.1 and step 0.25 the
            // reachable values are 0.1, 0.35, 0.6 and so on.
            return Min + (Mathf.Round((value - Min) / Step) * Step);
        }
    }

    /// <summary>
    /// The mod's getter and setter deal in indices into a fixed option array, not in option text.
    /// </summary>
    public sealed class ModChoice : ModSetting
    {
        internal Func<int> Get;
        internal Action<int> Set;
        internal string[] Options;
        internal int Default;

        internal ModChoice(string owner, string ownerName, string id, string label, string category, Func<int> get, Action<int> set, string[] options, int defaultIndex)
            : base(owner, ownerName, id, label, category)
        {
            Get = get;
            Set = set;
            Options = options;
            Default = defaultIndex;
        }

        public int Index
        {
            get
            {
                int index = Removed || Get == null ? 0 : Get();
                // Out-of-range indices are clamped for display, so a getter returning 7 with three
                // options shows the third.
                return Math.Max(0, Math.Min(Options.Length - 1, index));
            }
        }

        public string Text
        {
            // RegisterChoice never creates an empty choice, so the empty branch only guards
            // against the array being changed later.
            get { return Options.Length == 0 ? string.Empty : Options[Index]; }
        }

        public void SetIndex(int index)
        {
            if (Removed || Set == null || Options.Length == 0)
            {
                return;
            }

            // Out-of-range indices clamp rather than wrap; wrapping is left to Cycle.
            Set(Math.Max(0, Math.Min(Options.Length - 1, index)));
            ModMenuPlugin.RequestRefresh();
        }

        public void Cycle(int direction)
        {
            // The double modulo corrects C#'s negative remainder: with three options, index 0 and
            // direction -1 give (-1 % 3 + 3) % 3 = 2, and index 2 with +1 gives 0.
            SetIndex(((Index + direction) % Options.Length + Options.Length) % Options.Length);
        }

        internal override void Reset()
        {
            SetIndex(Default);
        }

        internal override string Describe()
        {
            // For example "1|Medium", giving both the index and the option text.
            return Removed ? "removed" : Index + "|" + Text;
        }
    }

    // A button in its own row rather than a list value: it carries no state, so
    // it can trigger behaviour the menu has no way to represent.
    public sealed class ModAction : ModSetting
    {
        internal Action Run;
        /// <summary>
        /// Set only by RegisterWideAction.
        /// </summary>
        internal bool Wide;

        internal ModAction(string owner, string ownerName, string id, string label, string category, Action run, bool wide = false)
            : base(owner, ownerName, id, label, category)
        {
            Run = run;
            Wide = wide;
        }

        public void Invoke()
        {
            if (Removed || Run == null)
            {
                return;
            }

            // An exception from Run passes to the caller and skips the refresh.
            Run();
            ModMenuPlugin.RequestRefresh();
        }

        /// <summary>
        /// An action holds no state, so a reset skips it.
        /// </summary>
        internal override void Reset()
        {
        }

        internal override string Describe()
        {
            return Removed ? "removed" : "action";
        }
    }

    // Commentary with no control, such as what an option does not count in.
    // Visually it needs no logic beyond its own text.
    public sealed class ModNote : ModSetting
    {
        internal string Content;

        /// <summary>
        /// The text is passed as the label and also kept as Content.
        /// </summary>
        internal ModNote(string owner, string ownerName, string id, string text, string category)
            : base(owner, ownerName, id, text, category)
        {
            Content = text;
        }

        internal override void Reset()
        {
        }

        internal override string Describe()
        {
            // The note's own text is its state.
            return Removed ? "removed" : Content;
        }
    }

    // A colour whose components are always clamped to range. A channel set on
    // its own rounds to a 1/255 step.
    public sealed class ModColor : ModSetting
    {
        internal Func<Color> Get;
        internal Action<Color> Set;
        internal Color Default;

        internal ModColor(string owner, string ownerName, string id, string label, string category, Func<Color> get, Action<Color> set, Color defaultValue)
            : base(owner, ownerName, id, label, category)
        {
            Get = get;
            Set = set;
            Default = defaultValue;
        }

        public Color Value
        {
            get
            {
                // Once removed, this reads Default without calling the getter. Every component is
                // clamped, so a red of 1.3 reads as 1.
                Color color = Removed || Get == null ? Default : Get();
                return new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), Mathf.Clamp01(color.a));
            }
        }

        public string Hex
        {
            // Alpha is dropped, so (1, 0, 0, 0.2) gives "#FF0000".
            get { return "#" + ColorUtility.ToHtmlStringRGB(Value); }
        }

        /// <summary>
        /// Indexes 0 to 2 give red, green and blue; any other index, including -1 or 4, reads
        /// alpha.
        /// </summary>
        public float Channel(int index)
        {
            // r, g, b, a
            return index == 2 ? Value.b : index == 1 ? Value.g : index == 0 ? Value.r : Value.a;
        }

        // Unparseable text leaves the colour alone and says so through the
        // returned flag.
        public bool SetHex(string text)
        {
            if (Removed || Set == null)
            {
                return false;
            }

            Color color;
            // On a failed parse the setter is never called and no refresh is requested.
            if (!TryParseHex(text, out color))
            {
                return false;
            }

            Set(color);
            ModMenuPlugin.RequestRefresh();
            return true;
        }

        /// <summary>
        /// Blank input fails with the default colour. Otherwise the text is trimmed and given a '#'
        /// if it lacks one, so "ff0000" and " #ff0000 " parse alike.
        /// </summary>
        public static bool TryParseHex(string text, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string candidate = text.Trim();
            if (!candidate.StartsWith("#"))
            {
                candidate = "#" + candidate;
            }

            return ColorUtility.TryParseHtmlString(candidate, out color);
        }

        public void SetChannel(int index, float value)
        {
            if (Removed || Set == null)
            {
                return;
            }

            // The other channels come from Value, so they are already clamped before being written
            // back.
            Color color = Value;
            // For example, 0.41 gives 104.55, which rounds to 105 and is stored as 105/255, about
            // 0.4118; an input of 1.5 clamps to 1 first.
            float snapped = Mathf.Round(Mathf.Clamp01(value) * 255f) / 255f;
            // As in Channel, any index beyond 2 writes alpha.
            if (index == 0) color.r = snapped;
            else if (index == 1) color.g = snapped;
            else if (index == 2) color.b = snapped;
            else color.a = snapped;

            Set(color);
            ModMenuPlugin.RequestRefresh();
        }

        internal override void Reset()
        {
            // Checks Removed itself because it calls Set directly rather than going through a
            // setter method, so the default is neither clamped nor snapped on the way in.
            if (Removed || Set == null)
            {
                return;
            }

            Set(Default);
            ModMenuPlugin.RequestRefresh();
        }

        internal override string Describe()
        {
            return Removed ? "removed" : Hex;
        }
    }

    // A read-only image tile. A missing image leaves the tile empty rather than
    // failing the section. The height is per preview, in unscaled menu pixels.
    public sealed class ModPreview : ModSetting
    {
        internal Func<Texture2D> Get;
        internal float Height;

        internal ModPreview(string owner, string ownerName, string id, string label, string category, Func<Texture2D> get, float height)
            : base(owner, ownerName, id, label, category)
        {
            Get = get;
            // Keeps the tile between 60 and 320 menu pixels whatever the mod asks for.
            Height = Mathf.Clamp(height, 60f, 320f);
        }

        public Texture2D Texture
        {
            get
            {
                if (Removed || Get == null)
                {
                    return null;
                }

                try
                {
                    // A getter that throws reads as null, the same as having no image.
                    return Get();
                }
                catch
                {
                    return null;
                }
            }
        }

        public float ImageHeight
        {
            get { return Height; }
        }

        internal override void Reset()
        {
        }

        internal override string Describe()
        {
            // For example "preview:150".
            return Removed ? "removed" : "preview:" + Height;
        }
    }

    // A registered track: a row that can be enabled, previewed, stopped,
    // selected and removed, with a loop length on a stepped rail.
    public sealed class ModTrack : ModSetting
    {
        internal Func<bool> GetEnabled;
        internal Action<bool> SetEnabled;
        internal Action PreviewAction;
        internal Action StopAction;
        /// <summary>
        /// Stays null until RegisterTrackRemoveAction supplies it; until then Remove does nothing.
        /// </summary>
        internal Action RemoveAction;
        internal Func<bool> Playing;
        internal Func<bool> SelectedGetter;
        internal Action<bool> SelectedSetter;
        internal Func<float> GetLoop;
        internal Action<float> SetLoop;
        internal float Min;
        internal float Max;
        internal float Step;
        /// <summary>
        /// Unlike ModToggle, a getter that throws at registration makes the default true.
        /// </summary>
        internal bool DefaultEnabled;

        internal ModTrack(string owner, string ownerName, string id, string label, string category, Func<bool> getEnabled, Action<bool> setEnabled, Action preview, Action stop, Func<bool> playing, Func<bool> selected, Action<bool> setSelected, Func<float> getLoop, Action<float> setLoop, float min, float max, float step)
            : base(owner, ownerName, id, label, category)
        {
            GetEnabled = getEnabled;
            SetEnabled = setEnabled;
            PreviewAction = preview;
            StopAction = stop;
            Playing = playing;
            SelectedGetter = selected;
            SelectedSetter = setSelected;
            GetLoop = getLoop;
            SetLoop = setLoop;
            // Reversed bounds are swapped here, as RegisterSlider does for sliders.
            if (max < min)
            {
                float swap = min;
                min = max;
                max = swap;
            }

            Min = min;
            Max = max;
            Step = step <= 0f ? 0.1f : step;
            try { DefaultEnabled = getEnabled(); } catch { DefaultEnabled = true; }
        }

        public bool Enabled
        {
            // A removed track never reads its delegates.
            get { try { return !Removed && GetEnabled != null && GetEnabled(); } catch { return false; } }
        }

        public bool IsPlaying
        {
            // An exception from the mod's getter reads as not playing, so a broken track cannot
            // stop the menu from drawing.
            get { try { return !Removed && Playing != null && Playing(); } catch { return false; } }
        }

        public bool IsSelected
        {
            get { try { return !Removed && SelectedGetter != null && SelectedGetter(); } catch { return false; } }
        }

        public float LoopSeconds
        {
            // A null loop getter reads Min. Any result is clamped into range, and an exception
            // also reads Min.
            get { try { return Mathf.Clamp(GetLoop == null ? Min : GetLoop(), Min, Max); } catch { return Min; } }
        }

        public float LoopNormalized
        {
            // For example, a 2 to 10 range with a loop of 4 seconds gives 0.25.
            get { return Max > Min ? Mathf.Clamp01((LoopSeconds - Min) / (Max - Min)) : 0f; }
        }

        /// <summary>
        /// These expose the bounds and step after swapping and the step fallback.
        /// </summary>
        public float MinValue { get { return Min; } }
        public float MaxValue { get { return Max; } }
        public float StepValue { get { return Step; } }

        public string LoopText
        {
            // With a step of 1 or more, 4 shows as "4s"; with a step of 0.5, 4.5 shows as "4.5s".
            get { return Step >= 1f ? LoopSeconds.ToString("0") + "s" : LoopSeconds.ToString("0.0") + "s"; }
        }

        public void ToggleEnabled()
        {
            // Works from the current reading, so if the enabled getter throws, Enabled reads false
            // and this sets true.
            ApplyEnabled(!Enabled);
        }

        public void ApplyEnabled(bool value)
        {
            if (Removed || SetEnabled == null)
            {
                return;
            }

            // Unlike the getters, the setters are not wrapped, so their exceptions reach the
            // caller.
            SetEnabled(value);
            ModMenuPlugin.RequestRefresh();
        }

        public void Preview()
        {
            if (Removed || PreviewAction == null)
            {
                return;
            }

            PreviewAction();
            ModMenuPlugin.RequestRefresh();
        }

        public void Stop()
        {
            if (Removed || StopAction == null)
            {
                return;
            }

            StopAction();
            ModMenuPlugin.RequestRefresh();
        }

        // Setting one does not touch the others, so the mod's own setter owns
        // demoting the previous selection.
        public void Select(bool value)
        {
            if (Removed || SelectedSetter == null)
            {
                return;
            }

            SelectedSetter(value);
            ModMenuPlugin.RequestRefresh();
        }

        public void Remove()
        {
            if (Removed || RemoveAction == null)
            {
                return;
            }

            // Calling the mod's remove callback neither sets Removed nor takes the track out of
            // Settings; only the module's Dispose does that.
            RemoveAction();
            ModMenuPlugin.RequestRefresh();
        }

        public void SeekLoop(float normalized)
        {
            // Maps 0 to 1 onto the loop range, then ApplyLoop snaps the result.
            ApplyLoop(Min + ((Max - Min) * Mathf.Clamp01(normalized)));
        }

        public void NudgeLoop(int direction)
        {
            // Steps from the clamped current length, so a loop already at Max with direction +1
            // stays at Max.
            ApplyLoop(LoopSeconds + (direction * Step));
        }

        void ApplyLoop(float seconds)
        {
            if (Removed || SetLoop == null)
            {
                return;
            }

            // Clamps, snaps from Min, then clamps again: with range 2 to 10 and step 0.5, 3.7
            // gives 3.4 steps, rounds to 3 and is set to 3.5. With range 0 to 1 and step 0.6, an
            // input of 1 rounds to 2 steps (1.2), which the outer clamp returns to 1.
            float snapped = Min + (Mathf.Round((Mathf.Clamp(seconds, Min, Max) - Min) / Step) * Step);
            SetLoop(Mathf.Clamp(snapped, Min, Max));
        }

        internal override void Reset()
        {
            // Restores only the enabled state; loop length, selection and playback are left alone.
            ApplyEnabled(DefaultEnabled);
        }

        internal override string Describe()
        {
            // For example "1|idle|plain".
            return Removed ? "removed" : (Enabled ? "1" : "0") + (IsPlaying ? "|play" : "|idle") + (IsSelected ? "|sel" : "|plain");
        }
    }

    // A hex field that collects its typing itself from the keyboard's text
    // events. Clicking the value starts editing and a second click commits,
    // Enter commits, Escape cancels, Backspace deletes and Ctrl+V pastes a
    // copied hex colour. Only those keys are answered.
    internal sealed class ModMenuHexField : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Shared by every field: true from a Begin until the open field finishes, so other code
        /// can tell that typing belongs to a colour field.
        /// </summary>
        internal static bool Editing { get; private set; }

        /// <summary>
        /// The field that began editing most recently, used so that opening another field can
        /// cancel it.
        /// </summary>
        static ModMenuHexField? active;
        /// <summary>
        /// The text being typed, at most seven characters (a '#' and six digits).
        /// </summary>
        string buffer = string.Empty;
        TextMeshProUGUI? caption;
        Func<string>? read;
        Func<string, bool>? apply;
        Action<string>? report;
        bool editing;
        /// <summary>
        /// The unscaled time before which further clicks are ignored.
        /// </summary>
        float nextClick;

        /// <summary>
        /// Adds the component to the host object, stores its callbacks and shows the current value
        /// straight away.
        /// </summary>
        internal static void Attach(RectTransform host, TextMeshProUGUI caption, Func<string> read, Func<string, bool> apply, Action<string> report)
        {
            ModMenuHexField field = host.gameObject.AddComponent<ModMenuHexField>();
            field.caption = caption; field.read = read; field.apply = apply; field.report = report; field.Show();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks within 0.2 seconds of the last accepted one are dropped, so a double click
            // does not open and commit at once. Unscaled time keeps this working while the game's
            // time scale is zero.
            if (Time.unscaledTime < nextClick)
            {
                return;
            }

            nextClick = Time.unscaledTime + 0.2f;
            if (editing)
            {
                Commit();
            }
            else
            {
                Begin();
            }
        }

        void Begin()
        {
            // With no reader, editing starts from "#FFFFFF".
            buffer = read != null ? read() : "#FFFFFF";
            // Only one field edits at a time. Opening this one cancels another that is still
            // open, so one Enter cannot commit both, and the shared flag stays true until the
            // field that is open now finishes.
            if (active != null && active != this && active.editing)
            {
                active.Cancel();
            }

            active = this;
            editing = true;
            Editing = true;
            Keyboard? keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Begin runs only while this field is not editing, so the handler is added once
                // per edit, and Finish or OnDestroy removes it again.
                keyboard.onTextInput += Type;
            }

            Show();
            Say("Type a code or press Ctrl+V, then Enter. Escape cancels.");
        }

        void Commit()
        {
            // Validated before Finish, and the error message still shows the raw buffer.
            string? code = Clean(buffer);
            // Finishing first clears Editing and unsubscribes before apply runs, so a failed apply
            // still leaves the field closed.
            Finish();
            if (code == null)
            {
                Say("Not a colour code: " + (string.IsNullOrEmpty(buffer) ? "nothing" : buffer) + ".");
                return;
            }

            if (apply != null && apply(code))
            {
                // Reports the value read back after apply rather than the typed code, so the
                // message shows the colour as the reader formats it.
                Say("Colour set to " + (read != null ? read() : code) + ".");
            }
            else
            {
                Say("That colour could not be applied.");
            }
        }

        void Cancel()
        {
            Finish();
            Say("Colour unchanged.");
        }

        void Finish()
        {
            editing = false;
            Editing = false;
            Keyboard? keyboard = Keyboard.current;
            if (keyboard != null)
            {
                keyboard.onTextInput -= Type;
            }

            Show();
            ModMenuPlugin.RequestRefresh();
        }

        void Type(char character)
        {
            if (!editing)
            {
                return;
            }

            if (character == '#')
            {
                // A typed '#' clears the buffer back to a lone '#'.
                buffer = "#";
                Show();
                return;
            }

            // Non-hex characters are ignored, and the seven-character cap fits a '#' plus six
            // digits.
            if (!IsHex(character) || buffer.Length >= 7)
            {
                return;
            }

            buffer += char.ToLowerInvariant(character);
            Show();
        }

        void Update()
        {
            if (!editing)
            {
                return;
            }

            Keyboard? keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Escape is checked first, so pressing Escape and Enter in the same frame cancels.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                Cancel();
            }
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                Commit();
            }
            else if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                // Backspace on an empty buffer does nothing, and it can also remove the leading
                // '#'.
                if (buffer.Length > 0)
                {
                    buffer = buffer.Substring(0, buffer.Length - 1);
                }

                Show();
            }
            else if ((keyboard.ctrlKey.isPressed || keyboard.leftCtrlKey.isPressed) && keyboard.vKey.wasPressedThisFrame)
            {
                // Pasting commits immediately, with no Enter needed.
                Paste();
            }
        }

        void Paste()
        {
            string? clipboard;
            // Any exception from reading the system clipboard is treated as an empty clipboard.
            try { clipboard = GUIUtility.systemCopyBuffer; } catch { clipboard = null; }
            if (string.IsNullOrWhiteSpace(clipboard))
            {
                Say("Clipboard is empty. Copy a code such as " + (read != null ? read() : "#B76063") + ".");
                return;
            }

            string? code = Clean(clipboard);
            if (code == null)
            {
                Say("The clipboard does not hold a colour code.");
                return;
            }

            // A valid pasted code replaces whatever was typed before it.
            buffer = code;
            Show();
            Commit();
        }

        void Show()
        {
            if (caption == null)
            {
                return;
            }

            if (editing)
            {
                // The trailing '|' acts as a caret, and the gold colour marks the field as being
                // edited.
                caption.text = buffer + "|";
                caption.color = ModMenuTheme.Gold;
            }
            else
            {
                caption.text = read != null ? read() : string.Empty;
                caption.color = ModMenuTheme.Text;
            }
        }

        void Say(string message)
        {
            if (report != null)
            {
                report(message);
            }
        }

        /// <summary>
        /// Accepts three or six hex digits with an optional leading '#' and surrounding spaces,
        /// returning lower case: " #ABC " gives "#abc", while "12345" and "#gg0000" give null.
        /// </summary>
        internal static string? Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string candidate = text.Trim();
            if (candidate.StartsWith("#"))
            {
                candidate = candidate.Substring(1);
            }

            if (candidate.Length != 3 && candidate.Length != 6)
            {
                return null;
            }

            foreach (char character in candidate)
            {
                if (!IsHex(character))
                {
                    return null;
                }
            }

            return "#" + candidate.ToLowerInvariant();
        }

        static bool IsHex(char character)
        {
            return (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f') || (character >= 'A' && character <= 'F');
        }

        /// <summary>
        /// If the object is destroyed mid-edit, this clears the shared flag and the keyboard
        /// subscription without posting a message or requesting a refresh.
        /// </summary>
        void OnDestroy()
        {
            if (!editing)
            {
                return;
            }

            editing = false;
            Editing = false;
            Keyboard? keyboard = Keyboard.current;
            if (keyboard != null)
            {
                keyboard.onTextInput -= Type;
            }
        }
    }
}
