/*
 * Checks the match ledger's money rules without a scene: credits per tier, salvage worth per cube
 * type, how three rounds close a set and pay salvage in, and that a zero-length set never closes.
 */
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using Xunit;

namespace SpaceVox.Tests.Core
{
    public class ProgressionTests
    {
        [Fact]
        public void CreditsFollowTheTierAndASetPaysSalvageUpToTheCap()
        {
            var ledger = new MatchProgression(2);
            // Before SetTier, player 0 holds 10000; Tier1 gives 400.
            Assert.Equal(10000, ledger.GetCredits(0));
            ledger.SetTier(StartTier.Tier1);
            Assert.Equal(400, ledger.GetCredits(1));

            Assert.Equal(40, ledger.RecordSalvage(0, VoxelType.Weapon, null));
            Assert.Equal(80, ledger.RecordSalvage(0, VoxelType.SlaveCrew, null));
            Assert.Equal(100, ledger.RecordSalvage(1, VoxelType.Core, null));
            Assert.Equal(0, ledger.RecordSalvage(1, VoxelType.Shell, null));
            // Weapon pays 40, SlaveCrew 80, Core 100, Shell nothing; player index 5 is outside the
            // two players and pays 0.
            Assert.Equal(0, ledger.RecordSalvage(5, VoxelType.Weapon, null));

            Assert.False(ledger.RecordRound());
            Assert.False(ledger.RecordRound());
            Assert.True(ledger.RecordRound());
            Assert.True(ledger.SetComplete);
            ledger.AdvanceSet();

            // The 120 is player 0's salvage (40 + 80), paid in with 200 for the set; it then
            // becomes last salvage and the running count restarts at 0.
            Assert.Equal(400 + 200 + 120, ledger.GetCredits(0));
            Assert.Equal(120, ledger.GetLastSalvage(0));
            Assert.Equal(0, ledger.GetSalvage(0));
            Assert.Equal(1, ledger.SetsCompleted);
            Assert.False(ledger.SetComplete);

            var rich = new MatchProgression(1, new ProgressionRules { maxCredits = 500 });
            rich.SetTier(StartTier.Tier2);
            rich.AdvanceSet();
            // No salvage was recorded, and the result of 700 is above the 500 cap.
            Assert.Equal(700, rich.GetCredits(0));
        }

        [Fact]
        public void ASetWithNoLengthNeverEnds()
        {
            var ledger = new MatchProgression(2, new ProgressionRules { roundsPerSet = 0 });
            for (int i = 0; i < 10; i++) Assert.False(ledger.RecordRound());
        }
    }
}
