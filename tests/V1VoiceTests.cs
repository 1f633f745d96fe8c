/*
 * Starts the game through Host with the V1 Voice plugin and checks, trigger by trigger, which
 * voice files play and what the plugin logs. Each test moves to its own scene and waits before
 * acting, then counts the plays of one file with Plays in the output of a single Run. Tests that
 * need a line to play, be refused or cut in rely on the timing described below: a per-category
 * cooldown and a gate that lets one line play at a time.
 */
using Xunit;
using static Host;

// Every category's chance is 1 and its configurable cooldown 1 s; each voice file lasts 0.1 s, so
// the playback gate opens 0.3 s after a line starts.
public class V1VoiceTests
{
    [Fact]
    public void Load_WritesEverySectionMakesTheFoldersAndLogsTriggersAndCounts()
    {
        // FirstStart is the same start the StyleAnnouncer tests read, so both plugins' config
        // files and logs come from that one start.
        var (game, log) = FirstStart.Value;
        string config = File.ReadAllText(Path.Combine(game, "BepInEx/config/com.v1voice.mod.cfg"));
        foreach (string section in "General Hurt Kill Nailgun Parry LevelStart Respawn V2Escape EnemyTaunt Death LowHealth BossKill Slam Whiplash Coin MultiKill".Split(' '))
            Assert.Contains("[" + section + "]", config);
        Assert.Contains("ReloadKey = F9", config);
        foreach (string dir in new[] { "hurt", "multikill", "enemytaunt/default", "boss/minosprime", "boss/verycancerousrodent" })
            Assert.True(Directory.Exists(Path.Combine(game, "BepInEx/plugins/voices", dir)), dir);
        Assert.Contains("Category 'enemytaunt/default': 0 audio(s)", log);
        Assert.Contains("Trigger active: NewMovement.GetHurt (1 overload(s), postfix)", log);
        Assert.Contains("Trigger active: ItemPickUp.PickUp (pickup)", log);
    }

    [Fact]
    public void ReloadKey_PicksUpAFileAddedToAnEmptyFolder_ThenWhiplashPlaysIt()
    {
        Run("scene whiplash", "wait 1.5");
        // The whiplash folder is empty, so the trigger finds no file and logs the folder path
        // instead of playing.
        Assert.Contains("No .ogg/.wav/.mp3 in: " + Path.Combine(Plugins, "voices", "whiplash"), Run("whiplash", "wait 0.5"));
        Wav(Path.Combine(Plugins, "voices/whiplash/whiplash.wav"));
        // After a 1 s wait the cooldown is over, yet the new file does not play, because folders
        // are not read again until the reload key is pressed.
        Assert.Equal(0, Plays(Run("wait 1", "whiplash", "wait 0.5"), "whiplash.wav"));
        string log = Run("wait 1", "press F9", "whiplash", "wait 0.5");
        Assert.Contains("Voice folders rescanned; clip cache cleared.", log);
        Assert.Contains("Category 'whiplash': 1 audio(s)", log);
        Assert.Equal(1, Plays(log, "whiplash.wav"));
    }

    [Fact]
    public void Hurt_PlaysAHurtLineOncePerCooldown()
    {
        Run("scene hurt", "wait 1.5");
        Assert.Equal(1, Plays(Run("hurt 1"), "hurt.wav"));
        // The 1 s cooldown traced: the line plays at t, the hurt at t+0.5 is refused, and the hurt
        // at t+1.1 plays.
        Assert.Equal(0, Plays(Run("wait 0.5", "hurt 1"), "hurt.wav"));
        Assert.Equal(1, Plays(Run("wait 0.6", "hurt 1"), "hurt.wav"));
    }

    [Fact]
    public void Kill_SpeaksAndTauntsOncePerEnemy()
    {
        Run("scene kill", "wait 1.5");
        string log = Run("kill stray", "wait 0.5");
        Assert.Equal(1, Plays(log, "kill.wav"));
        Assert.Equal(1, Plays(log, "taunt.wav"));
        // This is the same enemy that was just killed, and calling Death on it again, well past
        // the 1 s cooldown, must give neither line, so the guard works per enemy.
        var enemy = (EnemyIdentifier)UnityEngine.Object.FindObjectOfType(typeof(EnemyIdentifier));
        Run("wait 1.5");
        enemy.Death();
        log = Run("wait 0.5");
        Assert.DoesNotContain("Trigger fired: kill", log);
        Assert.DoesNotContain("Trigger fired: enemy taunt", log);
    }

