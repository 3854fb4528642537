/*
 * Walks the shipyard screens through the Player helper: the presets, class-pinned rolls and weapon
 * cyclers for each seat, the difficulty, pilot and tier settings that gate LAUNCH DUEL, and the
 * assembly editor's painting, saving and loading. Each test starts at the shipyard reached by
 * Escape and NORMAL and clicks labels by their text, where the nth argument of Click picks among
 * same-named labels ordered top to bottom, then left to right. Results are read from ShipChooser,
 * its ShipAssembly and the file written under the persistent data path.
 */
using System.IO;
using System.Linq;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;
using Xunit;

namespace SpaceVox.Tests.Screens
{
    public class ShipyardTests
    {
        /// <summary>Title, lobby, then the shipyard against the computer.</summary>
        static Player AtShipyard()
        {
            Player player = Player.Start();
            player.Press("escape");
            player.Click("NORMAL");
            // The state check confirms NORMAL opened the shipyard before a test relies on it.
            Assert.Equal(ChooserScreen.Chooser, player.Chooser.Screen);
            return player;
        }

        [Fact]
        public void PresetsRollsAndCyclersSetEachPilotsPick()
        {
            Player player = AtShipyard();
            ShipChooser chooser = player.Chooser;

            // BASTION sets seat 0's blueprint to the Bastion preset along with that archetype's
            // armament; the second DART label belongs to seat 1.
            player.Click("BASTION");
            Assert.True(chooser.GetSelection(0).ContentEquals(ShipPresets.Bastion()));
            Assert.Equal(Armaments.ForArchetype(ShipArchetype.Bastion), chooser.GetArmament(0));
            player.Click("DART", 1);
            Assert.True(chooser.GetSelection(1).ContentEquals(ShipPresets.Dart()));

            // Pinning the roll to one class, then rolling.
            player.Click("Any");
            // Clicking Any and then Barge pins seat 0's roll, so IsRandomAny turns false and
            // RANDOMIZE yields a design whose name starts with Barge.
            player.Click("Barge");
            Assert.False(chooser.IsRandomAny(0));
            player.Click("RANDOMIZE");
            Assert.StartsWith("Barge", chooser.GetSelection(0).Name);
            ShipBlueprint second = chooser.GetSelection(1);
            // The RANDOMIZE at index 2 rolls seat 1, which must give a design different from the
            // one before.
            player.Click("RANDOMIZE", 2);
            Assert.False(chooser.GetSelection(1).ContentEquals(second));

            // The first > label steps seat 0's primary weapon and the one at index 2 steps its
            // special.
            PrimaryWeapon before = chooser.GetArmament(0).primary;
            player.Click(">");
            Assert.NotEqual(before, chooser.GetArmament(0).primary);
            SpecialAbility special = chooser.GetArmament(0).special;
            player.Click(">", 2);
            Assert.NotEqual(special, chooser.GetArmament(0).special);
        }

        [Fact]
        public void MatchSettingsAndTheLaunchButtonFollowTheRules()
        {
            Player player = AtShipyard();
            ShipChooser chooser = player.Chooser;

            // HARD sets the difficulty; COMPUTER makes seat 0 an AI and the second HUMAN makes
            // seat 1 human.
            player.Click("HARD");
            Assert.Equal(AiDifficulty.Hard, chooser.Difficulty);
            player.Click("COMPUTER");
            Assert.True(chooser.IsAi(0));
            player.Click("HUMAN", 1);
            Assert.False(chooser.IsAi(1));

            // At 400 credits the default ships cost too much: LAUNCH DUEL is off and says why.
            player.Click("T1 400");
            player.Click("BASTION");
            Assert.Equal(StartTier.Tier1, chooser.Tier);
            Assert.False(chooser.CanLaunch);
            // The reason text checked is the OverCredits description up to its colon; clicking
            // LAUNCH DUEL anyway leaves the match in Setup.
            Assert.True(player.Shows(BlueprintValidator.Describe(BlueprintIssue.OverCredits).Split(':')[0]));
            player.Click("LAUNCH DUEL");
            Assert.Equal(MatchState.Setup, player.Match.State);

            // Under the OPEN 10K tier the LANCE fits, so launching hides the chooser and starts
            // the match with seat 0 as a Hard computer.
            player.Click("OPEN 10K");
            player.Click("LANCE");
            Assert.True(chooser.CanLaunch);
            player.Click("LAUNCH DUEL");
            Assert.Equal(ChooserScreen.Hidden, chooser.Screen);
            Assert.Equal(MatchState.Running, player.Match.State);
            Assert.True(player.Match.IsAiControlled(0));
            Assert.Equal(AiDifficulty.Hard, player.Match.AiDifficulty);
        }

