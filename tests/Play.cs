using System;
using System.IO;
using System.Linq;
using PrisaDex.ModMenu;
using PrisaDex.ModMenu.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The engine, the plug-in's state and Harmony's patches are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the game as the example does: the plug-in loaded once for the run, with one module
// registered before it, and commands given as a player gives them.
internal static class Play
{
    internal static readonly string LoadLog;

    static Play()
    {
        ModModule early = ModMenuApi.RegisterModule("test.early", "Early");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Host.LoadPlugin();
        Console.SetOut(console);
        early.Dispose();
        LoadLog = log.ToString();
    }

    internal static void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Host.Run(command);
        }
    }

    // What the player sees: the visible UI as the example prints it.
    internal static string Screen => Host.Show();

    // The row that holds the label.
    internal static GameObject Row(string label)
    {
        return Resources.FindObjectsOfTypeAll<TMP_Text>().Last(t => t.text == label && t.gameObject.activeInHierarchy).transform.parent.gameObject;
    }

    internal static GameObject Find(string caption, string row = null)
    {
        Item item = Host.Find(caption, null, row == null ? null : Row(row));
        Assert.NotNull(item);
        return item.Target;
    }

    internal static void Click(string caption, string row = null)
    {
        UIInput.Click(Find(caption, row));
        Engine.RunFrame();
    }

    // Presses, drags and lets go at a fraction of the row's rail.
    internal static void Drag(string row, float fraction)
    {
        UIInput.Drag(Host.Items(Row(row)).First(i => i.Draggable).Target, fraction);
        Engine.RunFrame();
    }

    internal static bool Shows(string row, string text)
    {
        return Row(row).GetComponentsInChildren<TMP_Text>().Any(t => t.text == text);
    }
}

public abstract class GameTest : IDisposable
{
    protected GameTest()
    {
        Assert.NotNull(Play.LoadLog);
    }

    public void Dispose()
    {
        ModMenuPlugin.CloseScreen();
        foreach (ModModule module in ModMenuApi.Registered.ToArray())
        {
            module.Dispose();
        }

        Engine.RunFrame();
    }
}
