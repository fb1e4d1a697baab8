/*
 * Follows one outgoing teleport request from creation, through grant acceptance, to an optional
 * single return to the departure point. A grant is accepted at most once, and only within 10
 * seconds of creation. After acceptance a recovery may be taken once within 30 seconds. Both steps
 * need the same actor, world, session and generation, so a generation change voids the request.
 */
namespace Wayfarer.Core
{
    public sealed class PendingTeleport
    {
        readonly TeleportActorFacts actor;
        readonly TeleportRequest request;
        readonly long generation;
        readonly double deadline;
        readonly TeleportTargetFacts departure;
        bool canceled,movement,recovered;
        double recoveryDeadline;
        public PendingTeleport(TeleportActorFacts actor,TeleportRequest request,long generation,double now,float departureX,float departureY,float departureZ)
        {
            this.actor=actor;this.request=request;this.generation=generation;deadline=now+10;
            // Departure keeps a validity flag, so recovery is refused when the starting point was
            // not a finite, in-range position.
            departure=new TeleportTargetFacts(LandingPolicy.IsValid(departureX,departureY,departureZ),departureX,departureY,departureZ);
        }
        bool Same(TeleportActorFacts live,long currentGeneration)=>currentGeneration==generation&&actor.ActorId==live.ActorId&&actor.WorldId==live.WorldId&&actor.SessionId==live.SessionId&&live.Present;
        public void Cancel()=>canceled=true;
        public bool TryAccept(TeleportGrant grant,TeleportActorFacts live,long currentGeneration,double now,bool effectiveEnabled)
        {
            if(canceled||movement||!effectiveEnabled||!Same(live,currentGeneration)||!live.Alive||live.Teleporting||!live.CooldownReady||now>=deadline||now>=grant.ExpiresAt||grant.ActorId!=actor.ActorId||grant.WorldId!=actor.WorldId||grant.SessionId!=actor.SessionId||grant.RequestId!=request.RequestId||grant.Category!=request.Category||grant.DestinationId!=request.DestinationId)return false;
            movement=true;recoveryDeadline=now+30;return true;
        }
        public bool TryRecovery(TeleportActorFacts live,long currentGeneration,double now,out TeleportTargetFacts capturedDeparture)
        {
            // The departure is handed out even when recovery is refused.
            capturedDeparture=departure;
            if(!movement||recovered||!departure.Valid||now>=recoveryDeadline||!Same(live,currentGeneration)||!live.Alive||live.Teleporting)return false;
            recovered=true;return true;
        }
    }
}