    [Fact]
    public void MultiKill_NeedsTheKillsInsideTheWindow()
    {
        Run("scene multikill", "wait 1.5");
        // Three kills in one step fall inside the multikill window, while in the next line the
        // kills are spread over 1.2 s and must not count.
        Assert.Equal(1, Plays(Run("kill a", "kill b", "kill c", "wait 0.2"), "multikill.wav"));
        Assert.DoesNotContain("Trigger fired: multikill", Run("wait 1.5", "kill a", "wait 0.6", "kill b", "wait 0.6", "kill c"));
    }

    [Fact]
    public void BossKill_PlaysTheBossesFolder_ElseTheBossRoot()
    {
        Run("scene boss", "wait 5.5");
        Assert.Equal(1, Plays(Run("kill v2", "wait 0.2"), "v2.wav"));
        // boss/minos exists but is empty.
        Assert.Equal(1, Plays(Run("wait 5.5", "kill Minos", "wait 0.2"), "boss.wav"));
    }

    [Fact]
    public void Taunt_PlaysTheEnemysOwnFolderElseDefault_BehindOneGate()
    {
        Run("scene taunt", "wait 1.5");
        Assert.Contains("Playing taunt: filth.wav", Run("kill filth", "wait 0.2"));
        // All three kills land in one step, inside the 0.3 s gate, so only the first line plays,
        // stray's default taunt.wav, and the rest are refused.
        Assert.Equal(1, Plays(Run("wait 1.5", "kill stray", "kill filth", "kill stray", "wait 0.2"), "taunt.wav"));
    }

    [Fact]
    public void Parry_CountsShotgunPelletsOnly()
    {
        Run("scene parry", "wait 1.5");
        Assert.Equal(1, Plays(Run("parry ShotgunPellet"), "parry.wav"));
        // A shotgun pellet parry counts, while a rocket parry is logged but fires no trigger.
        string log = Run("wait 1.5", "parry Rocket");
        Assert.Contains("Parry on projectile: Rocket", log);
        Assert.DoesNotContain("Trigger fired: parry", log);
    }

    [Fact]
    public void Respawn_SpeaksAtACheckpointAndOnARestartOfTheSameLevel()
    {
        Run("scene respawn1", "wait 1.5");
        Assert.Equal(1, Plays(Run("respawn"), "respawn.wav"));
        // Loading the scene already in play counts as a restart and speaks the respawn line, while
        // a different scene, reached directly or by way of the menu, does not.
        string log = Run("wait 1.5", "scene respawn1");
        Assert.Contains("Trigger fired: respawn (level restarted", log);
        Assert.Equal(1, Plays(log, "respawn.wav"));
        Assert.DoesNotContain("level restarted", Run("scene respawn2"));
        Assert.DoesNotContain("level restarted", Run("scene menu", "scene respawn2"));
    }

    [Fact]
    public void LevelStart_SpeaksOnceV1IsInTheNewLevel()
    {
        string log = Run("wait 2.1", "scene levelstart", "wait 0.5");
        Assert.Contains("V1 appeared in the scene; levelstart trigger", log);
        Assert.Equal(1, Plays(log, "levelstart.wav"));
    }

    [Fact]
    public void V2Escape_OneLineForOneEscape_ByMethodFlagOrSubtitle_InTheNamedSceneOnly()
    {
        Run("wait 20", "scene arena", "v2", "wait 1");
        string log = Run("v2 escape", "wait 1");
        Assert.Contains("V2 method called: Escape", log);
        Assert.Contains("V2 started fleeing (escaping)", log);
        Assert.Equal(1, Plays(log, "v2escape.wav"));
        // The subtitle alone, with rich-text color tags inside the line, must also set off the
        // escape line.
        Assert.Equal(1, Plays(Run("wait 20", "subtitle <color=red>Not</color> getting away this time"), "v2escape.wav"));
        Run("scene elsewhere", "v2", "wait 1");
        Assert.Contains("Ignored: the scene does not contain 'arena'", Run("v2 escape"));
    }

