// Stand-in for BoneLib's BoneMenu: pages of elements that a host shows and presses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Element
{
    public string Name;
    public Color Color;
    // A toggle's value, null for other elements.
    public bool? Value;
    // The page a link opens, null for other elements.
    public Page Link;
    internal Action Pressed;

    // A function runs its action, a toggle flips and calls back, a link opens its page.
    public void Press() => Pressed();
}

public class Page
{
    public static Page Root { get; } = new("Root");

    public string Name;
    public readonly List<Element> Elements = new();

    public Page(string name) => Name = name;

    public int ElementCount => Elements.Count;

    public Page CreatePage(string name, Color color)
    {
        var page = new Page(name);
        Elements.Add(new() { Name = name, Color = color, Link = page, Pressed = () => Menu.OpenPage(page) });
        return page;
    }

    public void CreateFunction(string name, Color color, Action action) =>
        Elements.Add(new() { Name = name, Color = color, Pressed = action });

    public void CreateBool(string name, Color color, bool value, Action<bool> callback)
    {
        var toggle = new Element { Name = name, Color = color, Value = value };
        toggle.Pressed = () => callback((bool)(toggle.Value = !toggle.Value));
        Elements.Add(toggle);
    }

    public void RemoveAll() => Elements.Clear();

    public void RemovePage(Page page) => Elements.RemoveAll(e => e.Link == page);
}

public static class Menu
{
    public static Page CurrentPage { get; private set; }
    public static Action<Page> OnPageOpened;

    public static void OpenPage(Page page)
    {
        CurrentPage = page;
        OnPageOpened?.Invoke(page);
    }
}
