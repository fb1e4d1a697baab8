using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wayfarer.Tests;

/// <summary>
/// Builds a stand-in world with a local player, loads the plug-in as the mod loader does (Awake,
/// then Start) and runs frames; everything is torn down after each test.
/// </summary>
public abstract class PluginHost : IDisposable
{
    protected readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "wayfarer-tests-" + Guid.NewGuid().ToString("N"));
    protected Player LocalPlayer;
    protected Plugin Plugin;

    protected PluginHost()
    {
        Host.Reset(); MessageHud.Lines.Clear();
        Paths.ConfigPath = ConfigDirectory; Directory.CreateDirectory(ConfigDirectory);
    }

    protected string ConfigFile => Path.Combine(ConfigDirectory, Plugin.Guid + ".cfg");

    /// <summary>A world with the local player standing on the ground at height 32.</summary>
    protected Player World(long worldId = 42)
    {
        GameHost.World(worldId);
        Physics.GroundHeight = 32f;
        return LocalPlayer = GameHost.LocalPlayer("Viking", 1, new Vector3(10f, 32f, 10f));
    }

    /// <summary>
    /// Loads the plug-in beside the UI helper it depends on; an optional config text is written
    /// first, as a saved file would be.
    /// </summary>
    protected Plugin Load(string config = null)
    {
        if (config != null) File.WriteAllText(ConfigFile, config);
        Chainloader.Register("com.jotunn.jotunn", "Jotunn", "2.30.0");
        Plugin = (Plugin)Chainloader.Load(typeof(Plugin)).Single();
        return Plugin;
    }

    protected static void Frames(int count = 1) { for (int i = 0; i < count; i++) Host.RunFrame(); }

    protected static void Press(KeyCode key) { Input.Press(key); Host.RunFrame(); }

    /// <summary>The active component of this type on an object with this name.</summary>
    protected static T Find<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.gameObject.activeInHierarchy && c.name == name);

    public void Dispose()
    {
        Host.Reset();
        try { Directory.Delete(ConfigDirectory, true); } catch (IOException) { }
    }
}
