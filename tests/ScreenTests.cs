/*
 * Drives the mod settings screen the way a player would and checks both the rendered text and the
 * values written back. Each test registers a module and its controls through ModMenuApi, binding
 * each control to a local variable through getter and setter lambdas. It then opens the menu with
 * Open and acts through Play (clicks, drags, keys, typing and scrolling). Assertions on those
 * locals show what the screen wrote. Engine.RunFrame is called after changes made outside the
 * screen, so the open menu re-reads them before Play.Screen is checked.
 */
using System.Linq;
using PrisaDex.ModMenu;
using PrisaDex.ModMenu.Example;
using Tableflip;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The settings screen as the plug-in opens it: F10 on the game's pause scene, then clicks, drags and
// keys as a player gives them.
public sealed class ScreenTests : GameTest
{
    /// <summary>
    /// Registers under the caption "Mod", which is the caption Open("Mod") clicks to reach the
    /// module's page.
    /// </summary>
    private static ModModule Mod()
    {
        return ModMenuApi.RegisterModule("test.mod", "Mod");
    }

    /// <summary>
    /// The pause scene must be loaded before F10 opens the menu. A null module leaves the screen on
    /// the module list.
    /// </summary>
    private static void Open(string module = null)
    {
        GameScene.LoadPause();
        Play.Do("f10");
        if (module != null)
        {
            Play.Click(module);
        }
    }

    [Fact]
    public void ModuleListShowsLiveModulesWithOptionsSortedByName()
    {
        // The menu is opened before anything is registered, so the later assertions show the list
        // being rebuilt while it is open.
        Open();
        Assert.Contains("No mod settings are registered yet.", Play.Screen);

        bool value = false;
        ModModule alpha = ModMenuApi.RegisterModule("test.a", "alpha");
        alpha.RegisterToggle("t", "Toggle", () => value, v => value = v);
        alpha.RegisterNote("n", "A note");
        ModMenuApi.RegisterModule("test.z", "Zeta").RegisterNote("n", "A note");
        ModMenuApi.RegisterModule("test.e", "Empty");
        ModModule gone = ModMenuApi.RegisterModule("test.g", "Gone");
        gone.RegisterNote("n", "A note");
        gone.Dispose();
        Engine.RunFrame();

        string screen = Play.Screen;
        // Zeta comes before alpha, which matches an ordinal comparison where uppercase sorts
        // first. Zeta holds the selection. alpha counts its toggle and its note as 2 settings.
        Assert.Matches(@"\] Zeta  <selected>\n  1 setting\n\[\d+\] alpha\n  2 settings\n", screen);
        // A module with no options is hidden, and so is one disposed after registering options.
        Assert.DoesNotContain("Empty", screen);
        Assert.DoesNotContain("Gone", screen);
    }

    [Fact]
    public void ClickingAModuleOpensItsPageAndBackOrEscapeLeavesIt()
    {
        Mod().RegisterNote("n", "A note");
        Open("Mod");
        Assert.Contains("Mod  /  1 setting", Play.Screen);
        Play.Click("Back");
        Assert.Contains("Choose a mod to adjust.", Play.Screen);

        Play.Click("Mod");
        // Esc only steps back from the module page to the list, so input stays blocked. The
        // gamepad "east" press then closes the whole menu.
        Play.Do("esc");
        Assert.Contains("Choose a mod to adjust.", Play.Screen);
        Assert.True(ModMenuApi.IsInputBlocked);
        Play.Do("east");
        Assert.False(ModMenuApi.IsInputBlocked);
        Assert.DoesNotContain("MOD SETTINGS", Play.Screen);
    }

    [Fact]
    public void CategoriesKeepTheirOrderAndDefaultsResetsOnlyItsOwn()
    {
        bool hints = false;
        int mode = 0;
        bool loud = false;
        float volume = 0.5f;
        ModModule module = Mod();
        module.RegisterToggle("hints", "Hints", () => hints, v => hints = v);
        module.RegisterChoice("mode", "Mode", () => mode, v => mode = v, new[] { "A", "B", "C" }, "Play");
        module.RegisterSlider("volume", "Volume", () => volume, v => volume = v, 0f, 1f, 0.05f, "Sound");
        module.RegisterToggle("loud", "Loud", () => loud, v => loud = v, "Play");
        Open("Mod");
        string screen = Play.Screen;
        // General holds controls registered without a category and comes first. Play and Sound
        // follow in the order their first control was registered, even though loud joins Play
        // last.
        Assert.True(screen.IndexOf("General") < screen.IndexOf("Play") && screen.IndexOf("Play") < screen.IndexOf("Sound"));

        hints = loud = true;
        mode = 2;
        volume = 1f;
        // Only the Play category resets: mode returns to 0 and loud to false, the values they held
        // when registered. Hints and volume keep their changes.
        Play.Click("Defaults", "Play");
        Assert.Equal((true, 0, false, 1f), (hints, mode, loud, volume));
    }

