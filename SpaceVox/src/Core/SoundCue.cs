namespace SpaceVox.Core
{
    /// <summary>
    /// The distinct cues StarVox can play.
    /// </summary>
    public enum SoundCue
    {
        /// <summary>A plain impact - the default when a hit makes no named sound.</summary>
        Impact,
        /// <summary>A voxel popping off a hull.</summary>
        VoxelPop,
        /// <summary>Loose debris bursting on the planet.</summary>
        DebrisPop,
        /// <summary>Crew lost.</summary>
        CrewBreach,
        /// <summary>
        /// Explosions named for the kind of voxel destroyed.
        /// </summary>
        ExplosionEnergy,
        ExplosionWeapon,
        ExplosionCore,
        /// <summary>A ship destroyed.</summary>
        ShipDestroyed,
        /// <summary>
        /// Ship-event sounds.
        /// </summary>
        ChunkSevered,
        SignalLost,
        /// <summary>
        /// One cue per kind of pickup collected.
        /// </summary>
        PickupEnergy,
        PickupGraft,
        PickupCrew,
        PickupCore,
        /// <summary>Shipyard interface clicks: opening and backing out.</summary>
        UiClick,
        /// <summary>Moving the cursor between ships.</summary>
        UiSelect,
        /// <summary>A module fitted or taken out.</summary>
        UiPlace,
        /// <summary>A placement the shipyard refused.</summary>
        UiRefuse,
        /// <summary>Backing out to the chooser.</summary>
        UiBack,
        /// <summary>The launch button.</summary>
        UiLaunch,
        /// <summary>
        /// Round and saucer events.
        /// </summary>
        RoundStart,
        ExplosionThruster,
        UfoLaser,
        /// <summary>The rogue alien saucer arriving.</summary>
        UfoArrive,
        /// <summary>Shield raised.</summary>
        ShieldOn,
        /// <summary>A shot dying on an active shield.</summary>
        ShieldHit,
        /// <summary>
        /// Cues for each special.
        /// </summary>
        SpecialMissile,
        SpecialTracker,
        SpecialBlink,
        SpecialAegis,
        SpecialDrones,
        DroneLaser,
        /// <summary>
        /// Shield effects beyond simply raising it.
        /// </summary>
        ShieldPulse,
        ShieldDeflect,
    }
}
