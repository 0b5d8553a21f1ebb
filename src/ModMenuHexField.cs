/*
 * Turns a caption into a colour-code field that the player edits by clicking it. Attach adds the
 * component to a host and wires three callbacks: read supplies the current code, apply receives a
 * cleaned code and returns whether it took, and report receives status messages. A click opens
 * editing or commits it. While editing is open, typed characters arrive through the keyboard's
 * text-input event into Type, and Update polls Escape, Enter, Backspace and Ctrl+V each frame.
 * Commit and Cancel close editing through Finish, which unsubscribes the handler and clears the
 * static Editing flag shared by every field.
 */
using System;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    internal sealed class ModMenuHexField : MonoBehaviour, IPointerClickHandler
    {
        internal static bool Editing { get; private set; }

        /// <summary>
        /// The field that is editing now, or that edited last; Begin checks it to close another
        /// open field.
        /// </summary>
        private static ModMenuHexField active;
        private string buffer = string.Empty;
        private TextMeshProUGUI caption;
        private Func<string> read;
        private Func<string, bool> apply;
        private Action<string> report;
        private bool editing;

        /// <summary>
        /// The earliest unscaled time at which the next click counts.
        /// </summary>
        private float nextClick;

        internal static void Attach(RectTransform host, TextMeshProUGUI caption, Func<string> read,
            Func<string, bool> apply, Action<string> report)
        {
            ModMenuHexField field = host.gameObject.AddComponent<ModMenuHexField>();
            field.caption = caption;
            field.read = read;
            field.apply = apply;
            field.report = report;
            // Shows the current code at once, so the caption is filled before the first click.
            field.Show();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Time.unscaledTime < nextClick) return;
            // Clicks within 0.2 seconds of an accepted one are ignored, so a double click does not
            // open and then commit. Unscaled time keeps this working while the game's time scale
            // is zero.
            nextClick = Time.unscaledTime + 0.2f;
            if (editing) Commit();
            else Begin();
        }

        private void Begin()
        {
            // Open on the current value, the way every other text field in a settings page
            // behaves; an empty caret invites the first key and punishes the second.
            buffer = read != null ? read() : "#FFFFFF";
            // Only one field edits at a time: opening this one cancels another that is still open,
            // so one Enter cannot commit both.
            if (active != null && active != this && active.editing) active.Cancel();
            active = this;
            editing = true;
            // The static flag lets the rest of the menu know a hex caret is open. It is shared by
            // every field, so closing the one open field clears it.
            Editing = true;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null) keyboard.onTextInput += Type;
            Show();
            Say("Type a code or press Ctrl+V, then Enter. Escape cancels.");
        }

        private void Commit()
        {
            // The buffer is cleaned before Finish, and Finish runs before apply, so editing closes
            // and the handler is removed even when the code is rejected or apply throws.
            string code = Clean(buffer);
            Finish();
            if (code == null)
            {
                // For example, a buffer of '#12' has two digits and ends here.
                Say("Not a colour code: " + (string.IsNullOrEmpty(buffer) ? "nothing" : buffer) + ".");
                return;
            }
            // The confirmation rereads the value through read, so it shows what the target stored,
            // not what was typed.
            if (apply != null && apply(code)) Say("Colour set to " + (read != null ? read() : code) + ".");
            else Say("That colour could not be applied.");
        }

        private void Cancel()
        {
            Finish();
            Say("Colour unchanged.");
        }

        private void Finish()
        {
            editing = false;
            Editing = false;
            Keyboard keyboard = Keyboard.current;
            // Removes the handler Begin added, keeping one subscription per open-and-close cycle.
            if (keyboard != null) keyboard.onTextInput -= Type;
            Show();
            ModMenuPlugin.RequestRefresh();
        }

        private void Type(char character)
        {
            if (!editing) return;
            // A lone '#' clears, so reopening and typing over it does the obvious thing.
            if (character == '#') { buffer = "#"; Show(); return; }
            // Any other character, such as a space or a letter past 'f', is dropped.
            if (!IsHex(character)) return;
            // Seven characters fit '#' plus six digits.
            if (buffer.Length >= 7) return;
            buffer += char.ToLowerInvariant(character);
            Show();
        }

        private void Update()
        {
            if (!editing) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Each handled key returns, so only one acts per frame, and Escape wins over Enter
            // when both are pressed.
            if (keyboard.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) { Commit(); return; }
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                // Backspace can delete the leading '#' as well; Clean accepts codes without it.
                if (buffer.Length > 0) buffer = buffer.Substring(0, buffer.Length - 1);
                Show();
                return;
            }
            if ((keyboard.ctrlKey.isPressed || keyboard.leftCtrlKey.isPressed) && keyboard.vKey.wasPressedThisFrame) Paste();
        }

        private void Paste()
        {
            string clipboard;
            // Any exception from reading the clipboard is treated as an empty clipboard.
            try { clipboard = GUIUtility.systemCopyBuffer; } catch { clipboard = null; }
            if (string.IsNullOrWhiteSpace(clipboard))
            {
                Say("Clipboard is empty. Copy a code such as " + (read != null ? read() : "#B76063") + ".");
                return;
            }
            string code = Clean(clipboard);
            if (code == null)
            {
                Say("The clipboard does not hold a colour code.");
                return;
            }
            buffer = code;
            Show();
            // A valid code from the clipboard commits at once, without waiting for Enter.
            Commit();
        }

        private void Show()
        {
            if (caption == null) return;
            if (editing)
            {
                // A trailing '|' marks the caret while editing.
                caption.text = buffer + "|";
                caption.color = ModMenuTheme.Gold;
            }
            else
            {
                caption.text = read != null ? read() : string.Empty;
                caption.color = ModMenuTheme.Text;
            }
        }

        private void Say(string message)
        {
            if (report != null) report(message);
        }

        // 3 or 6 nibbles, with or without the '#', lower case.
        internal static string Clean(string text)
        {
            // For example, ' #ABC ' trims to 'ABC', passes the length and digit checks and returns
            // '#abc', while '12345' fails the length check and returns null.
            if (string.IsNullOrWhiteSpace(text)) return null;
            string code = text.Trim();
            if (code.StartsWith("#")) code = code.Substring(1);
            if (code.Length != 3 && code.Length != 6) return null;
            foreach (char character in code) if (!IsHex(character)) return null;
            return "#" + code.ToLowerInvariant();
        }

        private static bool IsHex(char character)
        {
            return (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F');
        }

        // The menu can be torn down under an open caret, so the text handler is removed here.
        private void OnDestroy()
        {
            // A field that is not editing holds no subscription, and it must not clear Editing,
            // which another open field may have set.
            if (!editing) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null) keyboard.onTextInput -= Type;
            editing = false;
            Editing = false;
        }
    }
}