    [Fact]
    public void ControlsChangeTheirValuesAndShowTheModsOwnChanges()
    {
        bool hints = false;
        int mode = 0;
        float volume = 0.5f;
        int runs = 0;
        ModModule module = Mod();
        module.RegisterToggle("hints", "Hints", () => hints, v => hints = v);
        module.RegisterChoice("mode", "Mode", () => mode, v => mode = v, new[] { "A", "B", "C" });
        module.RegisterSlider("volume", "Volume", () => volume, v => volume = v, 0f, 1f, 0.05f);
        module.RegisterAction("run", "Say hello", () => runs++);
        module.RegisterWideAction("wide", "Replay", () => runs += 10);
        Open("Mod");

        Play.Click("Off", "Hints");
        Assert.True(hints);
        Play.Find("On", "Hints");
        // The choice wraps around: 0 goes to 1 with ">", back to 0 with "<", then to 2 ("C").
        Play.Click(">", "Mode");
        Play.Click("<", "Mode");
        Play.Click("<", "Mode");
        Assert.Equal(2, mode);
        Assert.True(Play.Shows("Mode", "C"));
        Play.Click("<", "Volume");
        // One "<" step of 0.05 takes the volume from 0.5 to 0.45.
        Assert.Equal(0.45f, volume, 4);
        Play.Drag("Volume", 0.25f);
        Assert.Equal(0.25f, volume, 4);
        Play.Click("Run", "Say hello");
        Play.Click("Replay");
        Assert.Equal(11, runs);

        // Changing the variable directly and running a frame shows that the toggle re-reads its
        // getter.
        hints = false;
        Engine.RunFrame();
        Play.Find("Off", "Hints");

        // A gamepad presses Volume's "<" twice: the rebuild keeps the arrow selected.
        Play.Do("down", "down", "down", "down", "submit", "submit");
        // Two further 0.05 steps down from the dragged 0.25 leave 0.15.
        Assert.Equal(0.15f, volume, 4);
    }

    [Fact]
    public void TheHexFieldTakesTypedAndPastedCodesAndTheChannelsHaveSliders()
    {
        Color tint = new Color(1f, 0f, 0.2f);
        ModModule module = Mod();
        module.RegisterColor("tint", "Tint", () => tint, v => tint = v);
        Open("Mod");

        // The field is found by its shown code: 0.2 × 255 = 51 = 0x33, so the label reads #FF0033.
        // The short form #abc expands to #AABBCC.
        Play.Click("#FF0033");
        Play.Do("type #abc", "enter");
        Assert.Equal(new Color(0xaa / 255f, 0xbb / 255f, 0xcc / 255f), tint);
        Assert.Contains("Colour set to #AABBCC.", Play.Screen);

        Play.Do("wait 0.3");
        // The field label follows the current colour, so the click target is now #AABBCC.
        Play.Click("#AABBCC");
        // Esc abandons the typed code, and the module page stays open instead of going back to the
        // list.
        Play.Do("type #123", "esc");
        Assert.Contains("Colour unchanged.", Play.Screen);
        Assert.Contains("Mod  /  1 setting", Play.Screen);

        Play.Do("wait 0.3");
        Play.Click("#AABBCC");
        // A two-digit code is neither the short nor the long form, so it is rejected and reported.
        Play.Do("type #12", "enter");
        Assert.Contains("Not a colour code: #12.", Play.Screen);

        Play.Do("wait 0.3");
        Play.Click("#AABBCC");
        // A pasted code applies at once, without a leading # and without Enter.
        Play.Do("paste 00ff00");
        Assert.Equal(new Color(0f, 1f, 0f), tint);
        Play.Click("Copy");
        Assert.Equal("#00FF00", GUIUtility.systemCopyBuffer);

        Play.Drag("Red", 1f);
        Play.Click("<", "Green");
        Play.Drag("Blue", 0.25f);
        // Red dragged to 1 gives 255, Green's "<" drops it from 255 to 250, and Blue at 0.25 gives
        // 63.75, rounded to 64. The label becomes #FFFA40.
        Assert.Equal(new Color(1f, 250f / 255f, 64f / 255f), tint);
        Assert.True(Play.Shows("Green", "250"));

        // Opening a second field cancels the first, so one Enter sets only the second colour.
        Color shade = Color.white;
        module.RegisterColor("shade", "Shade", () => shade, v => shade = v);
        Play.Do("wait 0.3");
        Play.Click("#FFFA40");
        Play.Click("#FFFFFF");
        // Only the Shade field is still open, so #123 lands in shade and tint keeps #FFFA40.
        Play.Do("type #123", "enter");
        Assert.Equal((new Color(1f, 250f / 255f, 64f / 255f), new Color(0x11 / 255f, 0x22 / 255f, 0x33 / 255f)), (tint, shade));
    }

