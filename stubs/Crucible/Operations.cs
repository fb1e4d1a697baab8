// Replacement for the maker's framework ZalraRia.Cyribex.Crucible: session snapshot, operation registry and the local request client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public static class Plugin
    {
        private static readonly ConditionalWeakTable<ZNet, object> netNumbers = new ConditionalWeakTable<ZNet, object>();
        private static int nextNet;
        private static long lastWorld, generation;
        private static string lastSession = "";

        public static ServiceRegistry Services { get; } = new ServiceRegistry();
        public static RequestClient RequestClient { get; } = new RequestClient();

        // Read fresh each time; the generation moves on whenever the world or the session differs from the last read.
        public static SessionSnapshot Session
        {
            get
            {
                ZNet net = ZNet.instance;
                bool live = net != null;
                long world = live ? net.GetWorldUID() : 0;
                string session = live ? net.GetUID().ToString(CultureInfo.InvariantCulture) + "@" +
                    netNumbers.GetValue(net, _ => Interlocked.Increment(ref nextNet)) : "";
                if (world != lastWorld || session != lastSession) { lastWorld = world; lastSession = session; generation++; }
                bool server = live && net.IsServer();
                bool ready = live && world != 0 && (server || ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected);
                return new SessionSnapshot(ready, world, session, generation, server);
            }
        }
    }

    public sealed class SessionSnapshot
    {
        public SessionSnapshot(bool authorityReady, long worldId, string sessionId, long generation, bool isAdmin)
        { AuthorityReady = authorityReady; WorldId = worldId; SessionId = sessionId; Generation = generation; IsAdmin = isAdmin; }
        public bool AuthorityReady { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        public long Generation { get; }
        public bool IsAdmin { get; }
    }

    public sealed class ServiceRegistry
    {
        public OperationRegistry Operations { get; } = new OperationRegistry();
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        internal void Drop(ProductRegistration owner) { Operations.Drop(owner); Capabilities.Drop(owner.Id); }
    }

    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string id, Version version)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Operation id is blank.", nameof(id));
            Id = id; Version = version ?? throw new ArgumentNullException(nameof(version));
        }
        public string Id { get; }
        public Version Version { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    public sealed class AuthorityContext
    {
        public AuthorityContext(string actorId, string senderId, bool isLocal, SessionSnapshot session)
        { ActorId = actorId; SenderId = senderId; IsLocal = isLocal; Session = session; }
        public string ActorId { get; }
        public string SenderId { get; }
        public bool IsLocal { get; }
        public SessionSnapshot Session { get; }
    }

    public sealed class OperationExecution<T>
    {
        private OperationExecution(bool succeeded, T reply, string code) { Succeeded = succeeded; Reply = reply; Code = code; }
        public bool Succeeded { get; }
        public T Reply { get; }
        public string Code { get; }
        public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(true, reply, null);
        public static OperationExecution<T> Rejected(string code) => new OperationExecution<T>(false, default, code);
    }

    public enum OperationState { Complete, Rejected, Unavailable, Failed }

    public sealed class OperationResult<T>
    {
        public OperationResult(OperationState state, T reply, string code) { State = state; Reply = reply; Code = code; }
        public OperationState State { get; }
        public T Reply { get; }
        public string Code { get; }
    }

    public sealed class OperationRegistry
    {
        internal abstract class Entry
        {
            internal ProductRegistration Owner; internal OperationDescriptor Descriptor;
            internal abstract (OperationState State, string Code, byte[] Reply) Serve(AuthorityContext context, byte[] request);
        }
        internal sealed class Entry<TRequest, TReply> : Entry
        {
            internal IOperationCodec<TRequest, TReply> Codec;
            internal Func<AuthorityContext, TRequest, OperationExecution<TReply>> Handler;

            // The authority's work for any sender: decode the request, run the handler, encode its reply.
            internal override (OperationState State, string Code, byte[] Reply) Serve(AuthorityContext context, byte[] request)
            {
                TRequest decoded;
                try { decoded = Codec.DecodeRequest(request); }
                catch (Exception error) { Shared.Log.LogWarning($"{Descriptor.Id}: bad request: {error.Message}"); return (OperationState.Failed, "bad-request", null); }
                OperationExecution<TReply> execution;
                try { execution = Handler(context, decoded); }
                catch (Exception error) { Shared.Log.LogError($"{Descriptor.Id}: handler failed: {error}"); return (OperationState.Failed, "handler-error", null); }
                if (execution == null) return (OperationState.Failed, "no-execution", null);
                if (!execution.Succeeded) return (OperationState.Rejected, execution.Code, null);
                try { return (OperationState.Complete, null, Codec.EncodeReply(execution.Reply)); }
                catch (Exception error) { Shared.Log.LogWarning($"{Descriptor.Id}: bad reply: {error.Message}"); return (OperationState.Failed, "bad-reply", null); }
            }
        }
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler)
        {
            if (owner == null || descriptor == null || codec == null || handler == null) throw new ArgumentNullException();
            if (!owner.Current) throw new InvalidOperationException($"Product {owner.Id} is no longer registered.");
            if (entries.ContainsKey(descriptor.Id)) throw new InvalidOperationException($"Operation {descriptor.Id} is already registered.");
            var entry = new Entry<TRequest, TReply> { Owner = owner, Descriptor = descriptor, Codec = codec, Handler = handler };
            entries.Add(descriptor.Id, entry);
            return new Unregister(() => { if (entries.TryGetValue(descriptor.Id, out var live) && live == entry) entries.Remove(descriptor.Id); });
        }

        internal bool TryGet(string id, out Entry entry) => entries.TryGetValue(id ?? "", out entry);

        internal void Drop(ProductRegistration owner)
        {
            foreach (var pair in new List<KeyValuePair<string, Entry>>(entries)) if (pair.Value.Owner == owner) entries.Remove(pair.Key);
        }

        private sealed class Unregister : IDisposable
        {
            private Action action;
            internal Unregister(Action action) => this.action = action;
            public void Dispose() { action?.Invoke(); action = null; }
        }
    }

    // No network exists here: the authority (single player or host) serves its own requests in-process, and a
    // connected peer's requests as they arrive on its connection; both go through the codec both ways as a remote
    // call would. A client has no server to ask, so its requests stay unavailable.
    public sealed class RequestClient
    {
        public const string RequestMethod = "Cyribex.Request", ReplyMethod = "Cyribex.Reply";

        static RequestClient() => ZRpc.Register(RequestMethod, (rpc, p) => Serve(rpc, (string)p[0], (string)p[1], (byte[])p[2]));

        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operationId, TRequest request,
            CancellationToken cancellation = default)
        {
            if (cancellation.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancellation);
            var result = Invoke<TRequest, TReply>(operationId, request);
            if (cancellation.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancellation);
            return Task.FromResult(result);
        }

        private static OperationResult<TReply> Invoke<TRequest, TReply>(string operationId, TRequest request)
        {
            OperationResult<TReply> Fail(OperationState state, string code) => new OperationResult<TReply>(state, default, code);
            ZNet net = ZNet.instance;
            var session = Plugin.Session;
            if (net == null || !net.IsServer() || !session.AuthorityReady) return Fail(OperationState.Unavailable, "no-authority");
            if (!Plugin.Services.Operations.TryGet(operationId, out var found)) return Fail(OperationState.Unavailable, "unknown-operation");
            if (!(found is OperationRegistry.Entry<TRequest, TReply> entry)) return Fail(OperationState.Failed, "type-mismatch");
            byte[] bytes;
            try { bytes = entry.Codec.EncodeRequest(request); }
            catch (Exception error) { Shared.Log.LogWarning($"{operationId}: bad request: {error.Message}"); return Fail(OperationState.Failed, "bad-request"); }
            Player player = Player.m_localPlayer;
            string actor = player != null ? player.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "";
            var (state, code, reply) = entry.Serve(new AuthorityContext(actor, net.GetUID().ToString(CultureInfo.InvariantCulture), true, session), bytes);
            if (state != OperationState.Complete) return Fail(state, code);
            try { return new OperationResult<TReply>(OperationState.Complete, entry.Codec.DecodeReply(reply), null); }
            catch (Exception error) { Shared.Log.LogWarning($"{operationId}: bad reply: {error.Message}"); return Fail(OperationState.Failed, "bad-reply"); }
        }

        // A peer's request: its connection names the sender, its game names the player it acts for. The answer goes
        // back on the same connection as (operation, state, code, reply bytes).
        private static void Serve(ZRpc rpc, string operationId, string actorId, byte[] request)
        {
            ZNet net = ZNet.instance;
            var session = Plugin.Session;
            ZNetPeer peer = net != null ? net.GetPeer(rpc) : null;
            (OperationState State, string Code, byte[] Reply) answer =
                net == null || !net.IsServer() || !session.AuthorityReady || peer == null ? (OperationState.Unavailable, "no-authority", null)
                : !Plugin.Services.Operations.TryGet(operationId, out var entry) ? (OperationState.Unavailable, "unknown-operation", null)
                : entry.Serve(new AuthorityContext(actorId, peer.m_uid.ToString(CultureInfo.InvariantCulture), false, session), request);
            rpc.Invoke(ReplyMethod, operationId, answer.State, answer.Code, answer.Reply);
        }
    }
}
