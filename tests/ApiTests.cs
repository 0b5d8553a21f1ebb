/*
 * Checks the ModMenuApi rules as a mod meets them: what registration accepts or refuses, and how
 * slider, choice, colour and track values are snapped, clamped, wrapped and shown. Each test
 * registers its modules through the Module helper and then calls the returned ModModule the way a
 * mod would. Modules are only disposed in the last test, so each test that takes the default id
 * relies on GameTest to clear the registry between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PrisaDex.ModMenu;
using UnityEngine;
using Xunit;

// The ModMenuApi rules, through the public API as a mod calls it.
public sealed class ApiTests : GameTest
{
    /// <summary>
    /// Gives the default id "test.mod" unless told otherwise, so a second call with the same id in
    /// one test would throw as a duplicate.
    /// </summary>
    private static ModModule Module(string id = "test.mod")
    {
        return ModMenuApi.RegisterModule(id, "Test");
    }

    [Fact]
    public void ModuleIdsAreCheckedAndCappedAtSixtyFour()
    {
        // Null, empty and blank ids are refused, as are ids with a '|' and ids of 97 characters;
        // the next registration shows 96 characters is still accepted.
        foreach (string bad in new[] { null, "", "  ", "a|b", new string('m', 97) })
        {
            Assert.Throws<ArgumentException>(() => ModMenuApi.RegisterModule(bad, "Bad"));
        }

        // A blank display name falls back to the id.
        ModModule first = ModMenuApi.RegisterModule(new string('m', 96), " ");
        Assert.Equal(first.Id, first.Name);
        Assert.Throws<InvalidOperationException>(() => ModMenuApi.RegisterModule(first.Id, "Again"));
        // Together with the first module, these 63 make the 64 the cap allows.
        for (int i = 1; i < 64; i++)
        {
            Module("test." + i);
        }

        // The cap is checked before duplicates.
        Exception full = Assert.Throws<InvalidOperationException>(() => ModMenuApi.RegisterModule(first.Id, "Again"));
        Assert.Contains("64", full.Message);
    }

    [Fact]
    public void OptionsNeedAnIdALabelAndTheirDelegatesAndAreCappedAtTwoHundredFiftySix()
    {
        ModModule module = Module();
        bool value = false;
        // Option ids follow the same rules as module ids, for every kind of option.
        foreach (string bad in new[] { null, " ", "a|b", new string('o', 97) })
        {
            Assert.Throws<ArgumentException>(() => module.RegisterToggle(bad, "Label", () => value, v => value = v));
            Assert.Throws<ArgumentException>(() => module.RegisterNote(bad, "Text"));
        }

        Assert.Throws<ArgumentException>(() => module.RegisterToggle("t", " ", () => value, v => value = v));
        Assert.Throws<ArgumentException>(() => module.RegisterToggle("t", "Label", null, v => value = v));
        Assert.Throws<ArgumentException>(() => module.RegisterChoice("c", "Label", () => 0, v => { }, new string[0]));
        Assert.Throws<ArgumentException>(() => module.RegisterAction("a", "Label", null));
        Assert.Throws<ArgumentException>(() => module.RegisterNote("n", " "));
        Assert.Throws<ArgumentException>(() => module.RegisterPreview("p", "Label", null));
        // The track is refused because the argument after its setter is null; the track test below
        // passes a delegate in that slot.
        Assert.Throws<ArgumentException>(() => module.RegisterTrack("k", "Label", () => true, v => { }, null, null, null, null, null, null, null, 0f, 1f, 1f));
        // A remove action can only be attached to a track id that is already registered.
        Assert.Throws<ArgumentException>(() => module.RegisterTrackRemoveAction("missing", () => { }));

        // Ids are shared by every kind of option.
        module.RegisterNote("shared", "A note");
        Assert.Throws<ArgumentException>(() => module.RegisterToggle("shared", "Label", () => value, v => value = v));
        // With "shared", these 255 notes fill the 256 slots, so the next note hits the cap, which
        // is checked before its duplicate id, just as for modules.
        for (int i = 1; i < 256; i++)
        {
            module.RegisterNote("n" + i, "Note");
        }

        Assert.Throws<InvalidOperationException>(() => module.RegisterNote("shared", "One too many"));
    }

    [Fact]
    public void SlidersSnapThenClampAndShowTheirStepsPrecision()
    {
        ModModule module = Module();
        float value = 0.9f;
        ModSlider slider = module.RegisterSlider("s", "Slider", () => value, v => value = v, 0f, 1f, 0.3f);
        // Nudging 0.9 by one 0.3 step gives 1.2, which is on the grid and is then clamped to 1.
        // Clamping first would snap 1.0 down to 0.9. The one decimal in the text comes from the
        // step 0.3.
        slider.Nudge(1);
        Assert.Equal(1f, value);
        Assert.Equal("1.0", slider.Text);

        // Steps count from Min.
        ModSlider offset = module.RegisterSlider("o", "Offset", () => value, v => value = v, 0.5f, 2f, 0.25f);
        // (1.3 - 0.5) / 0.25 = 3.2 rounds to 3 steps, so the value becomes 0.5 + 0.75 = 1.25.
        offset.SetValue(1.3f);
        Assert.Equal(1.25f, value);

        // A reversed range is swapped to 10..20. Seeking 0.37 of it gives 13.7, which snaps to 14
        // with step 1 and shows no decimals.
        ModSlider swapped = module.RegisterSlider("w", "Swapped", () => value, v => value = v, 20f, 10f, 1f);
        Assert.Equal(10f, swapped.Min);
        Assert.Equal(20f, swapped.Max);
        swapped.Seek(0.37f);
        Assert.Equal(14f, value);
        Assert.Equal("14", swapped.Text);

        // Even with a zero step, 0.123 is stored as 0.12 and shown with two decimals.
        ModSlider flat = module.RegisterSlider("z", "Zero step", () => value, v => value = v, 0f, 1f, 0f);
        flat.SetValue(0.123f);
        Assert.Equal(0.12f, value, 4);
        Assert.Equal("0.12", flat.Text);

        // The custom numeric format "0'%'" quotes the percent sign, so 42 shows as "42%" and is
        // not scaled by 100.
        ModSlider formatted = module.RegisterSlider("f", "Formatted", () => value, v => value = v, 0f, 100f, 1f, null, "0'%'");
        formatted.SetValue(42f);
        Assert.Equal("42%", formatted.Text);
    }

    [Fact]
    public void ChoicesClampTheirIndexAndCycleWrapsBothWays()
    {
        ModModule module = Module();
        int index = 7;
        // The getter returns 7 when there are only three options, so both the text and the default
        // read at registration clamp to the last index, 2.
        ModChoice choice = module.RegisterChoice("c", "Choice", () => index, v => index = v, new[] { "A", "B", "C" });
        Assert.Equal("C", choice.Text);
        index = 0;
        // Cycling wraps: back from 0 lands on 2, and forward from 2 lands on 0.
        choice.Cycle(-1);
        Assert.Equal(2, index);
        choice.Cycle(1);
        Assert.Equal(0, index);
        choice.SetIndex(9);
        Assert.Equal(2, index);

        // The default read at registration was clamped to the last option.
        index = 0;
        module.ResetDefaults();
        Assert.Equal(2, index);
    }

    [Fact]
    public void ColoursParseHexAndRoundChannelsToBytes()
    {
        ModModule module = Module();
        Color value = new Color(1f, 0f, 0.2f);
        ModColor colour = module.RegisterColor("c", "Colour", () => value, v => value = v);
        // Channels are rounded to bytes: blue 0.2 × 255 = 51 = 0x33.
        Assert.Equal("#FF0033", colour.Hex);

        // Three-digit hex doubles each digit, and the '#', the case and any surrounding spaces do
        // not matter. The value is set back to white after each case, so each parse is checked
        // from the same start.
        foreach (string text in new[] { "#abc", "abc", " #AABBCC ", "aabbcc" })
        {
            Assert.True(colour.SetHex(text));
            Assert.Equal("#AABBCC", colour.Hex);
            value = Color.white;
        }

        // A failed parse returns false and leaves the colour at white.
        foreach (string text in new[] { "", "nope", "#12345", "#ggg" })
        {
            Assert.False(colour.SetHex(text));
            Assert.Equal("#FFFFFF", colour.Hex);
        }

        // 0.5 × 255 = 127.5 rounds to 128 (0x80). Green 2 is clamped to 1, and alpha 0.25 × 255 =
        // 63.75 rounds to 64. Alpha is not part of Hex.
        colour.SetChannel(0, 0.5f);
        Assert.Equal(128f / 255f, value.r, 5);
        colour.SetChannel(1, 2f);
        Assert.Equal(1f, value.g);
        colour.SetChannel(3, 0.25f);
        Assert.Equal(64f / 255f, value.a, 5);
        Assert.Equal("#80FFFF", colour.Hex);
    }

    [Fact]
    public void TracksClampAndSnapTheirLoopAndDefaultToEnabled()
    {
        ModModule module = Module();
        float loop = 4f;
        bool enabled = false;
        // The arguments 10, 2 and 3 make a loop range of 2..10 with step 3. As with sliders, steps
        // count from Min and are clamped after snapping.
        ModTrack track = module.RegisterTrack("t", "Track", () => throw new InvalidOperationException(), v => enabled = v, () => { },
            null, null, null, null, () => loop, v => loop = v, 10f, 2f, 3f);
        // Seeking to the end gives 2 + 3 × 3 = 11, which is clamped to 10. Nudging down from 10
        // gives 7, and (7 - 2) / 3 = 1.67 rounds to 2 steps, which is 8.
        track.SeekLoop(1f);
        Assert.Equal(10f, loop);
        track.NudgeLoop(-1);
        Assert.Equal(8f, loop);
        // A loop value outside the range set by the mod is clamped for display too, so 40 shows as
        // the maximum, "10s".
        loop = 40f;
        Assert.Equal(1f, track.LoopNormalized);
        Assert.Equal("10s", track.LoopText);

        // An enable getter that throws gives an enabled default; a toggle's gives off.
        bool toggled = true;
        module.RegisterToggle("g", "Toggle", () => throw new InvalidOperationException(), v => toggled = v);
        module.ResetDefaults();
        Assert.True(enabled);
        Assert.False(toggled);
    }

    [Fact]
    public void ResetCategoryResetsOnlyItsOptionsAndResetDefaultsTheWholeModule()
    {
        ModModule module = Module();
        bool general = false;
        bool sound = false;
        var calls = new List<string>();
        module.RegisterToggle("g", "General", () => general, v => general = v);
        // The sound toggle is given the "Sound" category. The general toggle has none, and a later
        // ResetCategory("General") shows that it lands in "General".
        module.RegisterToggle("s", "Sound", () => sound, v => sound = v, "Sound");
        module.SetResetCallback(() => calls.Add("module"));
        // This hook throws on every call, so each category reset also shows that the exception
        // does not stop the reset or reach the caller.
        module.SetCategoryResetCallback(category => { calls.Add(category); throw new InvalidOperationException(); });
        general = sound = true;

        module.ResetCategory("Sound");
        Assert.False(sound);
        Assert.True(general);
        module.ResetCategory("General");
        Assert.False(general);
        // ResetCategory calls only the category hook, never the module reset hook.
        Assert.Equal(new[] { "Sound", "General" }, calls);

        // A throwing hook is swallowed, and the menu still refreshes.
        FieldInfo dirty = typeof(ModMenuPlugin).GetField("dirty", BindingFlags.NonPublic | BindingFlags.Static);
        dirty.SetValue(null, false);
        general = sound = true;
        module.SetResetCallback(() => { calls.Add("module"); throw new InvalidOperationException(); });
        module.ResetDefaults();
        Assert.False(general || sound);
        Assert.Equal("module", calls.Last());
        // The count of 3 shows that ResetDefaults calls the module hook but not the category hook.
        Assert.Equal(3, calls.Count);
        Assert.True((bool)dirty.GetValue(null));
    }

    [Fact]
    public void DisposeTurnsHeldOptionsIntoNoOpsAndFreesTheId()
    {
        ModModule module = Module();
        bool value = true;
        ModToggle toggle = module.RegisterToggle("t", "Toggle", () => value, v => value = v);
        module.Dispose();
        // A second Dispose must not throw.
        module.Dispose();

        // After disposal the setter is no longer called, and Value reads false without calling the
        // getter, which would return true.
        toggle.SetValue(false);
        Assert.True(value);
        Assert.False(toggle.Value);
        Assert.DoesNotContain(module, ModMenuApi.Registered);
        Assert.Throws<ObjectDisposedException>(() => module.RegisterNote("n", "Note"));
        // Disposal frees the id, so the same id registers again as a new module.
        Assert.NotSame(module, Module());
    }
}