    [Fact]
    public void TrackRowsPlayStopRemoveEnableLoopAndSelect()
    {
        bool on = true;
        bool playing = false;
        bool selected = false;
        float loop = 4f;
        int removed = 0;
        ModModule module = Mod();
        // The loop runs from 2 to 10 with step 3. The expected values fit snapping to 2 + 3k: 4 +
        // 3 = 7 rounds to 8, and 8 − 3 = 5. A drag to 0.9 gives 9.2, which rounds to 8, while a
        // full drag reaches the maximum of 10.
        module.RegisterTrack("a", "Alpha track", () => on, v => on = v, () => playing = true, () => playing = false, () => playing,
            () => selected, v => selected = v, () => loop, v => loop = v, 2f, 10f, 3f);
        module.RegisterTrackRemoveAction("a", () => removed++);
        module.RegisterTrack("b", "Beta track", () => true, v => { }, () => { }, null, null, null, null, null, null, 0f, 1f, 1f);
        Open("Mod");
        // Only Alpha has a remove action, so exactly one Cross button exists.
        Assert.Single(Host.Items(), i => i.Caption == "Cross");

        Play.Click("Triangle", "Alpha track");
        Assert.True(playing);
        Play.Click("Square", "Alpha track");
        Assert.False(playing);
        Play.Find("Triangle", "Alpha track");
        Play.Click("Cross", "Alpha track");
        Assert.Equal(1, removed);
        // An enabled track's toggle is captioned "Check (On)". After the click it reads "Check".
        Play.Click("Check (On)", "Alpha track");
        Assert.False(on);
        Play.Find("Check", "Alpha track");

        Play.Click(">", "Alpha track");
        Assert.Equal(8f, loop);
        Play.Click("<", "Alpha track");
        Assert.Equal(5f, loop);
        Play.Drag("Alpha track", 0.9f);
        Assert.Equal(8f, loop);
        Play.Drag("Alpha track", 1f);
        Assert.Equal(10f, loop);
        Assert.True(Play.Shows("Alpha track", "10s"));

        // Clicking the row's name selects the track and paints the row in the header colour.
        Play.Click("Alpha track");
        Assert.True(selected);
        Assert.Equal(ModMenuTheme.Header, Play.Row("Alpha track").GetComponent<Image>().color);
    }

    [Fact]
    public void PreviewsShowTheirTextureOrAPlaceholderAndTheWheelScrollsWithinTheEnds()
    {
        var picture = new Texture2D(4, 4);
        bool value = false;
        ModModule module = Mod();
        module.RegisterPreview("p", "Picture", () => picture);
        module.RegisterPreview("q", "Missing", () => null);
        for (int i = 0; i < 20; i++)
        {
            module.RegisterToggle("t" + i, "Toggle " + i, () => value, v => value = v);
        }

        Open("Mod");
        Assert.Contains("Preview unavailable", Play.Screen);
        // The Missing preview shows placeholder text, so the only active RawImage carries the
        // picture texture.
        Assert.Same(picture, Resources.FindObjectsOfTypeAll<RawImage>().Single(r => r.gameObject.activeInHierarchy).texture);

        RectTransform content = Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "Content" && r.gameObject.activeInHierarchy);
        // The furthest scroll is the content height minus the viewport height.
        float end = content.rect.height - ((RectTransform)content.parent).rect.height;
        Play.Do("scroll -1");
        // One notch down moves the content by 26.1. Scrolling up past the top clamps at 0, and
        // thirty notches down clamp at end.
        Assert.Equal(26.1f, content.anchoredPosition.y, 3);
        Play.Do("scroll 5");
        Assert.Equal(0f, content.anchoredPosition.y);
        for (int i = 0; i < 10; i++)
        {
            Play.Do("scroll -3");
        }

        Assert.Equal(end, content.anchoredPosition.y, 3);
        // After the scroll, the last toggle is listed and the first is not, so Play.Screen reports
        // only the rows in view.
        Assert.Contains("Toggle 19", Play.Screen);
        Assert.DoesNotContain("Toggle 0\n", Play.Screen);
    }
}
