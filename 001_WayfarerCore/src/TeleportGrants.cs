/*
 * Issues short-lived teleport grants and records each one in a ledger keyed by actor, world,
 * session and request id. A grant is issued only for an allowed decision and lasts 10 seconds. A
 * live actor whose facts still match can consume it once, and Complete then marks the request
 * done. Entries stay until Reset, and once 4096 are held, Issue and TrackVerifiedGrant refuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Wayfarer.Core
{
    public sealed class TeleportGrant
    {
        public string ActorId{get;}
        public long WorldId{get;}
        public string SessionId{get;}
        public string RequestId{get;}
        public string GrantId{get;}
        public Category Category{get;}
        public string DestinationId{get;}
        public float X{get;}
        public float Y{get;}
        public float Z{get;}
        public double ExpiresAt{get;}
        /// <summary>
        /// All five ids must pass the shared text rule, the world must be nonzero, the position
        /// valid and the expiry finite, or construction throws.
        /// </summary>
        public TeleportGrant(string actor,long world,string session,string request,string grant,Category category,string destination,float x,float y,float z,double expires)
        {TeleportRequest.Text(actor);TeleportRequest.Text(session);TeleportRequest.Text(request);TeleportRequest.Text(grant);TeleportRequest.Text(destination);if(world==0||!Enum.IsDefined(typeof(Category),category)||!LandingPolicy.IsValid(x,y,z)||double.IsNaN(expires)||double.IsInfinity(expires))throw new ArgumentException("Invalid grant.");ActorId=actor;WorldId=world;SessionId=session;RequestId=request;GrantId=grant;Category=category;DestinationId=destination;X=x;Y=y;Z=z;ExpiresAt=expires;}
    }
    public sealed class TeleportCompletion
    {
        public string RequestId{get;}
        public string GrantId{get;}
        public bool Accepted{get;}
        public TeleportCompletion(string request,string grant,bool accepted){TeleportRequest.Text(request);TeleportRequest.Text(grant);RequestId=request;GrantId=grant;Accepted=accepted;}
    }
    public sealed class TeleportGrantLedger
    {
        /// <summary>
        /// Holds one entry per actor, world, session and request; a second grant for the same
        /// request is refused rather than replacing the first.
        /// </summary>
        readonly Dictionary<(string,long,string,string),Entry> entries=new Dictionary<(string,long,string,string),Entry>();
        static (string,long,string,string) Key(TeleportGrant grant)=>(grant.ActorId,grant.WorldId,grant.SessionId,grant.RequestId);
        public TeleportGrant Issue(TeleportActorFacts actor,TeleportRequest request,AuthorizationDecision decision,double now)
        {
            var key=(actor.ActorId,actor.WorldId,actor.SessionId,request.RequestId);
            // Any grant of the actor's that is neither completed nor expired blocks a new one,
            // even if it was consumed, so a consumed grant must be completed or expire first.
            if(!decision.Allowed||entries.ContainsKey(key)||entries.Count>=4096||entries.Values.Any(e=>e.Grant.ActorId==actor.ActorId&&!e.Completed&&now<e.Grant.ExpiresAt))return null;
            var target=decision.Target;
            // The grant id is a fresh GUID in 32-digit form, and the position comes from the
            // decision's target, not from the request.
            var grant=new TeleportGrant(actor.ActorId,actor.WorldId,actor.SessionId,request.RequestId,Guid.NewGuid().ToString("N",CultureInfo.InvariantCulture),request.Category,request.DestinationId,target.X,target.Y,target.Z,now+10);
            entries.Add(key,new Entry{Grant=grant});
            return grant;
        }
        /// <summary>
        /// Records a grant issued elsewhere so it can be consumed here; it checks only for a
        /// duplicate key and the size cap.
        /// </summary>
        public bool TrackVerifiedGrant(TeleportGrant grant)
        {
            var key=Key(grant);
            if(entries.ContainsKey(key)||entries.Count>=4096)return false;
            entries.Add(key,new Entry{Grant=grant});
            return true;
        }
        public bool TryConsume(TeleportGrant grant,TeleportActorFacts liveActor,double now)
        {
            // The presented grant must match the stored one field by field, including grant id and
            // exact position, so an altered copy fails.
            if(liveActor.ActorId!=grant.ActorId||liveActor.WorldId!=grant.WorldId||liveActor.SessionId!=grant.SessionId||!liveActor.Present||!liveActor.Alive||liveActor.Teleporting||!liveActor.CooldownReady||now>=grant.ExpiresAt||!entries.TryGetValue(Key(grant),out var entry)||entry.Consumed||entry.Completed||entry.Grant.GrantId!=grant.GrantId||entry.Grant.Category!=grant.Category||entry.Grant.DestinationId!=grant.DestinationId||entry.Grant.X!=grant.X||entry.Grant.Y!=grant.Y||entry.Grant.Z!=grant.Z)return false;
            entry.Consumed=true;return true;
        }
        public bool Complete(TeleportActorFacts actor,string request,string grantId=null)
        {
            // A null grantId completes whatever grant the request holds, and completion does not
            // require prior consumption.
            if(!entries.TryGetValue((actor.ActorId,actor.WorldId,actor.SessionId,request),out var entry)||grantId!=null&&entry.Grant.GrantId!=grantId)return false;
            entry.Completed=true;return true;
        }
        public void Reset()=>entries.Clear();
        sealed class Entry{public TeleportGrant Grant;public bool Consumed,Completed;}
    }
}
