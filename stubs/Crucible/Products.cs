// Replacement for the maker's framework ZalraRia.Cyribex.Crucible: products, capabilities, logging, step-aside reports, headless check.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MultiplayerPolicy { HostOptional }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version protocolVersion, Version schemaVersion,
            MultiplayerPolicy multiplayer, string group)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Product id is blank.", nameof(id));
            Id = id; Name = name; Version = version; ProtocolVersion = protocolVersion; SchemaVersion = schemaVersion;
            Multiplayer = multiplayer; Group = group;
        }
        public string Id { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version ProtocolVersion { get; }
        public Version SchemaVersion { get; }
        public MultiplayerPolicy Multiplayer { get; }
        public string Group { get; }
    }

    public sealed class UiDescriptor
    {
        public UiDescriptor(string title, string brand, string glyph) { Title = title; Brand = brand; Glyph = glyph; }
        public string Title { get; }
        public string Brand { get; }
        public string Glyph { get; }
    }

    public sealed class ProductRegistration
    {
        private static readonly Dictionary<string, ProductRegistration> products = new Dictionary<string, ProductRegistration>();
        private readonly List<UiDescriptor> uis = new List<UiDescriptor>();
        private ProductRegistration(ProductMetadata metadata) => Metadata = metadata;
        public ProductMetadata Metadata { get; }
        public string Id => Metadata.Id;
        public IReadOnlyList<UiDescriptor> Uis => uis;
        internal bool Current => products.TryGetValue(Id, out var live) && live == this;

        // A product registers once per load; registering the same id again supersedes the old registration
        // and drops everything it owned (capabilities, operations).
        public static ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (products.TryGetValue(metadata.Id, out var old)) Plugin.Services.Drop(old);
            var registration = new ProductRegistration(metadata);
            products[metadata.Id] = registration;
            Shared.Log.LogInfo($"Product {metadata.Id} {metadata.Version} registered.");
            return registration;
        }

        public void AddUi(UiDescriptor ui) => uis.Add(ui ?? throw new ArgumentNullException(nameof(ui)));

        public void AddCapability<T>(string id, Version version, T provider)
        {
            if (!Current) throw new InvalidOperationException($"Product {Id} is no longer registered.");
            Plugin.Services.Capabilities.Add(new CapabilityProvider(id, version, Id, provider));
        }
    }

    public sealed class CapabilityProvider
    {
        internal CapabilityProvider(string id, Version version, string owner, object provider)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Capability id is blank.", nameof(id));
            Id = id; Version = version ?? throw new ArgumentNullException(nameof(version)); Owner = owner;
            Provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }
        public string Id { get; }
        public Version Version { get; }
        public string Owner { get; }
        public object Provider { get; }
    }

    public sealed class CapabilityRegistry
    {
        private readonly List<CapabilityProvider> providers = new List<CapabilityProvider>();
        internal void Add(CapabilityProvider provider) => providers.Add(provider);
        internal void Drop(string owner) => providers.RemoveAll(p => p.Owner == owner);

        public IReadOnlyList<CapabilityProvider> Providers(string id) => providers.Where(p => p.Id == id).ToList();

        // Same major version, at least the requested minor; the highest such version wins.
        public bool TryResolve<T>(string id, Version version, out T provider)
        {
            var match = providers.Where(p => p.Id == id && p.Provider is T && p.Version.Major == version.Major && p.Version >= version)
                .OrderByDescending(p => p.Version).FirstOrDefault();
            provider = match != null ? (T)match.Provider : default;
            return match != null;
        }
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
        public string Guid { get; }
        public string Name { get; }
    }

    public static class CyribexStepAside
    {
        private static readonly HashSet<string> reported = new HashSet<string>();
        public static void ReportModule(string productId, string moduleId, SourceMod source, string productKey)
        {
            if (!reported.Add(productId + "/" + moduleId)) return;
            Shared.Log.LogInfo($"{productKey}: module {moduleId} of {productId} steps aside for {source?.Name} ({source?.Guid}).");
        }
    }

    public sealed class CyribexLog
    {
        private readonly ManualLogSource logger;
        private CyribexLog(ManualLogSource logger) => this.logger = logger;
        // The plug-in's log source already carries its name.
        public static CyribexLog For(ManualLogSource logger, string name) =>
            new CyribexLog(logger ?? throw new ArgumentNullException(nameof(logger)));
        public void Info(string message) => logger.LogInfo(message);
        public void Error(object error) => logger.LogError(error);
    }

    public static class CyribexHeadless
    {
        public static bool AllowsUi => !(ZNet.instance != null && ZNet.instance.IsDedicated());
    }

    internal static class Shared
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Cyribex");
    }
}
