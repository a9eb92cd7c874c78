/*
 * Drives a game's music, biome ambience and sound effects through the Microsoft.Xna.Framework
 * audio API. Music and ambience each use a pair of slots. A transition fades the current slot out
 * and starts the new looped track in the other slot, and Update advances both fades every frame,
 * disposing an instance once it has faded to silence. Sound effects come from a named catalog
 * built in the constructor. Each play picks a random asset and pitch, then applies a cooldown,
 * per-event and global voice caps, and distance attenuation and pan against the listener. Update
 * must run every frame with elapsed seconds, or fades, combat decay, cooldowns and voice cleanup
 * stall.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Melreren.Settings;
using Melreren.World;

namespace Melreren.Audio;

public class AudioManager : IDisposable
{
    private const string MenuTrack = "Audio/Music/MainMenu/main_menu_dark";
    private const string CombatTrack = "Audio/Music/Combat/hard_dungeon";
    private const string BossTrack = "Audio/Music/Boss/heavy_dungeon";
    private const string SummaryTrack = "Audio/Music/AmbientThemes/dark_theme";

    /// <summary>
    /// Seconds of combat music kept after the last MarkCombat; each call resets CombatTimer to this
    /// and Update counts it down.
    /// </summary>
    public const float CombatDecaySeconds = 4f;
    /// <summary>
    /// Global cap on live sound-effect instances across all events; the play that makes 49 disposes
    /// the oldest voice.
    /// </summary>
    private const int MaxVoices = 48;

    private readonly SettingsManager _settings;
    private readonly ContentManager? _content;
    private readonly Random _rng = new();
    /// <summary>
    /// Loaded sounds keyed by asset path, filled by Load; a failed load is not stored, so it is
    /// retried on every request.
    /// </summary>
    private readonly Dictionary<string, SoundEffect> _sounds = new();
    /// <summary>
    /// Event definitions keyed by name with ordinal comparison; Add replaces an entry that reuses a
    /// name.
    /// </summary>
    private readonly Dictionary<string, SfxEvent> _events = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in start order, so index 0 is the oldest voice; the cap eviction in PlayInternal relies
    /// on this.
    /// </summary>
    private readonly List<ActiveVoice> _voices = new();
    /// <summary>
    /// _musicSlot indexes the audible slot; the other slot is either idle or still fading out from
    /// the previous transition.
    /// </summary>
    private readonly MusicVoice[] _musicSlots = { new(), new() };
    private readonly MusicVoice[] _ambienceSlots = { new(), new() };
    /// <summary>
    /// Ambience gain relative to music, also used as the target of the pause duck.
    /// </summary>
    private const float AmbienceLevel = 0.45f;
    /// <summary>
    /// Extra ambience multiplier while State is Combat or Boss, e.g. 0.45 × 0.35 ≈ 0.16 of the
    /// music level.
    /// </summary>
    private const float AmbienceCombatDuck = 0.35f;

    /// <summary>
    /// Every biome given to StartExploration or EnterRoom, and so stored in _biome for combat
    /// decay, needs an entry here, because the indexer throws KeyNotFoundException for a missing
    /// key.
    /// </summary>
    private static readonly Dictionary<BiomeId, string> BiomeTracks = new()
    {
        [BiomeId.AshFields] = "Audio/Music/Variants/dungeon",
        [BiomeId.FrozenHollow] = "Audio/Music/AmbientThemes/space_dungeon",
        [BiomeId.RottingGarden] = "Audio/Music/Variants/dungeon_mystic",
        [BiomeId.StormFoundry] = "Audio/Music/Variants/dungeon_fire",
        [BiomeId.TheVoid] = "Audio/Music/AmbientThemes/dark_theme"
    };

    /// <summary>
    /// A biome without an entry here gets its ambience faded out in SetAmbienceFor.
    /// </summary>
    private static readonly Dictionary<BiomeId, string> BiomeAmbience = new()
    {
        [BiomeId.AshFields] = "Audio/Music/Ambience/dungeon_ambience",
        [BiomeId.FrozenHollow] = "Audio/Music/Ambience/dark_cavern_ambient_loop"
    };

    /// <summary>Every music asset available in-game, cycled by the debug key.</summary>
    private static readonly string[] DebugTrackCycle =
    {
        MenuTrack, CombatTrack, BossTrack, SummaryTrack,
        "Audio/Music/Variants/dungeon", "Audio/Music/AmbientThemes/space_dungeon", "Audio/Music/Variants/dungeon_mystic", "Audio/Music/Variants/dungeon_fire", "Audio/Music/AmbientThemes/dark_theme"
    };

    public float MasterVolume { get; private set; }
    public float SfxVolume { get; private set; }
    public float MusicVolume { get; private set; }

    public MusicState State { get; private set; }
    public float CombatTimer { get; private set; }
    /// <summary>
    /// Set only after the new track has loaded; FadeMusicOut clears it to an empty string.
    /// </summary>
    public string CurrentMusicKey { get; private set; } = "";
    public string CurrentAmbienceKey { get; private set; } = "";
    public int ActiveVoiceCount => _voices.Count;

    private int _musicSlot;
    private int _ambienceSlot;
    /// <summary>
    /// Last biome given to StartExploration or EnterRoom; Update returns to its track when combat
    /// decays.
    /// </summary>
    private BiomeId _biome;
    private Vector2 _listener;
    private bool _paused;
    /// <summary>
    /// Seconds summed by Update; the clock that sound-effect cooldowns are measured against.
    /// </summary>
    private float _time;
    private bool _disposed;
    /// <summary>
    /// Pause duck multiplier, eased toward 1 or AmbienceLevel in Update and applied to both music
    /// and ambience.
    /// </summary>
    private float _duck = 1f;

    /// <summary>
    /// Without a ContentManager, Load returns null, so nothing plays, although State and the combat
    /// timer still change.
    /// </summary>
    public AudioManager(SettingsManager settings)
    {
        _settings = settings;
        Apply(settings.Current);
        _settings.Changed += Apply;
        BuildCatalog();
    }

    public AudioManager(SettingsManager settings, ContentManager content) : this(settings)
    {
        _content = content;
    }

    /// <summary>
    /// Music and sound-effect volumes are reapplied each Update, so a settings change reaches
    /// sounds that are already playing.
    /// </summary>
    private void Apply(GameSettings s)
    {
        MasterVolume = s.MasterVolume;
        SfxVolume = s.SfxVolume;
        MusicVolume = s.MusicVolume;
    }

    public void PlayMenu() => TransitionTo(MenuTrack, 1f, 1.2f, 0.4f, MusicState.MainMenu);

    /// <summary>
    /// Always crossfades to the biome track and clears any combat countdown, whatever the current
    /// state.
    /// </summary>
    public void StartExploration(BiomeId biome)
    {
        _biome = biome;
        SetAmbienceFor(biome);
        CombatTimer = 0f;
        TransitionTo(BiomeTracks[biome], 1f, 1.5f, 0.6f, MusicState.Exploration);
    }

    /// <summary>
    /// Ambience follows the biome on every call. A boss room always switches to the boss track.
    /// Other rooms switch only from None or Exploration, so Combat, Boss, MainMenu and Summary
    /// music carry on into the next room.
    /// </summary>
    public void EnterRoom(BiomeId biome, bool boss)
    {
        _biome = biome;
        SetAmbienceFor(biome);
        if (boss)
        {
            CombatTimer = 0f;
            TransitionTo(BossTrack, 1f, 0.6f, 0.5f, MusicState.Boss);
        }
        else if (State is MusicState.None or MusicState.Exploration)
        {
            TransitionTo(BiomeTracks[biome], 1f, 1.2f, 0.5f, MusicState.Exploration);
        }
    }

    /// <summary>
    /// Ignored during a boss fight. In Combat it only refreshes the countdown. From None or
    /// Exploration it also starts the combat track, and in other states the timer is set but the
    /// music does not change.
    /// </summary>
    public void MarkCombat()
    {
        if (State == MusicState.Boss) return;
        CombatTimer = CombatDecaySeconds;
        if (State is MusicState.None or MusicState.Exploration)
            TransitionTo(CombatTrack, 1f, 0.5f, 0.4f, MusicState.Combat);
    }

    /// <summary>
    /// Played at the listener, so distance 0 gives full attenuation and a centered pan; State is
    /// left unchanged.
    /// </summary>
    public void PlayerDied()
    {
        PlaySfxAt("player_death", _listener);
        FadeMusicOut(1.2f);
    }

    public void PlaySummary()
    {
        // Quieter than the score it replaces.
        TransitionTo(SummaryTrack, 0.65f, 1.5f, 0.8f, MusicState.Summary);
    }

    /// <summary>
    /// While paused, positional effects are dropped and music is ducked, but non-positional (UI)
    /// effects still play.
    /// </summary>
    public void SetPaused(bool paused) => _paused = paused;

    /// <summary>Plays a named music track, crossfading from any current track.</summary>
    public void PlayMusic(string key, bool loop = true) => TransitionTo(key, 1f, 0.8f, 0.3f, State);

    public void StopMusic() => FadeMusicOut(0.3f);

    /// <summary>
    /// State is set before the early returns, so it changes even when the track does not.
    /// </summary>
    private void TransitionTo(string key, float unitVolume, float fadeIn, float fadeOut, MusicState state)
    {
        State = state;
        var current = _musicSlots[_musicSlot];
        // Repeat requests for the playing track are ignored. A track with the same key that is
        // already fading out (ToVolume 0) is started again in the other slot.
        if (current.Active && current.Key == key && current.ToVolume > 0f) return;

        // The slots swap before the load, so if the load fails the old track still fades out and
        // the slot index stays swapped.
        var incoming = _musicSlots[1 - _musicSlot];
        _musicSlot = 1 - _musicSlot;

        if (current.Active)
        {
            // The fade-out starts from the slot's target volume, not from its level part-way
            // through a fade.
            current.FromVolume = current.ToVolume;
            current.ToVolume = 0f;
            current.FadeTime = fadeOut;
            current.Elapsed = 0f;
        }

        var sound = Load(key);
        if (sound is null) return;
        // The incoming slot may still hold a track fading out from an earlier transition; it is
        // cut off here so the slot can be reused.
        ReleaseVoice(incoming);
        var instance = sound.CreateInstance();
        instance.IsLooped = true;
        // Starts silent so the fade-in ramps from zero; Update applies the real gain on the next
        // frame.
        instance.Volume = 0f;
        instance.Play();
        incoming.Instance = instance;
        incoming.Key = key;
        incoming.FromVolume = 0f;
        // Relative level; the heard gain is the fade value × MasterVolume × MusicVolume × _duck,
        // computed in Update.
        incoming.ToVolume = unitVolume;
        incoming.FadeTime = fadeIn;
        incoming.Elapsed = 0f;
        incoming.Active = true;
        CurrentMusicKey = key;
    }

    /// <summary>
    /// Only the audible slot is faded. A slot already fading out continues on its own schedule, and
    /// State is left as it was.
    /// </summary>
    private void FadeMusicOut(float seconds)
    {
        var current = _musicSlots[_musicSlot];
        if (current.Active)
        {
            current.FromVolume = current.ToVolume;
            current.ToVolume = 0f;
            current.FadeTime = seconds;
            current.Elapsed = 0f;
        }
        CurrentMusicKey = "";
    }

    /// <summary>
    /// Same crossfade scheme as TransitionTo, but with fixed timings: 0.8 s out, 2 s in, and a
    /// target of 1 before AmbienceLevel scaling.
    /// </summary>
    private void SetAmbienceFor(BiomeId biome)
    {
        string? ambience = BiomeAmbience.TryGetValue(biome, out var key) ? key : null;
        var current = _ambienceSlots[_ambienceSlot];
        if (ambience is null)
        {
            if (current.Active)
            {
                current.FromVolume = current.ToVolume;
                current.ToVolume = 0f;
                current.FadeTime = 0.8f;
                current.Elapsed = 0f;
            }
            CurrentAmbienceKey = "";
            return;
        }
        if (current.Active && current.Key == ambience && current.ToVolume > 0f) return;

        var incoming = _ambienceSlots[1 - _ambienceSlot];
        _ambienceSlot = 1 - _ambienceSlot;
        if (current.Active)
        {
            current.FromVolume = current.ToVolume;
            current.ToVolume = 0f;
            current.FadeTime = 0.8f;
            current.Elapsed = 0f;
        }

        var sound = Load(ambience);
        if (sound is null) return;
        ReleaseVoice(incoming);
        var instance = sound.CreateInstance();
        instance.IsLooped = true;
        instance.Volume = 0f;
        instance.Play();
        incoming.Instance = instance;
        incoming.Key = ambience;
        incoming.FromVolume = 0f;
        incoming.ToVolume = 1f;
        incoming.FadeTime = 2f;
        incoming.Elapsed = 0f;
        incoming.Active = true;
        CurrentAmbienceKey = ambience;
    }

    /// <summary>
    /// Fades are linear: t = Elapsed / FadeTime, capped at 1, and a zero FadeTime jumps straight to
    /// the target. For example, from 0 to 1 over 1.5 s, after 0.75 s t = 0.5, so the volume is 0.5
    /// × scale. The scale is recomputed by the caller each frame.
    /// </summary>
    private void UpdateMusicChannels(float dt, MusicVoice[] slots, float scale)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            var voice = slots[i];
            if (!voice.Active || voice.Instance is null) continue;
            voice.Elapsed += dt;
            float t = voice.FadeTime <= 0f ? 1f : Math.Min(1f, voice.Elapsed / voice.FadeTime);
            voice.Instance.Volume = MathHelper.Lerp(voice.FromVolume, voice.ToVolume, t) * scale;
            // A slot frees its instance only once the fade is done and the target is near silence,
            // or once the instance has stopped by itself; a slot at full volume stays active.
            if (t >= 1f && (voice.ToVolume <= 0.001f || voice.Instance.State == SoundState.Stopped))
            {
                voice.Instance.Stop();
                voice.Instance.Dispose();
                voice.Instance = null;
                voice.Active = false;
                voice.Key = "";
            }
        }
    }

    // --- SFX ------------------------------------------------------------

    public void PlaySfx(string name, float volumeScale = 1f) => PlayInternal(name, null, volumeScale);

    public void PlaySfxAt(string name, Vector2 position, float volumeScale = 1f) =>
        PlayInternal(name, position, volumeScale);

    public void SetListener(Vector2 position) => _listener = position;

    /// <summary>
    /// Checks run in order: unknown name, paused positional event, cooldown, per-event voice cap,
    /// load failure, then the distance cutoff. Any failed check drops the play silently.
    /// </summary>
    private void PlayInternal(string name, Vector2? position, float volumeScale)
    {
        if (!_events.TryGetValue(name, out var ev)) return;
        if (_paused && ev.Positional) return;
        // LastPlayedAt starts at -1, so the first play passes. Later, with a cooldown of 0.08, a
        // last play at 1.00 and a call at 1.05, the gap of 0.05 is too short and the call is
        // rejected.
        if (_time - ev.LastPlayedAt < ev.CooldownSeconds) return;
        // The count includes voices that have stopped but not yet been removed by UpdateVoices.
        int live = 0;
        for (int i = 0; i < _voices.Count; i++)
            if (_voices[i].EventName == name) live++;
        if (live >= ev.MaxVoices) return;

        var sound = Load(ev.Assets[_rng.Next(ev.Assets.Length)]);
        if (sound is null) return;

        float attenuation = 1f;
        float pan = 0f;
        // Attenuation and pan apply only when a position is given and the event is positional;
        // otherwise the sound plays at full level, centered.
        if (position is Vector2 p && ev.Positional)
        {
            float dx = p.X - _listener.X;
            float dy = p.Y - _listener.Y;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            // Full volume within 200 units, falling linearly to zero at 1100. For example, a
            // distance of 650 gives 1 − 450 / 900 = 0.5. Below 0.02, beyond about 1082 units, the
            // play is skipped entirely.
            attenuation = MathHelper.Clamp(1f - (distance - 200f) / 900f, 0f, 1f);
            if (attenuation <= 0.02f) return;
            // Only horizontal offset pans, reaching fully left or right at 400 units; dx = −200
            // gives a pan of −0.5.
            pan = MathHelper.Clamp(dx / 400f, -1f, 1f);
        }

        var instance = sound.CreateInstance();
        // A uniform playback-rate ratio in [PitchMin, PitchMax), e.g. 0.95 to 1.10 for
        // player_slash.
        float pitch = (float)(_rng.NextDouble() * (ev.PitchMax - ev.PitchMin) + ev.PitchMin);
        // The catalog gives a playback-rate ratio (1 = as recorded); Pitch takes octaves (0 = as
        // recorded), so the ratio goes through log2.
        instance.Pitch = MathHelper.Clamp(MathF.Log2(pitch), -1f, 1f);
        instance.Pan = pan;
        // Stored without the settings volumes, so UpdateVoices can reapply changed SfxVolume or
        // MasterVolume to voices already playing.
        float unit = ev.Volume * volumeScale * attenuation;
        instance.Volume = unit * SfxVolume * MasterVolume;
        instance.Play();
        _voices.Add(new ActiveVoice { Instance = instance, EventName = name, UnitVolume = unit });

        // Past the global cap, recycle the oldest voice rather than the new one.
        if (_voices.Count > MaxVoices)
        {
            _voices[0].Instance.Dispose();
            _voices.RemoveAt(0);
        }
        // Stamped only after a successful start, so a play dropped by the caps or the distance
        // cutoff does not begin a cooldown.
        ev.LastPlayedAt = _time;
    }

    /// <summary>
    /// Walks backward so that RemoveAt does not skip the next voice. Finished or disposed instances
    /// are removed and the rest get the current volume. Pan is set once at start and does not
    /// follow listener movement.
    /// </summary>
    private void UpdateVoices(float dt)
    {
        float volume = SfxVolume * MasterVolume;
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            var voice = _voices[i];
            if (voice.Instance.IsDisposed || voice.Instance.State == SoundState.Stopped)
            {
                voice.Instance.Dispose();
                _voices.RemoveAt(i);
                continue;
            }
            voice.Instance.Volume = voice.UnitVolume * volume;
        }
    }

    /// <summary>
    /// Steps run in order: clock, pause duck, combat decay, music fades, ambience fades, then
    /// sound-effect cleanup.
    /// </summary>
    public void Update(float dt)
    {
        _time += dt;
        // Ease the pause duck toward its target instead of snapping, so pausing
        // fades the music down rather than cutting it.
        float targetDuck = _paused ? AmbienceLevel : 1f;
        // The duck moves at most 5 per second. At 60 fps (dt ≈ 0.0167) each step is at most about
        // 0.083, so the drop from 1 to 0.45 takes about 7 frames.
        _duck += Math.Clamp(targetDuck - _duck, -dt * 5f, dt * 5f);
        // The countdown runs only in Combat. When it expires, the music returns to the stored
        // biome's track, replacing any track started during combat.
        if (State == MusicState.Combat)
        {
            CombatTimer -= dt;
            if (CombatTimer <= 0f)
                TransitionTo(BiomeTracks[_biome], 1f, 1.2f, 0.5f, MusicState.Exploration);
        }
        UpdateMusicChannels(dt, _musicSlots, MasterVolume * MusicVolume * _duck);
        // For example, master 1, music 0.8, unpaused and in combat: 0.8 × 0.45 × 0.35 = 0.126.
        float ambienceScale = MasterVolume * MusicVolume * AmbienceLevel * _duck *
                              (State is MusicState.Combat or MusicState.Boss ? AmbienceCombatDuck : 1f);
        UpdateMusicChannels(dt, _ambienceSlots, ambienceScale);
        UpdateVoices(dt);
    }

    /// <summary>
    /// Any exception from the content load is swallowed and returns null, so a missing asset means
    /// silence rather than a crash; callers must handle null.
    /// </summary>
    private SoundEffect? Load(string key)
    {
        if (_content is null) return null;
        if (_sounds.TryGetValue(key, out var cached)) return cached;
        try { var loaded = _content.Load<SoundEffect>(key); _sounds[key] = loaded; return loaded; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Pitch values are playback-rate ratios, maxVoices caps simultaneous instances of this event,
    /// and the cooldown is in seconds of _time.
    /// </summary>
    private void Add(string name, float volume, float pitchMin, float pitchMax, int maxVoices,
        float cooldownSeconds, bool positional, params string[] assets)
    {
        _events[name] = new SfxEvent
        {
            Assets = assets,
            Volume = volume,
            PitchMin = pitchMin,
            PitchMax = pitchMax,
            MaxVoices = maxVoices,
            CooldownSeconds = cooldownSeconds,
            Positional = positional
        };
    }

    /// <summary>
    /// Argument order is: name, volume, minimum and maximum pitch ratio, per-event voice cap,
    /// cooldown in seconds, positional flag, asset paths. UI events are non-positional, so they
    /// still play while paused.
    /// </summary>
    private void BuildCatalog()
    {
        // UI ---------------------------------------------------------------
        Add("ui_navigate", 0.50f, 0.95f, 1.05f, 4, 0.04f, false, "Audio/SFX/UI/click1", "Audio/SFX/UI/click2", "Audio/SFX/UI/click3");
        Add("ui_confirm", 0.60f, 1f, 1f, 4, 0.08f, false, "Audio/SFX/Interface/confirmation_001", "Audio/SFX/Interface/confirmation_002", "Audio/SFX/Interface/confirmation_003");
        Add("ui_back", 0.55f, 1f, 1f, 4, 0.08f, false, "Audio/SFX/Interface/back_001", "Audio/SFX/Interface/back_002", "Audio/SFX/Interface/back_003");
        Add("ui_toggle", 0.50f, 1f, 1f, 4, 0.06f, false, "Audio/SFX/Interface/toggle_001", "Audio/SFX/Interface/toggle_002", "Audio/SFX/Interface/toggle_003");

        // Player -----------------------------------------------------------
        Add("player_jump", 0.70f, 0.90f, 1.10f, 3, 0.08f, true, "Audio/SFX/RPG/cloth1", "Audio/SFX/RPG/cloth2");
        Add("player_double_jump", 0.75f, 0.90f, 1.15f, 3, 0.08f, true, "Audio/SFX/RPG/cloth3", "Audio/SFX/RPG/cloth4");
        Add("player_dash", 0.6f, 0.90f, 1.10f, 3, 0.12f, true, "Audio/SFX/Interface/scratch_001", "Audio/SFX/Interface/scratch_002", "Audio/SFX/Interface/scratch_003", "Audio/SFX/Interface/scratch_004");
        Add("player_slash", 0.85f, 0.95f, 1.10f, 4, 0.07f, true, "Audio/SFX/RPG/knifeSlice", "Audio/SFX/RPG/knifeSlice2", "Audio/SFX/RPG/drawKnife1", "Audio/SFX/RPG/drawKnife2");
        Add("player_heavy_slash", 0.80f, 0.90f, 1.05f, 3, 0.1f, true, "Audio/SFX/Impact/impactWood_heavy_000", "Audio/SFX/Impact/impactWood_heavy_001", "Audio/SFX/Impact/impactWood_heavy_002", "Audio/SFX/Impact/impactPlank_medium_000");
        Add("player_special", 0.75f, 0.80f, 1.0f, 3, 0.2f, true, "Audio/SFX/Interface/glitch_001", "Audio/SFX/Interface/glitch_002", "Audio/SFX/Interface/scratch_004");
        Add("player_hit", 0.9f, 0.95f, 1.1f, 3, 0.1f, true, "Audio/SFX/Impact/impactPunch_medium_000", "Audio/SFX/Impact/impactPunch_medium_001", "Audio/SFX/Impact/impactPunch_medium_002");
        Add("player_death", 1f, 0.85f, 0.9f, 1, 0.5f, true, "Audio/SFX/Interface/bong_001");

        // Guarding ---------------------------------------------------------
        Add("guard_block", 0.80f, 1f, 1.15f, 3, 0.09f, true, "Audio/SFX/Impact/impactMetal_light_000", "Audio/SFX/Impact/impactMetal_light_001", "Audio/SFX/Impact/impactMetal_light_002");
        Add("perfect_guard", 0.85f, 1.05f, 1.20f, 3, 0.09f, true, "Audio/SFX/Interface/pluck_001", "Audio/SFX/Interface/pluck_002");
        Add("guard_break", 0.90f, 0.95f, 1.10f, 3, 0.2f, true, "Audio/SFX/Interface/glass_002", "Audio/SFX/Interface/glass_003", "Audio/SFX/Interface/glass_004", "Audio/SFX/Interface/glass_005");

        // Breakables -------------------------------------------------------
        Add("structure_hit", 0.70f, 0.90f, 1.15f, 6, 0.06f, true, "Audio/SFX/Impact/impactMining_000", "Audio/SFX/Impact/impactMining_001", "Audio/SFX/Impact/impactMining_002", "Audio/SFX/Impact/impactGeneric_light_000", "Audio/SFX/Impact/impactGeneric_light_001", "Audio/SFX/Impact/impactGeneric_light_002");
        Add("structure_crack", 0.75f, 0.95f, 1.15f, 4, 0.09f, true, "Audio/SFX/Impact/impactWood_light_000", "Audio/SFX/Impact/impactWood_light_001", "Audio/SFX/Impact/impactWood_light_002", "Audio/SFX/Impact/impactGlass_light_000", "Audio/SFX/Impact/impactGlass_light_001", "Audio/SFX/Impact/impactGlass_light_002");
        Add("structure_break_stone", 0.85f, 0.90f, 1.10f, 4, 0.12f, true, "Audio/SFX/Impact/impactMining_000", "Audio/SFX/Impact/impactMining_001", "Audio/SFX/Impact/impactMining_002", "Audio/SFX/Impact/impactPlank_medium_000", "Audio/SFX/Impact/impactPlank_medium_001", "Audio/SFX/Impact/impactPlank_medium_002");
        Add("structure_break_frost", 0.85f, 0.95f, 1.15f, 4, 0.12f, true, "Audio/SFX/Impact/impactGlass_light_000", "Audio/SFX/Impact/impactGlass_light_001", "Audio/SFX/Impact/impactGlass_light_002", "Audio/SFX/Impact/impactGlass_medium_000", "Audio/SFX/Impact/impactGlass_medium_001", "Audio/SFX/Impact/impactGlass_medium_002");
        Add("structure_break_ember", 0.90f, 0.90f, 1.05f, 4, 0.12f, true, "Audio/SFX/Impact/impactWood_heavy_000", "Audio/SFX/Impact/impactWood_heavy_001", "Audio/SFX/Impact/impactWood_heavy_002", "Audio/SFX/Impact/impactGlass_heavy_000");
        Add("structure_break_toxic", 0.80f, 0.90f, 1.10f, 4, 0.12f, true, "Audio/SFX/Impact/impactSoft_medium_000", "Audio/SFX/Impact/impactSoft_medium_001", "Audio/SFX/Impact/impactSoft_medium_002", "Audio/SFX/Impact/impactSoft_heavy_000");
        Add("structure_break_volt", 0.85f, 0.90f, 1.10f, 4, 0.12f, true, "Audio/SFX/Interface/glitch_001", "Audio/SFX/Interface/glitch_002", "Audio/SFX/Interface/glitch_003", "Audio/SFX/Impact/impactMetal_light_000", "Audio/SFX/Impact/impactMetal_light_001", "Audio/SFX/Impact/impactMetal_light_002");
        Add("structure_collapse", 1.00f, 0.90f, 1.05f, 3, 0.25f, true, "Audio/SFX/Impact/impactBell_heavy_000", "Audio/SFX/Impact/impactBell_heavy_001", "Audio/SFX/Impact/impactBell_heavy_002", "Audio/SFX/Impact/impactPlank_medium_000", "Audio/SFX/Impact/impactPlank_medium_001", "Audio/SFX/Impact/impactPlank_medium_002");

        // Enemies ----------------------------------------------------------
        Add("enemy_hit", 0.70f, 0.90f, 1.20f, 6, 0.06f, true, "Audio/SFX/Impact/impactSoft_medium_000", "Audio/SFX/Impact/impactSoft_medium_001", "Audio/SFX/Impact/impactSoft_medium_002");
        Add("enemy_death", 0.80f, 0.85f, 1.10f, 4, 0.1f, true, "Audio/SFX/RPG/dropLeather", "Audio/SFX/RPG/handleSmallLeather", "Audio/SFX/RPG/handleSmallLeather2");
        Add("enemy_split", 0.70f, 1.20f, 1.45f, 4, 0.1f, true, "Audio/SFX/RPG/dropLeather");
        Add("enemy_charge", 0.6f, 0.85f, 1.00f, 3, 0.3f, true, "Audio/SFX/RPG/creak1", "Audio/SFX/RPG/creak2", "Audio/SFX/RPG/creak3");
        Add("enemy_slam", 1.00f, 0.90f, 1.00f, 3, 0.2f, true, "Audio/SFX/Impact/impactBell_heavy_000", "Audio/SFX/Impact/impactBell_heavy_001", "Audio/SFX/Impact/impactBell_heavy_002");
        Add("enemy_part_break", 0.95f, 0.90f, 1.10f, 3, 0.15f, true, "Audio/SFX/Impact/impactPlank_medium_000", "Audio/SFX/Impact/impactPlank_medium_001", "Audio/SFX/Impact/impactPlank_medium_002", "Audio/SFX/Impact/impactWood_heavy_000", "Audio/SFX/Impact/impactWood_heavy_001", "Audio/SFX/Impact/impactWood_heavy_002");

        // Projectiles ------------------------------------------------------
        Add("projectile_fire", 0.60f, 0.95f, 1.15f, 4, 0.08f, true, "Audio/SFX/RPG/metalClick");
        Add("projectile_hit", 0.70f, 0.90f, 1.20f, 6, 0.05f, true, "Audio/SFX/Impact/impactGeneric_light_000", "Audio/SFX/Impact/impactGeneric_light_001", "Audio/SFX/Impact/impactGeneric_light_002");

        // Pickups ----------------------------------------------------------
        foreach (var name in new[] { "soul_mote_pickup", "soul_shard_pickup" })
            Add(name, 0.40f, 1.04f, 1.19f, 2, 0.075f, true, "Audio/SFX/Interface/pluck_001");
        Add("health_pickup", 0.55f, 0.93f, 1.07f, 2, 0.12f, true, "Audio/SFX/Interface/select_002");
        foreach (var name in new[] { "rare_pickup", "soul_core_pickup", "sigil_pickup", "buff_pickup", "secret_reward_pickup" })
            Add(name, 0.70f, 0.87f, 1.11f, 2, 0.15f, true, "Audio/SFX/Interface/select_003");
        Add("death_ward_break", 0.75f, 0.87f, 1f, 2, 0.15f, true, "Audio/SFX/Interface/select_003");
        Add("spirit_shield_hit", 0.45f, 1f, 1.15f, 2, 0.12f, true, "Audio/SFX/Interface/pluck_001");

        Add("essence_pickup", 0.55f, 1.07f, 1.27f, 2, 0.075f, true, "Audio/SFX/Interface/select_001", "Audio/SFX/Interface/select_002", "Audio/SFX/Interface/select_003", "Audio/SFX/Interface/pluck_001");

        Add("matter_pull", 0.50f, 0.97f, 1.11f, 2, 0.2f, true, "Audio/SFX/Interface/pluck_001");

        Add("matter_absorb", 0.45f, 1.07f, 1.23f, 3, 0.05f, true, "Audio/SFX/Interface/pluck_001", "Audio/SFX/Interface/pluck_002");

        Add("matter_deny", 0.5f, 0.78f, 1.07f, 2, 0.1f, true, "Audio/SFX/Interface/glitch_001");

        Add("matter_reforge", 0.6f, 1.11f, 1.27f, 2, 0.1f, true, "Audio/SFX/Interface/pluck_002", "Audio/SFX/Interface/select_002");
    }

    /// <summary>Compact track/voice state for the on-screen debug label.</summary>
    public string DebugMusicInfo =>
        $"music={State} track={CurrentMusicKey} ambience={CurrentAmbienceKey} combat={CombatTimer:F1}s";

    /// <summary>Steps the exploration/combat track through every bundled song, so
    /// playback quality can be judged without farming runs.</summary>
    public void DebugCycleTrack()
    {
        // IndexOf returns −1 for a key not in the list, such as the empty key after a stop, so
        // cycling starts from index 0.
        int i = Array.IndexOf(DebugTrackCycle, CurrentMusicKey);
        string next = DebugTrackCycle[(i + 1) % DebugTrackCycle.Length];
        // None is mapped to Exploration. In Combat, the chosen track is replaced when the combat
        // countdown runs out.
        TransitionTo(next, 1f, 0.3f, 0.2f, State == MusicState.None ? MusicState.Exploration : State);
    }

    public void DebugStopMusic() => FadeMusicOut(0.25f);

    /// <summary>Plays every registered event once, for an audio check.</summary>
    public void DebugPlayAllEvents()
    {
        // Positional events are placed 60 units right of the listener, giving full attenuation and
        // a pan of 0.15. Cooldowns, caps and pause still apply, so some events may not sound.
        foreach (var entry in _events)
            PlayInternal(entry.Key, entry.Value.Positional ? _listener + new Vector2(60f, 0f) : null, 1f);
    }

    /// <summary>
    /// Cuts the slot off at once with no fade and marks it free for reuse.
    /// </summary>
    private static void ReleaseVoice(MusicVoice voice)
    {
        voice.Instance?.Dispose();
        voice.Instance = null;
        voice.Active = false;
        voice.Key = "";
    }

    /// <summary>
    /// Safe to call again because of the flag. Unsubscribing stops settings changes from reaching
    /// this object. Clearing _sounds only empties the cache; the sound assets stay with the
    /// ContentManager that loaded them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _settings.Changed -= Apply;
        foreach (var voice in _voices) voice.Instance.Dispose();
        _voices.Clear();
        foreach (var voice in _musicSlots) ReleaseVoice(voice);
        foreach (var voice in _ambienceSlots) ReleaseVoice(voice);
        _sounds.Clear();
        State = MusicState.None;
        CurrentMusicKey = CurrentAmbienceKey = "";
    }

    /// <summary>
    /// A reference type, so edits through a local variable change the slot in the array directly.
    /// </summary>
    private sealed class MusicVoice
    {
        public SoundEffectInstance? Instance;
        public float FromVolume, ToVolume, FadeTime, Elapsed;
        public bool Active;
        public string Key = "";
    }

    /// <summary>
    /// A reference type, so the LastPlayedAt written through the looked-up value persists in the
    /// dictionary.
    /// </summary>
    private sealed class SfxEvent
    {
        public string[] Assets = Array.Empty<string>();
        public float Volume = 0.8f;
        public float PitchMin = 0.95f, PitchMax = 1.05f;
        public int MaxVoices = 4;
        public float CooldownSeconds = 0.06f;
        public bool Positional;
        public float LastPlayedAt = -1f;
    }

    /// <summary>
    /// Fields are set once when the voice is added; the list holds copies, so changes would have to
    /// be written back to the list.
    /// </summary>
    private struct ActiveVoice
    {
        public SoundEffectInstance Instance;
        public string EventName;
        public float UnitVolume;
    }
}
