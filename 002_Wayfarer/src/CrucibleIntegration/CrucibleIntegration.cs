/*
 * Connects Wayfarer to the Crucible framework. It binds server switches and per-destination travel
 * cheat settings, builds a teleport policy from their current values, and registers navigation
 * capabilities, UI and translations. It also sends teleport authorize and complete requests
 * through the framework's request client. SessionIntegration supplies the operation names, a
 * process-local clock and strict binary framing, which TeleportCodec and CompletionCodec use. A
 * grant's expiry is sent as seconds remaining, so each side rebases it on its own clock.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;
using System.Reflection;
using System.Text;
using ZalraRia.Cyribex.Crucible;
using System.Threading;
using System.Threading.Tasks;

namespace Wayfarer.CrucibleIntegration;

public sealed class CrucibleServices : IDisposable
{
    /// <summary>
    /// Read from the product metadata's Id, so mischief decisions and step-aside reports carry the
    /// same product id.
    /// </summary>
    private static readonly string ProductId = Wayfarer.Core.CyribexIntegration.Metadata().Id;
    private readonly ProductRegistration registration;
    private CyribexTranslations localization;
    private readonly CyribexLog log;
    private TeleportAuthorityAdapter authority;
    private ConfigEntry<bool> allowTeleport, allowBed, stones, map, boat, grave, player;
    private readonly Wayfarer.Core.PerFrame<bool> travelCheats;
    public SessionSnapshot Session => ZalraRia.Cyribex.Crucible.Plugin.Session;
    /// <summary>
    /// Rebuilt from the current config values on every read. The last argument lists the categories
    /// players may use, which is separate from each category's own switch.
    /// </summary>
    public Wayfarer.Core.TeleportPolicy EffectivePolicy =>
        new(allowTeleport.Value, allowBed.Value, stones.Value, map.Value, boat.Value, grave.Value, player.Value,
            PlayerCategories());

    /// <summary>
    /// Adds categories in a fixed order (stones, map, boat, grave, player) for each entry where
    /// CyribexMischief.PlayersMay is true. Bed and the master switch have no entry here, and the
    /// list is empty when none qualify.
    /// </summary>
    private IReadOnlyCollection<Wayfarer.Core.Category> PlayerCategories()
    {
        var categories = new List<Wayfarer.Core.Category>();
        if (CyribexMischief.PlayersMay(stones)) categories.Add(Wayfarer.Core.Category.Stones);
        if (CyribexMischief.PlayersMay(map)) categories.Add(Wayfarer.Core.Category.Map);
        if (CyribexMischief.PlayersMay(boat)) categories.Add(Wayfarer.Core.Category.Boat);
        if (CyribexMischief.PlayersMay(grave)) categories.Add(Wayfarer.Core.Category.Grave);
        if (CyribexMischief.PlayersMay(player)) categories.Add(Wayfarer.Core.Category.Player);
        return categories;
    }

    public bool TravelCheats => travelCheats.Value;
    /// <summary>
    /// Seconds since SessionIntegration's stopwatch started in this process. The value only has
    /// meaning locally, which is why grants carry remaining time instead of this value.
    /// </summary>
    public double MonotonicTime => SessionIntegration.Now;
    public CrucibleServices(ProductRegistration registration, BepInPlugin metadata, ConfigFile config,
        ManualLogSource logger, Func<Wayfarer.Core.NavigationSnapshot> navigation)
    {
        this.registration = registration;
        travelCheats = new(() => UnityEngine.Time.frameCount, () => CyribexMischief.Decide(ProductId,
            MischiefCategory.Cheats).Allowed);
        log = CyribexLog.For(logger, "Wayfarer");
        // All registration and allocation happens inside the try. A failure part way through
        // disposes whatever was already created and then rethrows the original exception.
        try
        {
            allowTeleport = Bind(config, "Server", "AllowTeleport", true,
            "Master switch for every Wayfarer destination on this server.", ConfigScope.Server);
            allowBed = Bind(config, "Server", "AllowBed", true,
            "Allow Bed teleport for every player.", ConfigScope.Server);
            stones = CyribexConfig.BindCheat(config, "Cheats", "TeleportToStones", false,
            "Travel cheat: teleport to discovered Sacrificial Stones. Admins only on a server unless the admin lets players use it.",
            MischiefCategory.Cheats);
            map = CyribexConfig.BindCheat(config, "Cheats", "TeleportAnywhere", false,
            "Travel cheat: teleport to any clicked map point. Admins only on a server unless the admin lets players use it.",
            MischiefCategory.Cheats);
            boat = CyribexConfig.BindCheat(config, "Cheats", "TeleportToBoat", false,
            "Travel cheat: teleport to a seen boat. Admins only on a server unless the admin lets players use it.",
            MischiefCategory.Cheats);
            grave = CyribexConfig.BindCheat(config, "Cheats", "TeleportToGrave", false,
            "Travel cheat: teleport to your own grave. Admins only on a server unless the admin lets players use it.",
            MischiefCategory.Cheats);
            player = CyribexConfig.BindCheat(config, "Cheats", "TeleportToPlayer", false,
            "Travel cheat: teleport to a player who shares their map position. Admins only on a server unless the admin lets players use it.",
            MischiefCategory.Cheats);
            // The policy goes in as a delegate rather than a value, so the authority can evaluate
            // EffectivePolicy again with current settings instead of keeping a copy taken here.
            authority = new(registration, () => EffectivePolicy);
            // UI and translations are registered only when CyribexHeadless.AllowsUi. Otherwise
            // localization stays null, and Text and Update fall back accordingly.
            if (CyribexHeadless.AllowsUi) registration.AddUi(Wayfarer.Core.CyribexIntegration.Ui());
            var provider = new Wayfarer.Core.NavigationProvider(navigation);
            // One provider instance is registered under both capability names at version 1.0, so
            // either name reaches the same navigation delegate.
            registration.AddCapability<Wayfarer.Core.IWayfarerNavigation>("cyribex.navigation",
                new Version(1, 0), provider);
            registration.AddCapability<Wayfarer.Core.IWayfarerNavigation>("cyribex.mischief",
                new Version(1, 0), provider);
            if (CyribexHeadless.AllowsUi)
                localization = CyribexTranslations.Register(metadata,
                new ProductTranslations("wayfarer", EmbeddedCatalog()), logger: logger);
        }
        catch { Dispose(); throw; }
    }

    public ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
        ConfigDescription description) => CyribexConfig.Bind(config, section, key, defaultValue, description);

    public ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
        string description, ConfigScope scope) =>
        CyribexConfig.Bind(config, section, key, defaultValue, description, scope);

    /// <summary>
    /// Sends the request through the request client under the Authorize operation name and returns
    /// the grant wrapped in an OperationResult. CompleteAsync follows the same path under Complete.
    /// </summary>
    public Task<OperationResult<Wayfarer.Core.TeleportGrant>> AuthorizeAsync(Wayfarer.Core.TeleportRequest request,
        CancellationToken cancellation) => ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<Wayfarer.Core.TeleportRequest, Wayfarer.Core.TeleportGrant>(
            SessionIntegration.Authorize, request, cancellation);

    public Task<OperationResult<bool>> CompleteAsync(Wayfarer.Core.TeleportCompletion completion,
        CancellationToken cancellation) => ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<Wayfarer.Core.TeleportCompletion, bool>(
            SessionIntegration.Complete, completion, cancellation);

    /// <summary>
    /// Builds a language-to-JSON map from resources named Wayfarer.localization.{language}.json.
    /// Languages without a resource are skipped, so the map may be empty. Keys compare
    /// case-insensitively, and each stream and reader is disposed after it is read.
    /// </summary>
    private static IReadOnlyDictionary<string, string> EmbeddedCatalog()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(CrucibleServices).Assembly;
        foreach (var language in CyribexLanguages.Supported)
        using (var stream = assembly.GetManifestResourceStream($"Wayfarer.localization.{language}.json"))
        if (stream != null)
        using (var reader = new StreamReader(stream))
        result.Add(language, reader.ReadToEnd());
        return result;
    }

    /// <summary>
    /// Returns the key itself when no translations were registered or the lookup yields null.
    /// </summary>
    public string Text(string key, string language) => localization?.Translations.Text(key, language) ?? key;

    public void Update() => localization?.Update();

    public void ReportStepAside(string moduleId, string sourceGuid, string sourceName)
    {
        CyribexStepAside.ReportModule(ProductId, moduleId, new SourceMod(sourceGuid, sourceName), "wayfarer");
    }

    public void Info(string message) => log.Info(message);

    public void Error(object error) => log.Error(error);

    /// <summary>
    /// Both fields are set to null after disposal, so a second call does nothing. Either field may
    /// already be null when a failed constructor calls this.
    /// </summary>
    public void Dispose()
    {
        authority?.Dispose();
        localization?.Dispose();
        authority = null;
        localization = null;
    }
}

/// <summary>
/// The stopwatch starts at type initialization and gives a monotonic seconds clock that is local to
/// this process.
/// </summary>
internal static class SessionIntegration
{
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    internal const string Authorize = "cyribex.wayfarer.teleport.authorize";
    internal const string Complete = "cyribex.wayfarer.teleport.complete";

    internal static double Now => clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Runs the callback over strict UTF-8, with no BOM and invalid characters throwing. Flush must
    /// come before the length check so buffered bytes are counted; output over 16384 bytes throws
    /// InvalidDataException instead of being returned.
    /// </summary>
    internal static byte[] Write(Action<BinaryWriter> write)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
            {
                write(writer);
                writer.Flush();
                if (stream.Length > 16384) throw new InvalidDataException();
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Mirror of Write. It rejects input over 16384 bytes up front and requires the callback to
    /// consume every byte, so trailing data throws rather than being partly accepted. Truncated
    /// data fails inside the reader.
    /// </summary>
    internal static T Read<T>(byte[] bytes, Func<BinaryReader, T> read)
    {
        if (bytes.Length > 16384) throw new InvalidDataException();
        using (var stream = new MemoryStream(bytes, false))
        using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
        {
            var value = read(reader);
            if (stream.Position != stream.Length) throw new InvalidDataException();
            return value;
        }
    }

    /// <summary>
    /// Accepts a length-prefixed string only if it is non-blank, at most 128 characters long and
    /// free of NUL, CR and LF. Every string field in both codecs passes through here, so blank ids
    /// cannot be decoded even though Write encodes them.
    /// </summary>
    internal static string Text(BinaryReader reader)
    {
        var value = reader.ReadString();
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128
            || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new InvalidDataException();
        return value;
    }
}

/// <summary>
/// EncodeRequest and DecodeRequest must use the same field order: request id, category as int,
/// destination id, X, Y, Z, then the last-known flag. Any mismatch shifts every later field, and
/// Read's full-consumption check usually turns it into InvalidDataException.
/// </summary>
internal sealed class TeleportCodec : IOperationCodec<Wayfarer.Core.TeleportRequest, Wayfarer.Core.TeleportGrant>
{
    public byte[] EncodeRequest(Wayfarer.Core.TeleportRequest r) => SessionIntegration.Write(w =>
    {
        w.Write(r.RequestId); w.Write((int)r.Category); w.Write(r.DestinationId);
        w.Write(r.X); w.Write(r.Y); w.Write(r.Z); w.Write(r.IsLastKnown);
    });

    public Wayfarer.Core.TeleportRequest DecodeRequest(byte[] bytes) => SessionIntegration.Read(bytes, r =>
        new Wayfarer.Core.TeleportRequest(SessionIntegration.Text(r), (Wayfarer.Core.Category)r.ReadInt32(), SessionIntegration.Text(r),
            r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadBoolean()));

    public byte[] EncodeReply(Wayfarer.Core.TeleportGrant g) => SessionIntegration.Write(w =>
    {
        w.Write(g.ActorId); w.Write(g.WorldId); w.Write(g.SessionId); w.Write(g.RequestId);
        w.Write(g.GrantId); w.Write((int)g.Category); w.Write(g.DestinationId);
        w.Write(g.X); w.Write(g.Y); w.Write(g.Z);
        // Now differs per process, so expiry is sent as remaining seconds clamped to 0..10. For
        // example, ExpiresAt 105.0 with sender Now 100.0 writes 5.0. A grant 30 s away writes
        // 10.0, and an expired one writes 0.0.
        w.Write(Math.Max(0.0, Math.Min(10.0,
            g.ExpiresAt - SessionIntegration.Now)));
    });

    public Wayfarer.Core.TeleportGrant DecodeReply(byte[] bytes) => SessionIntegration.Read(bytes, r =>
    {
        var actor = SessionIntegration.Text(r);
        var world = r.ReadInt64();
        var session = SessionIntegration.Text(r);
        var request = SessionIntegration.Text(r);
        var grant = SessionIntegration.Text(r);
        var category = (Wayfarer.Core.Category)r.ReadInt32();
        var destination = SessionIntegration.Text(r);
        var x = r.ReadSingle();
        var y = r.ReadSingle();
        var z = r.ReadSingle();
        var remaining = r.ReadDouble();
        if (double.IsNaN(remaining) || double.IsInfinity(remaining)
            || remaining < 0 || remaining > 10.0) throw new InvalidDataException();
        // Rebases the expiry on the receiver's clock. With 5.0 remaining and local Now 3.2,
        // ExpiresAt becomes 8.2.
        return new Wayfarer.Core.TeleportGrant(actor, world, session, request, grant, category, destination,
            x, y, z, SessionIntegration.Now + remaining);
    });
}

internal sealed class CompletionCodec : IOperationCodec<Wayfarer.Core.TeleportCompletion, bool>
{
    public byte[] EncodeRequest(Wayfarer.Core.TeleportCompletion c) => SessionIntegration.Write(w =>
    {
        w.Write(c.RequestId); w.Write(c.GrantId); w.Write(c.Accepted);
    });

    public Wayfarer.Core.TeleportCompletion DecodeRequest(byte[] bytes) => SessionIntegration.Read(bytes, r =>
        new Wayfarer.Core.TeleportCompletion(SessionIntegration.Text(r), SessionIntegration.Text(r), r.ReadBoolean()));

    public byte[] EncodeReply(bool value) => new[] { value ? (byte)1 : (byte)0 };

    public bool DecodeReply(byte[] bytes)
    {
        // Any length other than one byte, or a byte value above 1, is rejected rather than read as
        // true.
        if (bytes.Length != 1 || bytes[0] > 1) throw new InvalidDataException();
        return bytes[0] == 1;
    }
}
