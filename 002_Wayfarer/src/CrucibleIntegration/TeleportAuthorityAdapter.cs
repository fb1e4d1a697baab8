/*
 * Authorizes and completes teleport requests by registering two versioned operations whose
 * handlers gather facts about the requesting actor and the destination, check them against the
 * current policy, and record issued grants in a shared ledger. Authorize first runs an early check
 * with an invalid target, so that actor-level refusals are returned before any destination lookup.
 * It then evaluates again with the real target facts and, on success, issues a grant and starts a
 * two-second per-actor throttle. Both handlers call Reset first, which clears the ledger and
 * throttle whenever the session generation changes. Dispose releases both registrations and clears
 * that shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using Wayfarer.Core;

namespace Wayfarer.CrucibleIntegration;

/// <summary>
/// Native Wayfarer teleportation authority. It registers the authorization and
/// completion operations and applies the negotiated Wayfarer policy to native
/// actor and destination facts before a grant is issued.
/// </summary>
internal sealed class TeleportAuthorityAdapter : IDisposable
{
    /// <summary>
    /// The policy is read through the delegate on every call, so each authorization sees the policy
    /// current at that moment.
    /// </summary>
    private readonly Func<TeleportPolicy> policy;
    private readonly IDisposable authorization;
    private readonly IDisposable completion;
    private readonly TeleportGrantLedger ledger = new();
    /// <summary>
    /// Maps an actor id to the SessionIntegration.Now value before which that actor is not clear;
    /// it is written only when a grant is issued.
    /// </summary>
    private readonly Dictionary<string, double> nextAuthorization = new();
    /// <summary>
    /// The first Reset compares this against the session generation; on a mismatch it clears the
    /// ledger and throttle and records the new generation.
    /// </summary>
    private long generation = -1;

    internal TeleportAuthorityAdapter(
        ProductRegistration owner,
        Func<TeleportPolicy> policy)
    {
        this.policy = policy;
        authorization = ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register(
            owner,
            new OperationDescriptor("cyribex.wayfarer.teleport.authorize",
                                     new Version(1, 0)),
            new TeleportCodec(),
            Authorize);
        // If the second registration throws, the first is disposed before rethrowing, so the
        // authority is never left with only one operation registered.
        try
        {
            completion = ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register(
                owner,
                new OperationDescriptor("cyribex.wayfarer.teleport.complete",
                                         new Version(1, 0)),
                new CompletionCodec(),
                Complete);
        }
        catch
        {
            authorization.Dispose();
            throw;
        }
    }

    private void Reset()
    {
        // Within the same generation, grants and throttles are kept; a new session discards
        // everything recorded under the old one.
        if (generation == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation) return;
        generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        ledger.Reset();
        nextAuthorization.Clear();
    }

    /// <summary>
    /// Returns null when the actor id is not an integer, there is no network instance, or the
    /// requester cannot be tied to the actor's own player record.
    /// </summary>
    private TeleportActorFacts? Actor(AuthorityContext context)
    {
        if (!long.TryParse(
                context.ActorId, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long id)) return null;
        ZNet? net = ZNet.instance;
        if (net == null) return null;
        Player? player = Player.GetPlayer(id);
        ZDO? record = null;
        bool permitted;
        if (context.IsLocal)
        {
            // The local path decides permission from the integration's own metadata id, while the
            // remote path asks about the sending peer's connection.
            permitted = CyribexMischief.Decide(
                CyribexIntegration.Metadata().Id,
                MischiefCategory.PeerMobility).Allowed;
            if (player == null || player != Player.m_localPlayer) return null;
            ZNetView? view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return null;
            record = view.GetZDO();
        }
        else
        {
            // The sender must be a ready, connected peer whose uid, written in invariant culture,
            // equals the context's sender id.
            ZNetPeer? sender = net.GetPeers().FirstOrDefault(p =>
                p.m_uid.ToString(CultureInfo.InvariantCulture) == context.SenderId &&
                p.IsReady() && p.m_rpc.IsConnected());
            if (sender is null) return null;
            record = ZDOMan.instance?.GetZDO(sender.m_characterID);
            // The record must be owned by the sender and carry the claimed player id, so a peer
            // cannot claim another player's actor id.
            if (record is null || record.GetOwner() != sender.m_uid ||
                record.GetLong(ZDOVars.s_playerID, 0L) != id) return null;
            permitted = CyribexMischief.DecideForPeer(
                sender.m_rpc,
                MischiefCategory.PeerMobility).Allowed;
        }
        if (record is null) return null;
        // A remote record with neither a health nor a max-health value reads health as 0 and so
        // counts as not alive.
        bool alive = context.IsLocal && player != null
            ? !player.IsDead() && player.GetHealth() > 0f
            : !record.GetBool(ZDOVars.s_dead, false) &&
              record.GetFloat(ZDOVars.s_health,
                              record.GetFloat(ZDOVars.s_maxHealth, 0f)) > 0f;
        // Example: a grant at Now = 100 stores 102, so a request at 101.5 is not clear and one at
        // 102 is.
        bool clear = !nextAuthorization.TryGetValue(
                         context.ActorId, out double next) ||
                     SessionIntegration.Now >= next;
        if (context.IsLocal)
        {
            // The cooldown field is read by reflection; if the field is not found, the cooldown is
            // 0 and local requests are never clear.
            float cooldown = (float?)typeof(Player).GetField(
                "m_teleportCooldown",
                BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(player)
                ?? 0f;
            clear &= cooldown >= 2f;
        }
        // The teleporting flag can be true only for a local actor with a player object.
        return new TeleportActorFacts(
            context.ActorId, context.Session.WorldId,
            context.Session.SessionId, permitted, true, alive,
            context.IsLocal && player != null && player.IsTeleporting(),
            clear);
    }

    private OperationExecution<TeleportGrant> Authorize(
        AuthorityContext context,
        TeleportRequest request)
    {
        // Resetting before lookup ensures that grants and throttles from an earlier session are
        // never consulted.
        Reset();
        TeleportActorFacts? actor = Actor(context);
        if (actor is null) return OperationExecution<TeleportGrant>.Rejected("unavailable");
        TeleportPolicy current = policy();
        // The invalid target lets actor-level codes short-circuit; other codes from this pass are
        // ignored, and the real target is checked next.
        AuthorizationDecision early = TeleportAuthorization.Evaluate(
            current, actor, request, new TeleportTargetFacts(false, 0f, 0f, 0f));
        if (TeleportRefusals.Is(early.Code) || early.Code is "dead" or "busy")
            return OperationExecution<TeleportGrant>.Rejected(early.Code);
        TeleportTargetFacts target = Target(context, request);
        AuthorizationDecision decision = TeleportAuthorization.Evaluate(
            current, actor, request, target);
        if (!decision.Allowed) return OperationExecution<TeleportGrant>.Rejected(decision.Code);
        // The ledger may decline to issue a grant, which is reported as busy without setting the
        // throttle.
        TeleportGrant? grant = ledger.Issue(
            actor, request, decision, SessionIntegration.Now);
        if (grant is null) return OperationExecution<TeleportGrant>.Rejected("busy");
        // This starts the two-second throttle that Actor checks through nextAuthorization.
        nextAuthorization[actor.ActorId] = SessionIntegration.Now + 2d;
        return OperationExecution<TeleportGrant>.Success(grant);
    }

    private OperationExecution<bool> Complete(
        AuthorityContext context,
        TeleportCompletion request)
    {
        Reset();
        // Completion builds fixed actor facts, with permission false and liveness and clearance
        // true, and reports the ledger's answer as a successful result even when that answer is
        // false.
        var actor = new TeleportActorFacts(
            context.ActorId, context.Session.WorldId, context.Session.SessionId,
            false, true, true, false, true);
        return OperationExecution<bool>.Success(
            ledger.Complete(actor, request.RequestId, request.GrantId));
    }

    /// <summary>
    /// Validity comes only from LandingPolicy; the coordinates are passed through unchanged.
    /// </summary>
    private static TeleportTargetFacts Facts(Vector3 position) => new(
        LandingPolicy.IsValid(position.x, position.y, position.z),
        position.x, position.y, position.z);

    private static TeleportTargetFacts Invalid() => new(false, 0f, 0f, 0f);

    private static TeleportTargetFacts Target(
        AuthorityContext context,
        TeleportRequest request)
    {
        string id = request.DestinationId;
        var position = new Vector3(request.X, request.Y, request.Z);
        // For map and bed, the requester's coordinates are used once the id matches; only landing
        // validity is checked.
        if (request.Category == Category.Map)
        {
            if (id != "map") return Invalid();
            return Facts(position);
        }
        if (request.Category == Category.Bed)
        {
            if (id != "bed") return Invalid();
            return Facts(position);
        }
        // A grave request with any other id falls through to the grave: branch below.
        if (request.Category == Category.Grave && id == "death")
        {
            return Facts(position);
        }
        if (request.Category == Category.Stones)
        {
            if (id != "stones" || !ZoneSystem.instance)
                return Invalid();
            // If the field is missing or null, the start location name falls back to the literal;
            // the landing height is then fixed at 30.
            string start = (string)typeof(Game)
                .GetField("m_StartLocation",
                          BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(Game.instance) ?? "StartTemple";
            if (!ZoneSystem.instance.GetLocationIcon(start, out Vector3 icon))
                return Invalid();
            return Facts(new Vector3(icon.x, 30f, icon.z));
        }
        if (request.Category == Category.Player)
        {
            ZNet? net = ZNet.instance;
            if (net == null) return Invalid();
            // The matching peer must not be the sender, so a player cannot target themselves; the
            // position is used only if that peer shares it publicly.
            ZNetPeer? peer = net.GetPeers().FirstOrDefault(p =>
                "player:" + p.m_characterID.ToString() == id &&
                p.IsReady() && p.m_rpc.IsConnected() &&
                p.m_uid.ToString(CultureInfo.InvariantCulture) != context.SenderId);
            if (peer is not null)
                return peer.m_publicRefPos ? Facts(peer.m_refPos) : Invalid();
            // A listed player with no peer is accepted only when it is this machine's own local
            // player and the actor is someone else.
            ZNet.PlayerInfo candidate = net.GetPlayerList().FirstOrDefault(p =>
                "player:" + p.m_characterID.ToString() == id &&
                p.m_publicPosition);
            // A retained player id without a native peer is not a teleport
            // target. Current public coordinates are available only when Valheim
            // still supplies that player's own native record.
            if (candidate.m_publicPosition && Player.m_localPlayer &&
                candidate.m_characterID == Player.m_localPlayer
                    .GetComponent<ZNetView>()?.GetZDO()?.m_uid &&
                NativeActorId() != context.ActorId)
            {
                return Facts(Player.m_localPlayer.transform.position);
            }
            return Invalid();
        }
        if (request.Category == Category.Grave &&
            id.StartsWith("grave:", StringComparison.Ordinal))
        {
            // The grave must resolve to a tombstone prefab whose owner value equals the actor id.
            ZDO? grave = DestinationRecord(id, "grave:");
            GameObject? prefab = grave is null
                ? null
                : ZNetScene.instance?.GetPrefab(grave.GetPrefab());
            if (prefab && prefab.GetComponent<TombStone>() &&
                grave!.GetLong(ZDOVars.s_owner, 0L)
                    .ToString(CultureInfo.InvariantCulture) == context.ActorId)
            {
                return Facts(grave.GetPosition());
            }
        }
        if (request.Category == Category.Boat &&
            id.StartsWith("boat:", StringComparison.Ordinal))
        {
            ZDO? boat = DestinationRecord(id, "boat:");
            GameObject? prefab = boat is null
                ? null
                : ZNetScene.instance?.GetPrefab(boat.GetPrefab());
            // A resolved record counts only if its prefab has a Ship component.
            if (prefab && prefab.GetComponent<Ship>())
                return Facts(boat!.GetPosition());
            // A native vehicle whose backing record left the local player's area
            // of interest is accepted only at its last known point; a remote
            // peer's vehicle must resolve to a record here.
            if (boat is null && request.IsLastKnown && context.IsLocal)
                return Facts(position);
        }
        return Invalid();
    }

    /// <summary>
    /// Parses ids such as "boat:123:45" into owner 123 and local 45; it rejects extra parts, zero
    /// values, and any sign or whitespace on the local part.
    /// </summary>
    private static ZDO? DestinationRecord(string id, string prefix)
    {
        string[] parts = id.Substring(prefix.Length).Split(':');
        if (parts.Length != 2 ||
            !long.TryParse(parts[0], NumberStyles.AllowLeadingSign,
                           CultureInfo.InvariantCulture, out long owner) ||
            owner == 0 || !uint.TryParse(parts[1], NumberStyles.None,
                                         CultureInfo.InvariantCulture,
                                         out uint local) ||
            local == 0 || ZDOMan.instance is null) return null;
        var users = typeof(ZDOID).GetField(
            "m_userIDs",
            BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
            as List<long>;
        // The owner must appear in ZDOID's user id list, read by reflection, before an id is built
        // from it.
        if (users is null || !users.Contains(owner)) return null;
        return ZDOMan.instance.GetZDO(new ZDOID(owner, local));
    }
    /// <summary>
    /// Callers must ensure that the local player exists; Target calls this only after checking it.
    /// </summary>
    private static string NativeActorId() => Player.m_localPlayer
        .GetPlayerID().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Completion is released before authorization, then grants and throttles are cleared.
    /// </summary>
    public void Dispose()
    {
        completion.Dispose();
        authorization.Dispose();
        ledger.Reset();
        nextAuthorization.Clear();
    }
}
