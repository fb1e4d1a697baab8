/*
 * Unit tests for the teleport grant lifecycle. TeleportAuthorization.Evaluate produces a decision,
 * and TeleportGrantLedger issues, consumes, completes, tracks and resets grants. PendingTeleport
 * accepts a matching grant and later allows one recovery to the departure point. Helpers fill in
 * defaults so each test varies one input at a time. Time is passed as a plain number to every
 * call, so expiry and deadlines are probed with values just inside a boundary and exactly on it,
 * such as 9.9 against 10.
 */
using System;
using Wayfarer.Core;
using Xunit;

namespace Wayfarer.Tests
{
    public class GrantTests
    {
        /// <summary>
        /// Builds actor facts with world 7 and the remaining flags fixed. Only id, session, alive
        /// and teleporting can be changed, which is enough to hit the per-actor, per-session and
        /// state checks.
        /// </summary>
        static TeleportActorFacts Actor(string id = "a1", string session = "s1", bool alive = true, bool teleporting = false)
            => new TeleportActorFacts(id, 7, session, false, true, alive, teleporting, true);

        /// <summary>
        /// The request points at (10, 20, 30), while Issue's target is (11, 21, 31). This lets a
        /// test tell which of the two positions a grant takes.
        /// </summary>
        static TeleportRequest Request(string id = "r1") => new TeleportRequest(id, Category.Bed, "bed:1", 10, 20, 30);

        /// <summary>
        /// Runs the whole issuing path: a default policy is evaluated against a valid target, and
        /// the decision goes to the ledger. The result is null wherever the ledger refuses.
        /// </summary>
        static TeleportGrant Issue(TeleportGrantLedger ledger, TeleportActorFacts actor, string request, double now)
        {
            var r = Request(request);
            var decision = TeleportAuthorization.Evaluate(new TeleportPolicy(), actor, r, new TeleportTargetFacts(true, 11, 21, 31));
            return ledger.Issue(actor, r, decision, now);
        }

        /// <summary>
        /// Rebuilds a grant with one field replaced or one coordinate offset. The offsets are added
        /// to the original position, so near-duplicates of a real grant can be fed to TryConsume
        /// and to the constructor's checks.
        /// </summary>
        static TeleportGrant Copy(TeleportGrant g, string grantId = null, float dx = 0, float dy = 0, float dz = 0, Category? category = null, string destination = null, double? expires = null, long? world = null)
            => new TeleportGrant(g.ActorId, world ?? g.WorldId, g.SessionId, g.RequestId, grantId ?? g.GrantId, category ?? g.Category, destination ?? g.DestinationId, g.X + dx, g.Y + dy, g.Z + dz, expires ?? g.ExpiresAt);

        /// <summary>
        /// Each index gets its own request and grant id, all for actor "bulk" with expiry 1e9. Bulk
        /// tracking therefore never meets the expiry rule, and only the duplicate and count checks
        /// matter.
        /// </summary>
        static TeleportGrant Tracked(int i) => new TeleportGrant("bulk", 7, "s1", "r" + i, "g" + i, Category.Bed, "bed:1", 0, 0, 0, 1e9);

        [Fact]
        public void Issue_grants_only_allowed_decisions_at_the_target_for_ten_units()
        {
            var ledger = new TeleportGrantLedger();
            var dead = Actor(alive: false);
            var r = Request();
            // A dead actor gets a refused decision, and the ledger returns null for it instead of
            // a grant.
            Assert.Null(ledger.Issue(dead, r, TeleportAuthorization.Evaluate(new TeleportPolicy(), dead, r, new TeleportTargetFacts(true, 0, 0, 0)), 0));

            // Issued at 100 and expiring at 110 gives a ten-unit lifetime. The position is the
            // target's (11, 21, 31), not the request's.
            var grant = Issue(ledger, Actor(), "r1", 100);
            Assert.Equal((11f, 21f, 31f), (grant.X, grant.Y, grant.Z));
            Assert.Equal(110, grant.ExpiresAt);
            Assert.Matches("^[0-9a-f]{32}$", grant.GrantId);
        }

        [Fact]
        public void A_request_id_is_granted_once_until_reset()
        {
            var ledger = new TeleportGrantLedger();
            Assert.NotNull(Issue(ledger, Actor(), "r1", 0));
            // After completion, the same session is still refused request id r1 at time 50.
            // Session s2 is granted the same id, so a used request id only blocks the session that
            // used it.
            Assert.True(ledger.Complete(Actor(), "r1"));
            Assert.Null(Issue(ledger, Actor(), "r1", 50));
            Assert.NotNull(Issue(ledger, Actor(session: "s2"), "r1", 50));
            // Reset forgets used request ids, so r1 is granted again in session s1.
            ledger.Reset();
            Assert.NotNull(Issue(ledger, Actor(), "r1", 100));
        }

