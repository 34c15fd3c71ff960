/*
 * Checks the game's audio by scripting a Session with commands such as "click", "tap", "key",
 * "set", "order" and "wait". It then reads the AudioSources under the music player and the lines
 * the host collects in Heard. Voice looks up a music track by its clip name, and Count tallies
 * logged cues by name. Each test builds its own session, either from the menu with new
 * Session().Start() or straight into the camp with Session.Camp, sometimes with a callback that
 * sets values such as ash first.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>Music, ambience, combat loops and sound effects, as the speaker's stand-in reports them.</summary>
    public sealed class AudioTests
    {
        private static AudioSource[] MusicVoices => GameMusicPlayer.Active.GetComponentsInChildren<AudioSource>();

        /// <summary>
        /// Single fails the test when no music voice, or more than one, carries the named clip, not
        /// only when that voice's state is wrong.
        /// </summary>
        private static AudioSource Voice(string clip) => MusicVoices.Single(v => v.clip != null && v.clip.name == clip);

        /// <summary>
        /// The cue is matched between ": " and a space, so "swing" counts a line with ": swing at
        /// ..." but not one whose cue only begins with swing.
        /// </summary>
        private static int Count(Session session, string cue) => session.Host.Heard.Count(l => l.Contains(": " + cue + " "));

        [Fact]
        public void MusicFollowsTheMenuTheDayTheNightAndThePauseWithCrossFades()
        {
            var session = new Session().Start().Run("wait 3");
            Assert.True(Voice("menuMusic").isPlaying && Voice("menuMusic").volume > 0f);
            Assert.True(session.Host.Find("ForestAmbience").GetComponent<AudioSource>().isPlaying);

            session = Session.Camp().Run("wait 3");
            Assert.True(Voice("dayMusic").volume > 0f && Voice("dayMusic").isPlaying);
            // The same source is read again after nightfall, so the test expects the ambience clip
            // to be swapped on this one source.
            var ambience = session.Host.Find("AudioDirector").GetComponentsInChildren<AudioSource>(true)[0];
            Assert.Equal("dayAmbience", ambience.clip.name);

            session.Run("click StartNightButton", "wait 0.5");
            // Half a second into the night both tracks still sound, and by three seconds the day
            // track is silent, so the cross-fade ends between the two checks.
            Assert.True(Voice("nightMusic").volume > 0f && Voice("dayMusic").volume > 0f, "the tracks cross-fade");
            session.Run("wait 3");
            Assert.Equal(0f, Voice("dayMusic").volume);
            Assert.Equal("nightAmbience", ambience.clip.name);

            session.Run("click PauseButton", "wait 3");
            Assert.True(Voice("menuMusic").volume > 0f);
            Assert.Equal(0f, Voice("nightMusic").volume);
        }

        [Fact]
        public void EachEventPlaysItsCueWhereItHappens()
        {
            // With 600 ash, the first UpgradeButton on the barracks slot builds, heard at (15, 0,
            // 0); the second recruits, heard at z -2.5 from that point.
            var session = Session.Camp(d => d.ash = 600).Run("tap Slot_Barracks", "click UpgradeButton");
            Assert.Contains(session.Host.Heard, l => l.StartsWith("♪ EffectVoice") && l.Contains(": build at (15.00, 0.00, 0.00)"));
            session.Run("click UpgradeButton");
            Assert.Contains(session.Host.Heard, l => l.Contains(": recruit at (15.00, 0.00, -2.50)"));
            Assert.Contains(session.Host.Heard, l => l.StartsWith("♪ AudioDirector: uiClick (once"));

            // Recruits the second type too, selects both soldiers, orders them to the campfire and
            // starts the night, so the later fight cues have units to come from.
            session.Run("key Escape", "click RecruitType2Button", "wait 4", "tap Slot_Barracks", "click RecruitType2Button", "click UpgradeButton",
                "key Escape", "wait 8", "tap Soldier_Swords(Clone)", "tap Soldier_Archers(Clone)", "order Campfire", "wait 6", "click StartNightButton");
            var soldier = Object.FindObjectsByType<SoldierUnit>(FindObjectsSortMode.None).First();
            // Damage is dealt directly, so the death and fire-damage cues do not depend on where
            // skeletons reach.
            soldier.GetComponent<Health>().TakeDamage(1000f);
            Session.Find<Campfire>().Health.TakeDamage(20f);
            session.Run("wait 0.1");
            Assert.Contains(session.Host.Heard, l => l.Contains(": unitDeath at " + soldier.transform.position));
            Assert.Contains(session.Host.Heard, l => l.Contains(": campfireDamage at (0.00, 0.00, 0.00)"));
            // Runs one-second steps, at most 60, until no skeleton is active or pending, giving
            // the fight cues time to be logged.
            for (int i = 0; i < 60 && SkeletonAttacker.ActiveEnemies.Count + DayNightCycle.Active.PendingEnemies > 0; i++) session.Run("wait 1");
            foreach (string cue in new[] { "swing", "impact", "arrow", "skeletonDeath" })
                Assert.True(Count(session, cue) > 0, cue);
        }

        [Fact]
        public void CuesKeepTheirMinimumIntervalAndVoiceLimit()
        {
            var session = Session.Camp();
            for (int i = 0; i < 5; i++) GameAudioDirector.Play(GameSound.Swing, Vector3.zero);
            Assert.Equal(1, Count(session, "swing"));
            for (int i = 0; i < 5; i++) session.Run("wait 0.1").Host.Frames(0);
            for (int i = 0; i < 5; i++)
            {
                GameAudioDirector.Play(GameSound.Swing, Vector3.zero);
                session.Run("wait 0.07");
            }

            // Five plays 0.07 s apart, yet only three swing sources are playing at the check, so
            // the voice limit holds back the rest.
            Assert.Equal(3, Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Count(s => s.isPlaying && s.clip != null && s.clip.name == "swing"));
        }

        [Fact]
        public void FightsBringTheBattleLoopAndTheFireLoopStopsWhenItGoesOut()
        {
            var session = Session.Camp().Run("wait 1");
            var fireLoop = Session.Find<Campfire>().GetComponent<AudioSource>();
            Assert.True(fireLoop.isPlaying);
            Assert.Equal("campfireLoop", fireLoop.clip.name);
            var battle = session.Host.Find("Battle").GetComponent<AudioSource>();
            Assert.False(battle.isPlaying);

            session.Run("click StartNightButton");
            // Up to 600 steps of 0.1 s, one minute of game time, for skeletons to reach the fire.
            for (int i = 0; i < 600 && !battle.isPlaying; i++) session.Run("wait 0.1");
            Assert.True(battle.isPlaying, "skeletons fighting at the fire are heard");
            // The battle loop is placed at the fight, within 3 units of the fire at the origin.
            Assert.True(Vector3.Distance(battle.transform.position, Vector3.zero) < 3f);
            for (int i = 0; i < 60 && DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Defeated; i++) session.Run("wait 1");
            Assert.False(fireLoop.isPlaying);
            Assert.Contains(session.Host.Heard, l => l.Contains(": death at (0.00, 0.00, 0.00)"));
        }

        [Fact]
        public void AManyUnitFightBringsTheCrowdLoopInstead()
        {
            var session = Session.Camp(d => { d.cycle.day = 3; d.story.middleSeen = true; d.ash = 450; }).Run("tap Slot_Barracks",
                "click UpgradeButton", "click UpgradeButton", "wait 4", "click RecruitType2Button", "click UpgradeButton", "key Escape", "wait 8",
                "tap Soldier_Swords(Clone)", "tap Soldier_Archers(Clone)", "order Campfire", "wait 6", "click StartNightButton");
            var crowd = session.Host.Find("Crowd").GetComponent<AudioSource>();
            for (int i = 0; i < 600 && !crowd.isPlaying; i++) session.Run("wait 0.1");
            Assert.True(crowd.isPlaying);
            Assert.Equal("crowdBattleLoop", crowd.clip.name);
        }

        [Fact]
        public void VolumesScaleWhatPlaysAndPauseSilencesAllButClicks()
        {
            var session = Session.Camp().Run("click PauseButton", "click SettingsButton", "set MasterSlider 0.5", "set MusicSlider 1",
                "set EffectsSlider 0.5", "set AmbienceSlider 1", "set UiSlider 0.5", "click ApplyButton", "click ResumeButton", "wait 4");
            Assert.Equal(0.5f, AudioListener.volume, 3);
            // The expected numbers fit each slider times 0.6 at the source, with the master slider
            // on AudioListener.volume: music 1 gives 0.6, effects 0.5 gives 0.3 for impact, and UI
            // 0.5 gives the click's 0.30.
            Assert.Equal(0.6f, Voice("dayMusic").volume, 2);
            Assert.Equal(0.6f, session.Host.Find("AudioDirector").GetComponentsInChildren<AudioSource>(true)[0].volume, 2);
            GameAudioDirector.Play(GameSound.Impact, Vector3.zero);
            Assert.Equal(0.3f, Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.isPlaying && s.clip != null && s.clip.name == "impact").volume, 3);
            session.Run("click PauseButton");
            Assert.Contains(session.Host.Heard, l => l.StartsWith("♪ AudioDirector: uiClick (once, volume 0.30)"));

            Assert.True(AudioListener.pause);
            Assert.False(Session.Find<Campfire>().GetComponent<AudioSource>().isPlaying);
            GameAudioDirector.Play(GameSound.Build, Vector3.zero);
            // While paused, a build cue is dropped rather than logged.
            Assert.Equal(0, Count(session, "build"));
            session.Run("click SettingsButton");
            // The click that opens settings from the pause menu is logged without the paused mark.
            Assert.DoesNotContain(session.Host.Heard.Last(l => l.Contains("uiClick")), "(paused)");
        }
    }
}
