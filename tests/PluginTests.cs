/*
 * Loads the plug-in as the example does, then checks it through the pause screen and the F10 key.
 * It checks the Harmony patches and the ready line, where the Mod Settings row goes and how it
 * takes part in menu navigation, and which canvas hosts the page. It also checks how the page
 * closes and what time scale, cursor and input blocking look like while it is open and after it
 * closes. Page() returning null is how the tests see that the page has been destroyed.
 */
using System.IO;
using System.Linq;
using Cleverous.Prodigy.Input;
using HarmonyLib;
using PrisaDex.ModMenu;
using PrisaDex.ModMenu.Example;
using Tableflip;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The plug-in as the example loads it, on the game's stand-in.
public sealed class PluginTests : GameTest
{
    private static PauseUI Pause()
    {
        // FindObjectsOfTypeAll also finds inactive objects, so the pause screen is found while it
        // is hidden, and Single fails if there is more than one.
        return Resources.FindObjectsOfTypeAll<PauseUI>().Single();
    }

    private static Transform Page()
    {
        return Resources.FindObjectsOfTypeAll<ModMenuScreen>().SingleOrDefault()?.transform;
    }

    private static string Selected()
    {
        // Reads the label under the currently selected UI object, which is how navigation steps
        // are checked.
        return EventSystem.current.currentSelectedGameObject.GetComponentInChildren<TMP_Text>().text;
    }

    [Fact]
    public void LoadingPatchesThePauseScreenAndTheInputTickAndSaysItIsReady()
    {
        // The one registered module is the example's.
        Assert.Contains(ModMenuPlugin.Name + " ready: 1 module(s) registered.", Play.LoadLog);
        // The prefix on OnMenuButton must be owned by the plug-in's Guid; the other patches are
        // only checked to exist.
        Assert.Contains(ModMenuPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PauseUI), "OnMenuButton")).Prefixes.Select(p => p.owner));
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PauseUI), "Awake")).Postfixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(InputBroker), "ManagedTick")).Postfixes);
    }

    [Fact]
    public void ThePauseScreenGetsOneModSettingsRowBelowOptionsInItsNavigationLoop()
    {
        GameScene.LoadPause();
        Play.Do("menu", "menu", "menu", "wait 1");
        Transform options = Play.Find("Options").transform;
        GameObject row = Play.Find("Mod Settings");
        // The row sits directly after Options among its siblings.
        Assert.Equal(options.GetSiblingIndex() + 1, row.transform.GetSiblingIndex());
        Assert.Null(row.GetComponentInChildren<Localize>(true));
        Assert.Equal(330f, ((RectTransform)options.parent.parent).sizeDelta.y);

        // Moving down from Resume goes through the new row and wraps back to Resume.
        Assert.Equal("Resume", Selected());
        var down = new[] { "Save & Quit", "Options", "Mod Settings", "Resume" };
        foreach (string next in down)
        {
            UIInput.Move(false);
            Assert.Equal(next, Selected());
        }

        // The upward order is the downward one reversed: from Resume it goes Mod Settings,
        // Options, Save & Quit, then back to Resume.
        foreach (string next in down.Reverse().Skip(1).Append("Resume"))
        {
            UIInput.Move(true);
            Assert.Equal(next, Selected());
        }
    }

    [Fact]
    public void TheRowOpensThePageOnThePauseCanvasWhichTheMenuButtonOrHidingThePauseScreenCloses()
    {
        GameScene.LoadPause();
        // Console output is captured while the row is clicked, to show that the game's own Options
        // page handler did not run.
        TextWriter console = System.Console.Out;
        var printed = new StringWriter();
        System.Console.SetOut(printed);
        Play.Do("menu", "click Mod Settings");
        System.Console.SetOut(console);
        Assert.DoesNotContain("[game] Options page", printed.ToString());
        Assert.Equal("Canvas", Page().parent.name);
        Assert.True(ModMenuApi.IsInputBlocked);

        // The menu button closes only the page and leaves the pause screen showing.
        Play.Do("menu");
        Assert.Null(Page());
        Assert.False(ModMenuApi.IsInputBlocked);
        Assert.True(Pause().gameObject.activeSelf);

        Play.Do("click Mod Settings");
        // Hiding the pause screen closes the page by the next frame.
        Pause().gameObject.SetActive(false);
        Engine.RunFrame();
        Assert.Null(Page());
    }

    [Fact]
    public void F10OpensThePauseScreenWithThePageAndClosesThePageAgain()
    {
        GameScene.LoadPause();
        Play.Do("f10");
        Assert.True(Pause().gameObject.activeSelf);
        Assert.Equal("Canvas", Page().parent.name);
        Assert.Equal(0f, Time.timeScale);

        // A second F10 closes the page but leaves the pause screen open.
        Play.Do("f10");
        Assert.Null(Page());
        Assert.True(Pause().gameObject.activeSelf);
    }

    [Fact]
    public void F10WithoutAPauseScreenOpensAStandaloneWindowOnTheTopOverlayCanvas()
    {
        GameScene.LoadPlay();
        // A new Canvas defaults to screen-space overlay. The camera-space canvas has a higher
        // sorting order, yet the window still goes on the overlay canvas "Top".
        var top = new GameObject("Top", typeof(RectTransform), typeof(Canvas));
        top.GetComponent<Canvas>().sortingOrder = 5;
        var camera = new GameObject("Camera canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        camera.renderMode = RenderMode.ScreenSpaceCamera;
        camera.sortingOrder = 50;

        Play.Do("f10");
        Assert.Equal("Top", Page().parent.name);
        // While the window is open, time is stopped, the cursor is free and visible, and input is
        // blocked.
        Assert.Equal((0f, CursorLockMode.None, true, true), (Time.timeScale, Cursor.lockState, Cursor.visible, ModMenuApi.IsInputBlocked));

        Play.Do("f10");
        Assert.Null(Page());
        // Closing the window gives back time scale 1, a locked and hidden cursor, and unblocked
        // input.
        Assert.Equal((1f, CursorLockMode.Locked, false, false), (Time.timeScale, Cursor.lockState, Cursor.visible, ModMenuApi.IsInputBlocked));
        // The added canvases are destroyed so that later tests do not find them.
        Object.Destroy(top);
        Object.Destroy(camera.gameObject);
    }
}
