/*
 * Adds a "Mod Settings" row to the game's pause menu and opens a settings screen from that row or
 * from F10. Awake uses Harmony to hook the game's input tick, PauseUI.OnMenuButton and PauseUI's
 * Awake or Start, and these hooks share static fields for the screen, the pause component, the
 * cloned row and flags. Each frame the input postfix runs Poll, which toggles on F10, closes the
 * screen when the pause menu goes away, and ticks the screen. When F10 finds no pause menu, a
 * standalone window pauses the game and frees the cursor, and CloseScreen reverses both.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PrisaDex.ModMenu;

/// <summary>
/// The soft dependency makes BepInEx load the rebind plugin first when it is installed, without
/// requiring it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("prisadex.rebind", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class ModMenuPlugin : BaseUnityPlugin
{
    public const string Guid = "prisadex.modmenu";
    public const string Name = "FATE Mod Menu";
    public const string Version = "0.3.4";
    /// <summary>
    /// Used as the GameObject name of the cloned pause-menu row.
    /// </summary>
    internal const string ButtonName = "Mod Settings (FATE Mod Menu)";

    private static ManualLogSource? log;
    /// <summary>
    /// The open settings screen, or null when closed; non-null is the "open" state that
    /// BlocksInput, BeforeMenuButton and Poll test.
    /// </summary>
    private static ModMenuScreen? screen;
    /// <summary>
    /// The PauseUI component last seen, set by InstallButton and OpenPauseMenu; whether its object
    /// is active decides when Poll closes the screen.
    /// </summary>
    private static Component? pause;
    private static Button? pauseButton;
    /// <summary>
    /// The container that was resized and its size before resizing, kept so that repeated installs
    /// add one row to the original height instead of stacking.
    /// </summary>
    private static RectTransform? pauseContent;
    private static Vector2 pauseContentSize;
    private const float PauseRowHeight = 66f;
    private static Type? pauseType;
    private static MethodInfo? menuButton;
    private static MethodInfo? setPause;
    /// <summary>
    /// Set by RequestRefresh and cleared by Poll, so any number of requests in a frame cause one
    /// Invalidate.
    /// </summary>
    private static bool dirty;
    /// <summary>
    /// True only while the screen was built standalone by F10; it stops Poll from closing it
    /// because no pause menu is active.
    /// </summary>
    private static bool hotkeyOpened;
    /// <summary>
    /// These two record what OpenStandalone changed, so CloseScreen undoes only those changes.
    /// </summary>
    private static bool pausedByUs;
    private static bool cursorShown;
    private static bool warnedNoPause;
    /// <summary>
    /// Whether the legacy Input Manager answers; probed once in Awake.
    /// </summary>
    private static bool legacyInput;
    private Harmony? harmony;

    /// <summary>
    /// True for as long as the settings screen exists.
    /// </summary>
    internal static bool BlocksInput => screen != null;

    internal static void RequestRefresh() => dirty = true;

    /// <summary>
    /// Messages sent before Awake assigns the logger are dropped.
    /// </summary>
    internal static void Log(string message)
    {
        if (log != null)
        {
            log.LogInfo(message);
        }
    }

    private void Awake()
    {
        log = Logger;
        harmony = new Harmony(Guid);

        // Input.GetKeyDown throws when the project has the legacy Input Manager disabled, so the
        // probe tells HotkeyPressed whether it may call it.
        try
        {
            _ = Input.GetKeyDown(KeyCode.None);
            legacyInput = true;
        }
        catch
        {
            legacyInput = false;
        }

        // F10 is read after the game's per-frame input tick, with or without the pause screen.
        var inputBroker = AccessTools.TypeByName("Cleverous.Prodigy.Input.InputBroker");
        // Poll is reached only through this postfix, so without ManagedTick neither F10 nor the
        // screen's Tick and refresh run.
        var tick = inputBroker == null ? null : AccessTools.Method(inputBroker, "ManagedTick");
        if (tick != null)
        {
            _ = harmony.Patch(
                tick,
                postfix: new HarmonyMethod(typeof(ModMenuPlugin), nameof(AfterInputTick)));
        }
        else
        {
            Log("MOD_MENU_NO_TICK: InputBroker.ManagedTick was not found; F10 will not be read.");
        }

        // PauseUI.OnMenuButton toggles the game's pause screen. A prefix that
        // returns false swallows the click while our page is open.
        pauseType = AccessTools.TypeByName("Tableflip.PauseUI");
        // Returning here also skips the "ready" log at the end of Awake.
        if (pauseType == null)
        {
            Log("MOD_MENU_NO_TYPE: Tableflip.PauseUI was not found; only the F10 screen will work.");
            return;
        }
        else
        {
            menuButton = AccessTools.Method(pauseType, "OnMenuButton");
            if (menuButton == null)
            {
                Log("MOD_MENU_NO_MENU_METHOD: PauseUI.OnMenuButton was not found; F10 opens the screen on its own.");
            }
            else
            {
                _ = harmony.Patch(
                    menuButton,
                    prefix: new HarmonyMethod(typeof(ModMenuPlugin), nameof(BeforeMenuButton)),
                    postfix: new HarmonyMethod(typeof(ModMenuPlugin), nameof(AfterMenuButton)));
            }

            // Awake is preferred, and Start is patched only when Awake does not exist, so the
            // postfix is attached once.
            var awake = AccessTools.Method(pauseType, "Awake");
            var start = AccessTools.Method(pauseType, "Start");
            if (awake != null)
            {
                _ = harmony.Patch(
                    awake,
                    postfix: new HarmonyMethod(typeof(ModMenuPlugin), nameof(AfterPauseAwake)));
            }
            else if (start != null)
            {
                _ = harmony.Patch(
                    start,
                    postfix: new HarmonyMethod(typeof(ModMenuPlugin), nameof(AfterPauseAwake)));
            }
            else
            {
                Log("MOD_MENU_NO_START: PauseUI.Awake and Start were not found; the row is only added when the pause menu opens.");
            }
        }

        Log($"FATE Mod Menu ready: {ModMenuApi.Modules.Count} module(s) registered.");
    }

    /// <summary>
    /// A Harmony prefix returning false skips the original OnMenuButton, so the pause screen stays
    /// as it is while ours closes.
    /// </summary>
    private static bool BeforeMenuButton()
    {
        // While our page is open, the menu button closes it instead of
        // toggling the whole pause screen.
        if (screen == null)
        {
            return true;
        }

        CloseScreen();
        return false;
    }

    /// <summary>
    /// Harmony still runs this postfix when BeforeMenuButton skipped the original, so InstallButton
    /// runs on every menu press; it reuses the existing row when its parent has not changed.
    /// </summary>
    private static void AfterMenuButton(object __instance)
    {
        Log("MOD_MENU_PAUSE_TOGGLED");
        InstallButton(__instance);
    }

    private static void AfterPauseAwake(object __instance)
    {
        Log("MOD_MENU_PAUSE_AWAKE");
        InstallButton(__instance);
    }

    private static void AfterInputTick()
    {
        Poll();
    }

    /// <summary>
    /// Starts at -1 so the first frame, number 0, is not skipped.
    /// </summary>
    private static int lastPollFrame = -1;

    private static void Poll()
    {
        if (Time.frameCount == lastPollFrame)
        {
            return;
        }

        // The input tick may run more than once a frame. Reading the hotkey
        // once per frame keeps it from toggling twice.
        lastPollFrame = Time.frameCount;

        // F10 opens the page and, while it is open, closes it.
        if (HotkeyPressed())
        {
            ToggleFromHotkey();
            return;
        }

        if (screen == null)
        {
            return;
        }

        // The screen is a page of pause, so closing the game's pause screen
        // takes it down too, except when F10 opened it on its own.
        if (!hotkeyOpened && pause != null && !pause.gameObject.activeInHierarchy)
        {
            // CloseScreen sets screen to null, so returning keeps the code below from
            // dereferencing it.
            CloseScreen();
            return;
        }

        if (dirty)
        {
            // The flag is cleared before Invalidate, so a request made during Invalidate is kept
            // for the next frame.
            dirty = false;
            screen.Invalidate();
        }

        screen.Tick();
    }

    /// <summary>
    /// Either input path counts; Keyboard.current is null when the new Input System sees no
    /// keyboard.
    /// </summary>
    private static bool HotkeyPressed()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.f10Key.wasPressedThisFrame)
        {
            return true;
        }

        return legacyInput && Input.GetKeyDown(KeyCode.F10);
    }

    /// <summary>
    /// The three cases: the screen is open and closes; there is no visible pause menu, so one is
    /// opened or a standalone window is built; or the pause menu is visible and the page opens on
    /// it.
    /// </summary>
    private static void ToggleFromHotkey()
    {
        Log($"MOD_MENU_HOTKEY screen={screen != null} pause={pause != null} pauseActive={pause != null && pause.gameObject.activeInHierarchy}");

        if (screen != null)
        {
            CloseScreen();
            return;
        }

        if (pause == null || !pause.gameObject.activeInHierarchy)
        {
            // Prefer the game's own pause screen, so our page appears as a
            // page of it and closing it closes ours too.
            if (OpenPauseMenu())
            {
                // The game's pause screen now owns the page, so closing it closes ours through
                // Poll.
                hotkeyOpened = false;
                OpenScreen();
            }
            else
            {
                OpenStandalone();
            }

            return;
        }

        hotkeyOpened = false;
        OpenScreen();
    }

    // Opens the game's pause screen, so the mod page is part of the same dialog.
    private static bool OpenPauseMenu()
    {
        if (menuButton == null)
        {
            Log("MOD_MENU_HOTKEY_NO_METHOD: no OnMenuButton to open the pause menu with.");
            return false;
        }

        try
        {
            var component = FindPauseInstance();
            if (component == null)
            {
                Log("MOD_MENU_HOTKEY_NO_PAUSE: no PauseUI instance in the loaded scene.");
                return false;
            }

            // OnMenuButton toggles, so it is invoked only when the menu is hidden; calling it
            // while shown would close it. The call goes through the Harmony-patched method, so
            // AfterMenuButton also installs the row.
            if (!component.gameObject.activeSelf)
            {
                _ = menuButton.Invoke(component, Array.Empty<object>());
            }

            pause = component;
            // A menu whose own object is active but whose parent is hidden still gives false,
            // which sends ToggleFromHotkey to the standalone window.
            return pause.gameObject.activeInHierarchy;
        }
        catch (Exception ex)
        {
            Log("MOD_MENU_HOTKEY_FAILED: " + ex);
            return false;
        }
    }

    private static Component? FindPauseInstance()
    {
        if (pauseType == null)
        {
            return null;
        }

        // FindObjectsOfTypeAll also returns inactive objects and prefab assets; the scene check
        // keeps only instances in a loaded scene.
        foreach (var found in Resources.FindObjectsOfTypeAll(pauseType))
        {
            if (found is Component component && component.gameObject.scene.IsValid())
            {
                return component;
            }
        }

        // Logged once per session, since F10 may ask again every press.
        if (!warnedNoPause)
        {
            warnedNoPause = true;
            Log("MOD_MENU_NO_PAUSE_INSTANCE: no Tableflip.PauseUI is loaded yet.");
        }

        return null;
    }

    // No pause screen and nothing to add a page to, so build our own window.
    private static void OpenStandalone()
    {
        var root = FindScreenCanvas();
        if (root == null)
        {
            Log("MOD_MENU_NO_CANVAS: the settings screen needs a canvas and none was active.");
            return;
        }

        try
        {
            screen = ModMenuScreen.Create(root);
            hotkeyOpened = true;
            dirty = false;

            // Open like the pause menu does: time stops and the cursor shows.
            SetGamePaused(true);
            // Set even when SetPause could not be found, since SetGamePaused ignores that case.
            pausedByUs = true;
            // Records whether the cursor was locked or confined; only then does CloseScreen lock
            // and hide it again, always as Locked.
            cursorShown = Cursor.lockState != CursorLockMode.None;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Log($"MOD_MENU_OPENED_HOTKEY canvas={root.name} modules={ModMenuApi.Modules.Count}");
        }
        catch (Exception ex)
        {
            // Clearing both on failure leaves the state closed, so the next F10 tries again.
            screen = null;
            hotkeyOpened = false;
            OpenFailed(ex);
        }
    }

    // The highest-sorted active root canvas, overlay canvases before camera ones.
    private static Transform? FindScreenCanvas()
    {
        Transform? overlay = null;
        Transform? camera = null;
        // Starting at int.MinValue lets any canvas qualify, and >= makes the later canvas win a
        // tie. Example: an overlay at order 0 and a camera canvas at 10 give the overlay, because
        // overlay ?? camera prefers any overlay.
        var overlaySorting = int.MinValue;
        var cameraSorting = int.MinValue;

        foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                if (canvas.sortingOrder >= overlaySorting)
                {
                    overlaySorting = canvas.sortingOrder;
                    overlay = canvas.transform;
                }
            }
            else if (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.sortingOrder >= cameraSorting)
            {
                cameraSorting = canvas.sortingOrder;
                camera = canvas.transform;
            }
        }

        return overlay ?? camera;
    }

    private static void OpenFailed(Exception ex)
    {
        if (log != null)
        {
            log.LogError("MOD_MENU_OPEN_FAILED: " + ex);
        }
    }

    private static void SetGamePaused(bool paused)
    {
        // Tableflip.Fate.SetPause is the game's own pause switch; it is static.
        try
        {
            // The lookup is cached only once it succeeds; when Tableflip.Fate or SetPause is
            // missing it repeats on each call and nothing is paused.
            if (setPause == null)
            {
                var fate = AccessTools.TypeByName("Tableflip.Fate");
                setPause = fate == null ? null : AccessTools.Method(fate, "SetPause", new[] { typeof(bool) });
            }

            if (setPause != null)
            {
                _ = setPause.Invoke(null, new object[] { paused });
            }
        }
        catch (Exception)
        {
        }
    }

    private static void InstallButton(object value)
    {
        if (value is not Component component)
        {
            Log("MOD_MENU_SKIP: pause value was not a component.");
            return;
        }

        var type = component.GetType();
        // optionsButton is read by name from the pause component; its parent is the row list that
        // the new row joins.
        var options = AccessTools.Field(type, "optionsButton")?.GetValue(component) as Button;
        if (options == null || options.transform.parent == null)
        {
            Log("MOD_MENU_SKIP: optionsButton or its parent was not found.");
            return;
        }

        pause = component;

        // A new row is cloned only when there is none yet or the options button now has another
        // parent. Unity's == null is also true for a destroyed row, so a reloaded menu gets a
        // fresh clone.
        if (pauseButton == null || pauseButton.transform.parent != options.transform.parent)
        {
            try
            {
                var clone = Object.Instantiate(options.gameObject, options.transform.parent);
                clone.name = ButtonName;

                // Components whose type is named Localize are destroyed, and the label below is
                // set by hand.
                foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour != null && behaviour.GetType().Name == "Localize")
                    {
                        Object.Destroy(behaviour);
                    }
                }

                var label = clone.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = "Mod Settings";
                }

                var button = clone.GetComponent<Button>();
                if (button == null)
                {
                    // Without a Button the clone is useless, and returning skips the resize and
                    // the navigation chain.
                    Object.Destroy(clone);
                    return;
                }

                button.interactable = true;
                // The clone carries the options button's persistent listeners, which
                // RemoveAllListeners leaves in place, so the clone gets an empty event of its own to
                // keep a click from also opening the options page.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(OpenScreen);
                // Places the row directly below the options button in the layout.
                clone.transform.SetSiblingIndex(options.transform.GetSiblingIndex() + 1);
                pauseButton = button;
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogError("MOD_MENU_CLONE_FAILED: " + ex);
                }

                return;
            }
        }

        // A fifth vertical-layout row grows the panel, and if the container
        // is clipped the new row is simply never visible. One row taller.
        var buttonContainer = options.transform.parent.parent as RectTransform;
        // The container is the options button's grandparent.
        if (buttonContainer != null)
        {
            // The native size is captured once per container, so repeated calls give native plus
            // one row. Example: a native height of 300 is set to 366 every time, never 432.
            if (buttonContainer != pauseContent)
            {
                pauseContent = buttonContainer;
                pauseContentSize = buttonContainer.sizeDelta;
            }

            buttonContainer.sizeDelta = new Vector2(pauseContentSize.x, pauseContentSize.y + PauseRowHeight);
            Log($"MOD_MENU_BUTTON_INSTALLED parent={options.transform.parent.name} rows={options.transform.parent.childCount} native={pauseContentSize} content={buttonContainer.sizeDelta} active={pauseButton!.gameObject.activeSelf}");
        }
        else
        {
            Log("MOD_MENU_SKIP: the button container has no grandparent RectTransform; the new row may be clipped.");
        }

        // Runs on every install, also when the row was reused, so navigation is rebuilt for the
        // current buttons.
        Chain(pauseButton, type, component);
    }

    // Builds one vertical navigation loop from the game's own menu buttons
    // and the added row.
    private static void Chain(Button? added, Type type, Component pauseUi)
    {
        var save = AccessTools.Field(type, "saveQuitButton")?.GetValue(pauseUi) as Button;
        var config = AccessTools.Field(type, "optionsButton")?.GetValue(pauseUi) as Button;
        var resume = AccessTools.Field(type, "resumeButton")?.GetValue(pauseUi) as Button;
        // If any of the four buttons is missing, the navigation stays unchanged.
        if (save == null || config == null || resume == null || added == null)
        {
            return;
        }

        // Indices wrap in both directions. Example: for save (i = 0), up is order[3], resume, and
        // down is config; for resume (i = 3), down is order[0], save.
        var order = new[] { save, config, added, resume };
        for (var i = 0; i < order.Length; i++)
        {
            var navigation = order[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = order[(i + order.Length - 1) % order.Length];
            navigation.selectOnDown = order[(i + 1) % order.Length];
            order[i].navigation = navigation;
        }
    }

    /// <summary>
    /// Used as the row's click listener and by the hotkey; it does nothing while a screen is open
    /// or before any pause component is known.
    /// </summary>
    internal static void OpenScreen()
    {
        if (screen != null || pause == null)
        {
            return;
        }

        // The screen is built on the pause menu's root canvas, so it appears inside the same
        // dialog.
        var root = FindCanvas(pause.transform);
        if (root == null)
        {
            Log("MOD_MENU_NO_PAUSE_CANVAS: no canvas was found for the pause menu.");
            return;
        }

        try
        {
            screen = ModMenuScreen.Create(root);
            dirty = false;
            Log($"MOD_MENU_OPENED canvas={root.name} modules={ModMenuApi.Modules.Count}");
        }
        catch (Exception ex)
        {
            screen = null;
            OpenFailed(ex);
        }
    }

    internal static void CloseScreen()
    {
        // Deactivate and destroy the screen, so nothing of it is left behind.
        if (screen != null)
        {
            // screen is nulled before the destroy so nothing uses it again, and SetActive(false)
            // hides it at once because Object.Destroy waits until the end of the frame.
            var detached = screen;
            screen = null;
            detached.gameObject.SetActive(false);
            Object.Destroy(detached.gameObject);
        }

        // Cleared on every close, so a later open through the pause menu follows the pause screen
        // again.
        hotkeyOpened = false;

        // The hotkey opened nothing of the game's own, so it has to close it too.
        if (pausedByUs)
        {
            pausedByUs = false;
            SetGamePaused(false);
        }

        if (cursorShown)
        {
            cursorShown = false;
            // Only reached when OpenStandalone found the cursor locked or confined before it freed
            // it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // Give the selection back to our row in the pause menu.
        if (pauseButton != null && pauseButton.gameObject.activeInHierarchy && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(pauseButton.gameObject);
        }
    }

    /// <summary>
    /// Checks the start transform itself and then each parent, and returns null when none has a
    /// root canvas.
    /// </summary>
    private static Transform? FindCanvas(Transform start)
    {
        for (var current = start; current != null; current = current.parent)
        {
            var canvas = current.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas)
            {
                return current;
            }
        }

        return null;
    }

    private void OnDestroy()
    {
        Log("MOD_MENU_PLUGIN_OBJECT_DESTROYED (screen and patches continue)");
    }
}
