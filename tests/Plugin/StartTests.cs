/*
 * Checks that a loaded plug-in shows no map panel until the large map opens, then one under the
 * large map root with its title texts and four buttons in order.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Wayfarer.Tests;

public sealed class StartTests : PluginHost
{
    [Fact]
    public void LoadedPluginShowsTheMapPanelWhenTheLargeMapOpensInAWorld()
    {
        World();
        Load();
        Frames();
        // Loading and a frame alone must not show it.
        Assert.Null(Find<RectTransform>("WayfarerPanel"));

        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Frames();

        var panel = Find<RectTransform>("WayfarerPanel");
        Assert.NotNull(panel);
        Assert.True(panel.IsChildOf(Minimap.instance.m_largeRoot.transform));
        var texts = panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
        Assert.Contains("Wayfarer", texts);
        Assert.Contains("Cyribex", texts);
        Assert.Equal(new[] { "Bed", "Stones", "Map", "Advanced" }, panel.GetComponentsInChildren<Button>().Select(b => b.name));
    }
}