        [Fact]
        public void An_actor_holds_one_open_grant_at_a_time()
        {
            var ledger = new TeleportGrantLedger();
            Issue(ledger, Actor(), "r1", 0);
            // At 9.9 the grant issued at 0 is still open, so the same actor is refused a second
            // one. Actor a2 is not affected.
            Assert.Null(Issue(ledger, Actor(), "r2", 9.9));
            Assert.NotNull(Issue(ledger, Actor("a2"), "r2", 9.9));
            Assert.True(ledger.Complete(Actor(), "r1"));
            Assert.NotNull(Issue(ledger, Actor(), "r2", 9.9));

            // A fresh ledger isolates expiry. The first grant expires at 0 + 10, and at exactly 10
            // it no longer blocks a new grant.
            var expiring = new TeleportGrantLedger();
            Issue(expiring, Actor(), "r1", 0);
            Assert.NotNull(Issue(expiring, Actor(), "r2", 10));
        }

        [Fact]
        public void TryConsume_succeeds_once_for_the_exact_live_grant()
        {
            var ledger = new TeleportGrantLedger();
            var grant = Issue(ledger, Actor(), "r1", 0);
            // Each copy differs from the live grant in one field, by as little as 0.01. The grant
            // id, every coordinate and the destination must match exactly for consumption.
            Assert.False(ledger.TryConsume(Copy(grant, grantId: "forged"), Actor(), 1));
            Assert.False(ledger.TryConsume(Copy(grant, dx: 0.01f), Actor(), 1));
            Assert.False(ledger.TryConsume(Copy(grant, dy: 0.01f), Actor(), 1));
            Assert.False(ledger.TryConsume(Copy(grant, dz: 0.01f), Actor(), 1));
            Assert.False(ledger.TryConsume(Copy(grant, destination: "bed:2"), Actor(), 1));
            // A grant is tied to the issuing session, and it is refused while the actor is already
            // teleporting.
            Assert.False(ledger.TryConsume(grant, Actor(session: "s2"), 1));
            Assert.False(ledger.TryConsume(grant, Actor(teleporting: true), 1));
            // Consumption at the expiry time 10 fails, while 9.9 succeeds. A success uses the
            // grant up, so the repeat call fails.
            Assert.False(ledger.TryConsume(grant, Actor(), 10));
            Assert.True(ledger.TryConsume(grant, Actor(), 9.9));
            Assert.False(ledger.TryConsume(grant, Actor(), 9.9));
        }

        [Fact]
        public void Complete_checks_the_grant_id_when_given()
        {
            var ledger = new TeleportGrantLedger();
            var grant = Issue(ledger, Actor(), "r1", 0);
            // A wrong grant id or an unknown request id both fail. The refusal at time 1 then
            // shows the open grant survived those failed calls.
            Assert.False(ledger.Complete(Actor(), "r1", "wrong"));
            Assert.False(ledger.Complete(Actor(), "r9"));
            Assert.Null(Issue(ledger, Actor(), "r2", 1));
            // Completion with the correct id returns true, and a later completion without an id
            // also returns true. After that the actor can be granted r2 again, and the completed
            // grant can no longer be consumed.
            Assert.True(ledger.Complete(Actor(), "r1", grant.GrantId));
            Assert.True(ledger.Complete(Actor(), "r1"));
            Assert.NotNull(Issue(ledger, Actor(), "r2", 1));
            Assert.False(ledger.TryConsume(grant, Actor(), 1));
        }

        [Fact]
        public void Ledger_holds_at_most_4096_grants_until_reset()
        {
            var ledger = new TeleportGrantLedger();
            Assert.True(ledger.TrackVerifiedGrant(Tracked(0)));
            // Tracking the same grant a second time is refused and does not count toward the
            // limit.
            Assert.False(ledger.TrackVerifiedGrant(Tracked(0)));
            for (int i = 1; i < 4096; i++)
                Assert.True(ledger.TrackVerifiedGrant(Tracked(i)));
            // After 4096 distinct grants the ledger refuses a further tracked grant and also
            // refuses a new issue for a different actor.
            Assert.False(ledger.TrackVerifiedGrant(Tracked(4096)));
            Assert.Null(Issue(ledger, Actor(), "r1", 0));
            ledger.Reset();
            Assert.True(ledger.TrackVerifiedGrant(Tracked(0)));
        }

        [Fact]
        public void Grant_rejects_unusable_values()
        {
            // The grant constructor throws on world 0, a NaN coordinate, an infinite expiry, a
            // blank grant id and a category value outside the enum.
            Assert.Throws<ArgumentException>(() => Copy(Tracked(0), world: 0));
            Assert.Throws<ArgumentException>(() => Copy(Tracked(0), dx: float.NaN));
            Assert.Throws<ArgumentException>(() => Copy(Tracked(0), expires: double.PositiveInfinity));
            Assert.Throws<ArgumentException>(() => Copy(Tracked(0), grantId: " "));
            Assert.Throws<ArgumentException>(() => Copy(Tracked(0), category: (Category)99));
        }
    }

