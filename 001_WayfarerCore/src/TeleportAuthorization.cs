/*
 * Defines teleport requests and facts about the actor and the target, plus the rule that turns
 * them into an allowed or refused decision. A shared text rule checks identifier strings on
 * construction, so bad values fail early with ArgumentException. Evaluate reports the first
 * problem it finds as a code; only "success" is allowed, and the target is carried through in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wayfarer.Core
{
    public static class TeleportRefusals
    {
        public const string TeleportDisabled="teleportdisabled",DestinationDisabled="destinationdisabled",TravelRestricted="travelrestricted";
        /// <summary>
        /// Lists the policy refusal codes; Is tells them apart from the state codes that Evaluate
        /// can also return.
        /// </summary>
        public static readonly IReadOnlyList<string> Codes=Array.AsReadOnly(new[]{TeleportDisabled,DestinationDisabled,TravelRestricted});
        public static bool Is(string code)=>code!=null&&Codes.Contains(code);
    }
    public sealed class TeleportRequest
    {
        public string RequestId{get;}
        public Category Category{get;}
        public string DestinationId{get;}
        public float X{get;}
        public float Y{get;}
        public float Z{get;}
        public bool IsLastKnown{get;}
        /// <summary>
        /// Also rejects category values outside the enum, such as a cast integer.
        /// </summary>
        public TeleportRequest(string request,Category category,string destination,float x,float y,float z,bool isLastKnown=false)
        {Text(request);Text(destination);if(!Enum.IsDefined(typeof(Category),category))throw new ArgumentException("Unknown category.");RequestId=request;Category=category;DestinationId=destination;X=x;Y=y;Z=z;IsLastKnown=isLastKnown;}
        /// <summary>
        /// Accepts non-blank strings of up to 128 characters with no NUL, CR or LF; null fails the
        /// blank check.
        /// </summary>
        internal static void Text(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>128||value.IndexOfAny(new[]{'\0','\r','\n'})>=0)throw new ArgumentException("Invalid teleport correlation.");}
    }
    public sealed class TeleportActorFacts
    {
        public string ActorId{get;}
        public long WorldId{get;}
        public string SessionId{get;}
        /// <summary>
        /// Travel cheats let cheat categories pass TeleportPolicy.Refusal.
        /// </summary>
        public bool TravelCheats{get;}
        public bool Present{get;}
        public bool Alive{get;}
        public bool Teleporting{get;}
        public bool CooldownReady{get;}
        public TeleportActorFacts(string actor,long world,string session,bool travelCheats,bool present,bool alive,bool teleporting,bool cooldownReady)
        {TeleportRequest.Text(actor);TeleportRequest.Text(session);ActorId=actor;WorldId=world;SessionId=session;TravelCheats=travelCheats;Present=present;Alive=alive;Teleporting=teleporting;CooldownReady=cooldownReady;}
    }
    public sealed class TeleportTargetFacts
    {
        public bool Valid{get;}
        public float X{get;}
        public float Y{get;}
        public float Z{get;}
        public TeleportTargetFacts(bool valid,float x,float y,float z){Valid=valid;X=x;Y=y;Z=z;}
    }
    public sealed class AuthorizationDecision
    {
        public bool Allowed{get;}
        public string Code{get;}
        public TeleportTargetFacts Target{get;}
        internal AuthorizationDecision(bool allowed,string code,TeleportTargetFacts target){Allowed=allowed;Code=code;Target=target;}
    }
    public static class TeleportAuthorization
    {
        public static bool Advanced(Category category)=>category==Category.Boat||category==Category.Grave||category==Category.Player;
        public static AuthorizationDecision Evaluate(TeleportPolicy policy,TeleportActorFacts actor,TeleportRequest request,TeleportTargetFacts target)
        {
            string refusal=policy.Refusal(request.Category,actor.TravelCheats);
            // Checks run in this order: policy refusal, then an absent actor or world 0
            // ("unavailable"), then dead, then busy from teleporting or cooldown, then bad request
            // or target coordinates ("unavailable"). A dead actor with teleport disabled therefore
            // gets "teleportdisabled".
            string code=refusal??(!actor.Present||actor.WorldId==0?"unavailable":!actor.Alive?"dead":actor.Teleporting||!actor.CooldownReady?"busy":!LandingPolicy.IsValid(request.X,request.Y,request.Z)||!target.Valid||!LandingPolicy.IsValid(target.X,target.Y,target.Z)?"unavailable":"success");
            return new AuthorizationDecision(code=="success",code,target);
        }
    }
}
