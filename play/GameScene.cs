using System.Reflection;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Play
{
    /// <summary>
    /// The game's scene, built in code: the objects Unity would load and the serialized fields
    /// the scene would set. The start program and the tests both build it here.
    /// </summary>
    public static class GameScene
    {
        /// <summary>
        /// Starts a fresh scene as the game's scene holds it: the arena (planet, pools, effects,
        /// camera, starfield, the match and its ship prefab) and the UI root with its screens,
        /// HUD and audio.
        /// </summary>
        public static ShipChooser Build()
        {
            MatchManager match = BuildArena();

            var starfield = new GameObject("Starfield");
            starfield.AddComponent<StarfieldBackground>();

            // Built inactive and woken once its fields are set, as a loaded scene wakes.
            var ui = new GameObject("UI");
            ui.SetActive(false);
            var chooser = ui.AddComponent<ShipChooser>();
            ui.AddComponent<ShipChooserView>();
            ui.AddComponent<TitleSplashView>();
            ui.AddComponent<LobbyView>();
            ui.AddComponent<UiAudio>();
            ui.AddComponent<SidePanelHud>();
            for (int player = 0; player < match.PlayerCount; player++)
            {
                var portrait = new GameObject("Portrait P" + (player + 1));
                portrait.transform.SetParent(ui.transform, false);
                SetField(portrait.AddComponent<PilotPortraitController>(), "player", player);
            }
            ui.AddComponent<GameAudio>();
            var music = ui.AddComponent<MusicManager>();
            // The music is art the project does not have: silent placeholder loops stand in.
            SetField(music, "menuClip", Placeholder("Menu"));
            SetField(music, "battleClip", Placeholder("Battle"));
            SetField(music, "introClip", Placeholder("Intro"));
            ui.SetActive(true);
            return chooser;
        }

        /// <summary>Starts a fresh scene holding the arena only: planet, pools, effects, camera, audio and the match.</summary>
        public static MatchManager BuildArena()
        {
            Engine.StartScene();

            var planet = new GameObject("Planet") { layer = LayerMask.NameToLayer("Planet") };
            planet.AddComponent<GravityWell>();
            planet.AddComponent<PlanetRing>();
            planet.AddComponent<PlanetContact>();
            planet.AddComponent<SphereCollider>().radius = planet.GetComponent<GravityWell>().SurfaceRadius;

            new GameObject("DebrisPool").AddComponent<DebrisPool>();
            new GameObject("CombatVfx").AddComponent<CombatVfx>();

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<ArenaCamera>();
            camera.AddComponent<WrapGhostRenderer>();

            var match = new GameObject("MatchManager");
            SetField(match.AddComponent<MatchManager>(), "startOnPlay", false);
            MatchManager manager = match.GetComponent<MatchManager>();
            manager.Configure(BuildShipPrefab(), null);
            return manager;
        }

        /// <summary>The ship prefab: every component a ship carries, on the Ship layer.</summary>
        public static GameObject BuildShipPrefab()
        {
            return Engine.MakePrefab(() =>
            {
                var ship = new GameObject("Ship") { layer = LayerMask.NameToLayer("Ship") };
                ship.AddComponent<Rigidbody>();
                ship.AddComponent<ShipVoxelBody>();
                ship.AddComponent<ShipPower>();
                ship.AddComponent<ShipController>();
                ship.AddComponent<ShipInputReader>();
                ship.AddComponent<ShipWeapons>();
                ship.AddComponent<TestShipBuilder>();
                ship.AddComponent<ToroidalWrap>();
                ship.AddComponent<ShipReactor>();
                ship.AddComponent<DebrisScoop>();
                ship.AddComponent<ThrusterGlow>();
                ship.AddComponent<PowerConduits>();
                ship.AddComponent<ShipAudio>();
                return ship;
            });
        }

        static AudioClip Placeholder(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

        /// <summary>Sets a serialized field, as the scene file would.</summary>
        public static void SetField(object target, string field, object value)
        {
            for (System.Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info == null) continue;
                info.SetValue(target, value);
                return;
            }
            throw new System.MissingFieldException(target.GetType().Name, field);
        }
    }
}