    [Fact]
    public void Knuckleblaster_SpeaksWhenInHandAndWhenPickedUp()
    {
        Run("wait 10", "scene knuckle", "wait 1");
        string log = Run("knuckleblaster", "wait 1");
        Assert.Contains("Knuckleblaster appeared in hand during the level.", log);
        Assert.Equal(1, Plays(log, "knuckleblaster.wav"));
        // Picking up a KnuckleblasterPickup is the second way to reach the same line.
        log = Run("wait 10", "pickup KnuckleblasterPickup", "wait 1");
        Assert.Contains("Knuckleblaster collected from the ground.", log);
        Assert.Equal(1, Plays(log, "knuckleblaster.wav"));
    }

    [Fact]
    public void Nailgun_SpeaksWhenOneAppears()
    {
        Run("scene nailgun", "wait 1.5");
        Assert.Equal(1, Plays(Run("nailgun", "wait 0.5"), "nailgun.wav"));
    }

    [Fact]
    public void Coin_SpeaksWhenOneAppears()
    {
        Run("scene coin", "wait 1.5");
        Assert.Equal(1, Plays(Run("coin", "wait 0.5"), "coin.wav"));
    }

    [Fact]
    public void Death_SpeaksOnTheDeadFlagsRise_AndZeroHpIsNotLow()
    {
        Run("wait 5", "scene death", "wait 1");
        string log = Run("hurt 100", "wait 0.5");
        Assert.Equal(1, Plays(log, "death.wav"));
        // Falling straight to zero HP fires the death line but not the lowhp line.
        Assert.DoesNotContain("Trigger fired: lowhp", log);
        // Further hurt while dead gives no second death line, because the trigger answers the dead
        // flag's rise, and the flag rises again only after the respawn below.
        Assert.DoesNotContain("Trigger fired: death", Run("wait 5", "hurt 1", "wait 0.5"));
        Assert.Equal(1, Plays(Run("respawn", "wait 0.5", "hurt 100", "wait 0.5"), "death.wav"));
    }

    [Fact]
    public void LowHealth_SpeaksOnceWhenHpFallsToTheThreshold()
    {
        Run("scene lowhp", "wait 1.5");
        Assert.Equal(1, Plays(Run("hurt 75", "wait 0.5"), "lowhp.wav"));
        // Hurt that takes HP further below the threshold, after the cooldown has passed, does not
        // speak again.
        Assert.DoesNotContain("Trigger fired: lowhp", Run("wait 1.5", "hurt 5", "wait 0.5"));
    }

    [Fact]
    public void Slam_Speaks()
    {
        Run("scene slam", "wait 1.5");
        Assert.Equal(1, Plays(Run("slam"), "slam.wav"));
    }

    [Fact]
    public void Playback_OneLineAtATime_ForcedLinesCutIn_ClipsCached_BadFilesLogged()
    {
        Run("scene playback", "wait 5.5");
        // The kill line is refused while the hurt line plays, so its cooldown does not start.
        string log = Run("hurt 1", "kill stray");
        Assert.Equal(1, Plays(log, "hurt.wav"));
        Assert.Equal(0, Plays(log, "kill.wav"));
        Assert.Equal(1, Plays(Run("wait 0.5", "kill stray"), "kill.wav"));
        // The respawn line cuts in while the hurt line is still within its 0.3 s gate.
        log = Run("wait 1.5", "hurt 1", "respawn");
        Assert.Equal(1, Plays(log, "respawn.wav"));
        // The absence of a Loading line for hurt.wav means the clip that played came from the
        // cache.
        Assert.DoesNotContain("Loading: " + new Uri(Path.Combine(Plugins, "voices/hurt/hurt.wav")).AbsoluteUri, log);
        log = Run("wait 1", "kill minotaur", "wait 0.5");
        // ManualLogSource.Log pads the level to seven characters, giving "Error  ".
        Assert.Contains("[Error  :V1 Voice] Failed to load " + Path.Combine(Plugins, "voices/boss/minotaur/bad.wav"), log);
        Assert.DoesNotContain("TempAudio_bad", log);
    }
}