        [Fact]
        public void TheAssemblyEditorPaintsErasesSavesLoadsAndMakesThePick()
        {
            Player player = AtShipyard();
            ShipChooser chooser = player.Chooser;
            ShipChooserView view = chooser.GetComponent<ShipChooserView>();
            // BUILD / EDIT opens the editor for seat 0; editor cells are hit by clicking the
            // centres the view's CellRect gives.
            player.Click("BUILD / EDIT");
            Assert.Equal(ChooserScreen.Assembly, chooser.Screen);
            ShipAssembly assembly = chooser.Assembly;

            // After Clear, one click at (2,0) paints Shell there and, since mirroring starts on,
            // at (-2,0) as well.
            player.Click("Clear");
            Assert.Equal(0, assembly.Blueprint.Count);
            player.ClickAt(view.CellRect(new Vector2Int(2, 0)).center);
            Assert.Equal(VoxelType.Shell, assembly.Blueprint.TypeAt(new Vector2Int(2, 0)));
            Assert.Equal(VoxelType.Shell, assembly.Blueprint.TypeAt(new Vector2Int(-2, 0)));

            // The toggle label reads ON before the click and turns mirroring off; the first label
            // starting with Weapon selects that type, so (3,0) gets a Weapon while (-3,0) stays
            // empty.
            player.Click("Mirror symmetry: ON");
            Assert.False(assembly.Mirror);
            player.Click(player.Labels().First(l => l.StartsWith("Weapon")));
            player.ClickAt(view.CellRect(new Vector2Int(3, 0)).center);
            Assert.Equal(VoxelType.Weapon, assembly.Blueprint.TypeAt(new Vector2Int(3, 0)));
            Assert.Equal(VoxelType.Empty, assembly.Blueprint.TypeAt(new Vector2Int(-3, 0)));
            // A right click erases only (2,0); the Shell at (-2,0) stays because mirroring is now
            // off.
            player.ClickAt(view.CellRect(new Vector2Int(2, 0)).center, right: true);
            Assert.Equal(VoxelType.Empty, assembly.Blueprint.TypeAt(new Vector2Int(2, 0)));
            Assert.Equal(VoxelType.Shell, assembly.Blueprint.TypeAt(new Vector2Int(-2, 0)));

            // Randomize must produce a legal design; thirty backspaces then empty the name field,
            // and one more frame after typing lets the new name apply.
            player.Click("Randomize");
            Assert.True(assembly.Report.IsLegal);
            // Typing renames the design.
            for (int i = 0; i < 30; i++) player.Press("backspace");
            player.Type("Raven");
            player.Wait(Player.Frame);
            Assert.Equal("Raven", assembly.Blueprint.Name);

            // Save writes Raven.json into the library folder under the persistent data path; a
            // clone is kept to compare after Clear and a Load from the list.
            player.Click("Save");
            string saved = Path.Combine(Application.persistentDataPath, ShipLibrary.FolderName, "Raven.json");
            Assert.True(File.Exists(saved));
            ShipBlueprint design = assembly.Blueprint.Clone();
            player.Click("Clear");
            player.Click("Load");
            player.Click("Raven");
            Assert.True(assembly.Blueprint.ContentEquals(design));

            // Done returns to the shipyard with the edited design as seat 0's pick.
            player.Click("Done");
            Assert.Equal(ChooserScreen.Chooser, chooser.Screen);
            Assert.True(chooser.GetSelection(0).ContentEquals(design));

            // Esc leaves the editor the same way.
            player.Click("BUILD / EDIT", 1);
            player.Click("Clear");
            player.Press("escape");
            Assert.Equal(ChooserScreen.Chooser, chooser.Screen);
            Assert.Equal(0, chooser.GetSelection(1).Count);
        }
    }
}