    /// <summary>
    /// The pending teleport is built for actor a1 in world 7, session s1, with generation 3. A call
    /// to TryAccept or TryRecovery succeeds only when the grant, live actor facts, generation and
    /// time all line up.
    /// </summary>
    public class PendingTeleportTests
    {
        const long Generation = 3;
        static TeleportActorFacts Live(bool alive = true)
            => new TeleportActorFacts("a1", 7, "s1", false, true, alive, false, true);

        /// <summary>
        /// Built with the value 100 and departure (departureX, 2, 3). The deadline case shows
        /// acceptance still allowed at 109.9 and refused at 110.
        /// </summary>
        static PendingTeleport Pending(float departureX = 1)
            => new PendingTeleport(Live(), new TeleportRequest("r1", Category.Bed, "bed:1", 5, 5, 5), Generation, 100, departureX, 2, 3);

        /// <summary>
        /// The default grant matches the pending request exactly: r1, bed:1, (5, 5, 5), expiring at
        /// 200. Each parameter lets one theory case break a single field.
        /// </summary>
        static TeleportGrant Grant(string actor = "a1", long world = 7, string session = "s1", string request = "r1", Category category = Category.Bed, string destination = "bed:1", double expires = 200)
            => new TeleportGrant(actor, world, session, request, "g1", category, destination, 5, 5, 5, expires);

        [Theory]
        [InlineData("request")]
        [InlineData("category")]
        [InlineData("destination")]
        [InlineData("actor")]
        [InlineData("world")]
        [InlineData("session")]
        [InlineData("generation")]
        [InlineData("deadline")]
        [InlineData("expired")]
        [InlineData("disabled")]
        [InlineData("dead")]
        public void TryAccept_refuses_any_mismatch_without_using_up_the_pending(string mismatch)
        {
            var pending = Pending();
            // Each case breaks exactly one input: a grant field, the live actor, the generation,
            // the time (110 for the deadline case, otherwise 105) or the enabled flag. The expired
            // grant ends at 105, the same as now, so expiry counts as reached at equality.
            var grant = mismatch switch
            {
                "request" => Grant(request: "r2"),
                "category" => Grant(category: Category.Stones),
                "destination" => Grant(destination: "bed:2"),
                "actor" => Grant(actor: "a2"),
                "world" => Grant(world: 8),
                "session" => Grant(session: "s2"),
                "expired" => Grant(expires: 105),
                _ => Grant(),
            };
            var live = mismatch == "dead" ? Live(alive: false) : Live();
            long generation = mismatch == "generation" ? Generation + 1 : Generation;
            double now = mismatch == "deadline" ? 110 : 105;
            Assert.False(pending.TryAccept(grant, live, generation, now, mismatch != "disabled"));
            // The same pending object still accepts a fully matching call afterwards. A refused
            // call therefore neither consumes nor cancels it.
            Assert.True(pending.TryAccept(Grant(), Live(), Generation, 109.9, true));
        }

        [Fact]
        public void TryAccept_succeeds_once_and_never_after_cancel()
        {
            var pending = Pending();
            Assert.True(pending.TryAccept(Grant(), Live(), Generation, 101, true));
            Assert.False(pending.TryAccept(Grant(), Live(), Generation, 101, true));

            var canceled = Pending();
            canceled.Cancel();
            Assert.False(canceled.TryAccept(Grant(), Live(), Generation, 101, true));
        }

        [Fact]
        public void Recovery_works_once_within_thirty_units_of_acceptance()
        {
            var pending = Pending();
            // Before acceptance, recovery is refused. The out parameter still carries the valid
            // departure point (1, 2, 3).
            Assert.False(pending.TryRecovery(Live(), Generation, 101, out var departure));
            Assert.True(departure.Valid);
            Assert.Equal((1f, 2f, 3f), (departure.X, departure.Y, departure.Z));

            Assert.True(pending.TryAccept(Grant(), Live(), Generation, 101, true));
            // A generation mismatch refuses recovery without using it up, as the next call shows.
            Assert.False(pending.TryRecovery(Live(), Generation + 1, 102, out _));
            // Accepted at 101, recovery is allowed at 130.9 and refused at 131, so the window is
            // 30 units and its end is excluded. Only one recovery succeeds.
            Assert.True(pending.TryRecovery(Live(), Generation, 130.9, out _));
            Assert.False(pending.TryRecovery(Live(), Generation, 130.9, out _));

            var late = Pending();
            late.TryAccept(Grant(), Live(), Generation, 101, true);
            Assert.False(late.TryRecovery(Live(), Generation, 131, out _));
        }

        [Fact]
        public void Recovery_needs_a_valid_departure()
        {
            // A NaN departure coordinate makes the departure invalid, and recovery is refused even
            // after a successful acceptance.
            var pending = Pending(float.NaN);
            Assert.True(pending.TryAccept(Grant(), Live(), Generation, 101, true));
            Assert.False(pending.TryRecovery(Live(), Generation, 102, out var departure));
            Assert.False(departure.Valid);
        }
    }
}
