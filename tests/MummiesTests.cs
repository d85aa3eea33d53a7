/*
 * Plays the Mummies game end to end. Play runs its entry point with the commands as console lines
 * and returns everything it printed, and each test looks for lines printed by the game and the
 * engine stubs, such as menu events, labels, sounds and scores. Each test instance sets
 * MUMMIES_SAVES to a folder of its own, so saves carry over between the Play calls of one test but
 * not to other tests, and Dispose deletes that folder. Scripts of wait, fire, look and walk
 * commands drive the levels, and Commands takes each "purchase" line before the game sees it.
 */
namespace Tests
{
  using System;
  using System.IO;
  using System.Linq;
  using Engine;
  using Engine.Games.Action;
  using Engine.Input.API;
  using Mummies;
  using Xunit;

  /// <summary>Starts the game as its Program does, types commands into it and reads what it prints.</summary>
  public class MummiesTests : IDisposable
  {
    /// <summary>
    /// A new Guid for each test instance keeps each test's saves apart.
    /// </summary>
    private readonly string _saves = Path.Combine(Path.GetTempPath(), "mummies-" + Guid.NewGuid());

    public MummiesTests()
    {
      // The stubs read this variable every time they need the save folder, so profiles and local
      // scores go here from the first Play on.
      Environment.SetEnvironmentVariable("MUMMIES_SAVES", _saves);
    }

    public void Dispose()
    {
      CPlatform.Reset();
      // A test that saved nothing may leave no folder behind.
      if (Directory.Exists(_saves))
      {
        Directory.Delete(_saves, true);
      }
    }

    /// <summary>Input in which a line "purchase" is the test's own call that marks the game purchased.</summary>
    private class Commands : StringReader
    {
      /// <summary>
      /// The commands are joined with "\n", so each ReadLine gives one command and null once they
      /// run out.
      /// </summary>
      public Commands(string[] lines)
        : base(string.Join("\n", lines))
      {
      }

      public override string ReadLine()
      {
        string line = base.ReadLine();
        // The "purchase" line is swallowed and the next line is returned in its place, so a second
        // "purchase" right after it would reach the game. A "purchase" at the end of the input
        // returns null.
        if (line == "purchase")
        {
          CPlatform.MarkPurchased();
          line = base.ReadLine();
        }

        return line;
      }
    }

    private static string Play(params string[] commands)
    {
      var output = new StringWriter();
      // Console.In and Console.Out are swapped for the run and put back in finally, so a run that
      // throws still leaves the console as it was for the next test.
      var (stdin, stdout) = (Console.In, Console.Out);
      Console.SetIn(new Commands(commands));
      Console.SetOut(output);
      try
      {
        // The entry point is called with no arguments, as a plain start of the program would be.
        typeof(CMainMenu).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
      }
      finally
      {
        Console.SetIn(stdin);
        Console.SetOut(stdout);
      }

      return output.ToString();
    }

    // Turns off aiming assistance, so that a look turns at the template's look speed.
    private static readonly string[] NoAimingAssistance = { "press Options", "spin AimingAssistance 0", "cancel" };

    // Wins the first level: three pistol shots at the mummy ahead, then bursts at the ones left and right.
    private static readonly string[] WinLevel1 =
    {
      "wait 2", "fire on", "wait 0.1", "fire off", "wait 0.3", "fire on", "wait 0.1", "fire off", "wait 0.3", "fire on", "wait 0.1", "fire off",
      "look -1 0", "wait 0.5", "look 0 0", "switch", "fire on", "wait 1.5", "fire off", "look 1 0", "wait 1", "look 0 0", "fire on", "wait 1.5", "fire off", "wait 5",
    };

    // Wins the second level: the three mummies come at once, ahead, left and right.
    private static readonly string[] WinLevel2 =
    {
      "wait 1.5", "fire on", "wait 0.9", "fire off", "look -1 0", "wait 0.6", "look 0 0", "fire on", "wait 0.9", "fire off",
      "look 1 0", "wait 1.17", "look 0 0", "fire on", "wait 0.9", "fire off", "wait 5",
    };

    /// <summary>
    /// Flattens strings and string arrays into one command list: Script(NoAimingAssistance, "press
    /// DemoLevel1") gives four lines. Any other argument type fails the cast.
    /// </summary>
    private static string[] Script(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();

    /// <summary>
    /// Drops empty lines and a trailing '\r', so output with Windows line ends still compares
    /// equal.
    /// </summary>
    private static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    [Fact]
    public void StartShowsTheDemoMainMenu()
    {
      var lines = Lines(Play("exit"));
      // Without a purchase or a saved game, the menu hides ResumeGame and NewGame, and "exit" adds
      // no line of its own.
      Assert.Equal(new[] { "open MainMenu", "hidden MainMenu.ResumeGame", "hidden MainMenu.NewGame" }, lines);
    }

    [Fact]
    public void UnlockIsNotAllowedWithoutSignIn()
    {
      // The console controller cannot purchase, so Unlock opens the not-allowed dialog, "accept"
      // closes it and no marketplace line appears. NewGame is hidden in the demo, so pressing it
      // prints "no button NewGame".
      var lines = Lines(Play("jump", "press Unlock", "accept", "press NewGame"));
      Assert.Contains("unknown command: jump", lines);
      Assert.Contains("open PurchaseNotAllowedDialog", lines);
      Assert.Contains("close PurchaseNotAllowedDialog", lines);
      Assert.DoesNotContain(lines, l => l.StartsWith("marketplace"));
      Assert.Equal("no button NewGame", lines.Last());
    }

    [Fact]
    public void OptionsAreSavedAndReadBackAfterARestart()
    {
      // Music starts at the profile's default of 8, Rumble has no spinner in Options so its
      // command is refused, and leaving with "cancel" saves. The second run shows the values saved
      // by the first and, with nothing changed, prints no save.
      var first = Lines(Play("press Options", "spin MusicVolume 3", "spin InvertYAxis 1", "spin Rumble 5", "cancel"));
      Assert.Contains("spinner Options.MusicVolume = 8", first);
      Assert.Contains("no spinner Rumble", first);
      Assert.Contains("profile saved", first);
      var second = Lines(Play("press Options", "cancel"));
      Assert.Contains("spinner Options.MusicVolume = 3", second);
      Assert.Contains("spinner Options.InvertYAxis = 1", second);
      Assert.DoesNotContain("profile saved", second);
    }

    [Fact]
    public void ScoreBoardTogglesLocalAndGlobalAndClosesOnAccept()
    {
      Directory.CreateDirectory(_saves);
      // Seven local rows for game mode 1, stage 0, in the tab format the stub reads: P1 with 100
      // up to P7 with 700.
      File.WriteAllLines(Path.Combine(_saves, "LocalScores.txt"), Enumerable.Range(1, 7).Select(i => "1\t0\tP" + i + "\t" + i * 100));
      // The stick is held down for half a second to scroll, "y" switches to the global board, and
      // "accept" closes it.
      var lines = Lines(Play("press ScoreBoard", "walk 0 -1", "wait 0.5", "y", "accept"));
      Assert.Contains("label ScoreBoard.Description: Tomb raiders: total scores", lines);
      // Ranks are right-aligned in 3 columns, names left-aligned in 16 and scores right-aligned in
      // 9.
      Assert.Contains(string.Format("label ScoreBoard.Row0: {0,3}   {1,-16}   {2,9}", 1, "P7", 700), lines);
      // The stick scrolls down to the last rows, one a delay.
      Assert.Contains(string.Format("label ScoreBoard.Row0: {0,3}   {1,-16}   {2,9}", 2, "P6", 600), lines);
      // Row4 showing rank 7 means a scroll of 2 rows, which with seven scores is possible only if
      // five rows are shown; rank 2 in Row0 is the step in between.
      Assert.Contains(string.Format("label ScoreBoard.Row4: {0,3}   {1,-16}   {2,9}", 7, "P1", 100), lines);
      Assert.Contains("shown ScoreBoard.UpArrow", lines);
      Assert.Contains("hidden ScoreBoard.DownArrow", lines);
      // The global title is hidden on the local board and shown after "y", which also hides the
      // local title.
      Assert.Contains("hidden ScoreBoard.GlobalTitle", lines);
      Assert.Contains("shown ScoreBoard.GlobalTitle", lines);
      Assert.Contains("hidden ScoreBoard.LocalTitle", lines);
      Assert.Equal("close ScoreBoard", lines.Last());
    }

    [Fact]
    public void ABrokenDataFileIsReported()
    {
      // The game's data file in the build output is cut down to an unclosed root element. Other
      // tests read the same file, so finally writes it back even when the assertion fails.
      string file = Path.Combine(AppContext.BaseDirectory, "Content", "ActionGameParams.xml");
      string data = File.ReadAllText(file);
      File.WriteAllText(file, "<ActionGameParams>");
      try
      {
        Assert.StartsWith("exception: System.Xml.XmlException", Play("exit"));
      }
      finally
      {
        File.WriteAllText(file, data);
      }
    }

    [Fact]
    public void PurchaseShowsTheFullVersion()
    {
      // The purchase is marked before "exit" reaches the game, so the menu shows the full version
      // and the confirmation dialog is the last thing printed.
      var lines = Lines(Play("purchase", "exit"));
      Assert.Contains("shown MainMenu.NewGame", lines);
      Assert.Contains("hidden MainMenu.DemoLevel1", lines);
      Assert.Contains("hidden MainMenu.Unlock", lines);
      Assert.Equal("open PurchaseConfirmationDialog", lines.Last());
    }

    [Fact]
    public void ADemoLevelLoadsSpawnsAndIsWon()
    {
      // Aiming assistance is turned off first so that the looks in WinLevel1 turn by a known
      // amount. After the level is won, "accept" leaves the results and the score board shows the
      // new score.
      var output = Play(Script(NoAimingAssistance, "press DemoLevel1", WinLevel1, "accept", "press ScoreBoard"));
      var lines = Lines(output);
      Assert.Contains("label Loading.LevelDescription: The first tomb: the mummies wake.", lines);
      Assert.Contains("shown Loading.Pistol", lines);
      Assert.DoesNotContain("shown Loading.AK47", lines);
      Assert.Contains("Mummy1 shown at (0, 0, 8)", lines);
      Assert.Contains("Mummy2 shown at (6, 0, 6)", lines);
      Assert.DoesNotContain(lines, l => l.EndsWith("(0, 0, 60)"));
      // The third mummy comes only after a kill: two at once at the most.
      Assert.True(Array.IndexOf(lines, "Mummy1 animation Death") < Array.IndexOf(lines, "Mummy3 shown at (-6, 0, 6)"));
      Assert.Contains("level 1: Finishing, won", lines);
      // The level score is the last word of the local score line; it is right-aligned in 6 columns
      // on the results screen and in 9 on the board.
      string score = lines.First(l => l.StartsWith("local score Player1 ")).Split(' ').Last();
      Assert.Contains("label LevelResults.LevelScore:   Level score: " + score.PadLeft(6), lines);
      Assert.Contains(lines, l => l.StartsWith("label LevelResults.LevelTime:    Level time:  0m0"));
      Assert.Contains(string.Format("label ScoreBoard.Row0:   1   Player1            {0,9}", score), lines);
      // The search skips the first line, which is the main menu opened at start-up.
      Assert.True(Array.IndexOf(lines, "close DemoGameMode") < Array.IndexOf(lines, "open MainMenu", 1));
    }

    [Fact]
    public void BotsChaseAttackFlinchDieAndHide()
    {
      // One pistol shot after 2 seconds, then 4 seconds of waiting, let Mummy1 reach the player
      // and attack. Two more shots kill it, and the player then walks back for 5 seconds.
      var lines = Lines(Play(Script(NoAimingAssistance, "press DemoLevel1", "wait 2", "fire on", "wait 0.1", "fire off", "wait 4",
        "fire on", "wait 0.1", "fire off", "wait 0.3", "fire on", "wait 0.1", "fire off", "walk 0 -1", "wait 5", "exit")));
      Assert.Contains(lines, l => l.StartsWith("sound MummyChase at"));
      Assert.Contains("Pistol shot hit Mummy1", lines);
      Assert.Contains("Mummy1 animation Hit", lines);
      Assert.Contains("Mummy1 animation Attack", lines);
      Assert.Contains(lines, l => l.StartsWith("Player1 damage 5 of 100"));
      Assert.Contains("label HUD.Damage: Damage 5/100", lines);
      Assert.Contains("Mummy1 animation Death", lines);
      Assert.Contains(lines, l => l.StartsWith("sound MummyFall at"));
      // Only lines after the death animation are searched, so the hiding must come after the
      // death.
      Assert.Contains("Mummy1 hidden", lines.SkipWhile(l => l != "Mummy1 animation Death"));
    }

    [Fact]
    public void PlayerRunsFiresReloadsAndSwitches()
    {
      // Level 2 starts with the MP5, and one shot takes its magazine from 30 to 29. The 2.1-second
      // wait lets the reload finish and refill the magazine to 30 from the 90 in reserve. After
      // the switch, the Pistol shows 7/32 and its light goes on and then off again.
      var lines = Lines(Play(Script("press DemoLevel2", "wait 0.1", "fire on", "wait 0.1", "fire off", "reload", "wait 2.1", "switch", "fire on",
        "wait 0.2", "fire off", "wait 0.3", "camera", "walk 0 1", "run on", "wait 1", "exit")));
      Assert.Contains("label HUD.Ammo: MP5 30/90", lines);
      Assert.Contains("light MP5Light on", lines);
      Assert.Contains("label HUD.Ammo: MP5 29/90", lines);
      Assert.Contains("MP5 reloading", lines);
      Assert.Contains(lines, l => l.StartsWith("MP5 reloaded: 30/8"));
      Assert.Contains("Player1 weapon Pistol", lines);
      Assert.Contains("label HUD.Ammo: Pistol 7/32", lines);
      Assert.Contains("light PistolLight off", lines.SkipWhile(l => l != "light PistolLight on"));
      // In the other camera the player does not walk: no step is heard.
      Assert.DoesNotContain(lines, l => l.StartsWith("sound PlayerFootStep"));
      // Running is twice as fast as walking at first, and slows as the endurance drains.
      var steps = Lines(Play("press DemoLevel2", "walk 0 1", "run on", "wait 6", "exit")).Where(l => l.StartsWith("sound PlayerFootStep")).ToArray();
      Assert.Equal("sound PlayerFootStep at (0, 0, 0.2)", steps[0]);
      // The number is parsed with the invariant culture, so a machine that writes a decimal comma
      // does not break the check.
      Assert.InRange(float.Parse(steps.Last().Split(' ').Last().TrimEnd(')'), System.Globalization.CultureInfo.InvariantCulture), 18f, 22f);
      // The flashlight follows the view: a look to the left turns it to +X.
      Play("press DemoLevel2", "look -1 0", "wait 0.5", "exit");
      // The light is read from SceneManager after the run, so this check relies on the run's
      // FlashLight still being held there. A forward X above 0.3 means the light turned toward +X.
      Assert.True(Engine.Graphics.API.SceneManager.GetLight("FlashLight").Transform.Forward.X > 0.3f);
    }

    [Fact]
    public void ALossLetsTheFallenPlayerReplayOrLeave()
    {
      // With no shot fired for 20 seconds, the mummies deal the full 100 damage and the level is
      // lost. "accept" on the results replays the level, "start" pauses it, and Quit goes back to
      // the main menu.
      var lines = Lines(Play("press DemoLevel1", "wait 20", "accept", "wait 1", "start", "press Quit", "exit"));
      Assert.Contains("Player1 damage 100 of 100", lines);
      Assert.Contains("level 1: Finishing, lost", lines);
      Assert.Contains("hidden LevelResults.LevelCompleted", lines);
      // Only lines after the results close belong to the replay.
      var replay = lines.SkipWhile(l => l != "close LevelResults").ToArray();
      Assert.Contains("level 1: Playing", replay);
      Assert.Contains("Mummy1 shown at (0, 0, 8)", replay);
      Assert.Contains("game mode DemoGameMode: paused", replay);
      Assert.Contains("close DemoGameMode", replay);
      Assert.Contains("open MainMenu", replay);
      // Here "cancel" on the results leaves the level and goes straight back to the demo main
      // menu.
      var leave = Lines(Play("press DemoLevel1", "wait 20", "cancel", "exit"));
      Assert.Equal("hidden MainMenu.NewGame", leave.Last());
    }

    [Fact]
    public void TheFullGameGoesOnLevelByLevelToTheEpilogue()
    {
      // The confirmation dialog that follows the purchase is accepted before New game is pressed,
      // and then both levels are won in a row.
      var lines = Lines(Play(Script("purchase", "accept", NoAimingAssistance, "press NewGame", WinLevel1, "accept", WinLevel2, "accept")));
      Assert.Contains("game mode SinglePlayerGameMode: level 2", lines);
      Assert.Contains("level 2: Finishing, won", lines);
      int[] scores = lines.Where(l => l.StartsWith("local score Player1 ")).Select(l => int.Parse(l.Split(' ').Last())).ToArray();
      string level2 = lines.Last(l => l.StartsWith("label LevelResults.LevelScore:")).Split(' ').Last();
      // Local scores add up: the second equals the first plus the level 2 score.
      Assert.Equal(scores[0] + int.Parse(level2), scores[1]);
      Assert.Contains("open Epilogue", lines);
      Assert.Contains("sound EpilogueVoice", lines);
      Assert.Equal("close Epilogue", lines.Last());
    }

    [Fact]
    public void ResumeStartsAtTheNextLevelAndNewGameAsksFirst()
    {
      // The first run wins level 1 and leaves from the results, and the next run then resumes at
      // level 2.
      Play(Script("purchase", "accept", NoAimingAssistance, "press NewGame", WinLevel1, "cancel"));
      var resume = Lines(Play("purchase", "accept", "press ResumeGame", "exit"));
      Assert.Contains("game mode SinglePlayerGameMode: level 2", resume);
      var newGame = Lines(Play("purchase", "accept", "press NewGame", "accept", "exit"));
      Assert.Contains("open OverwriteSavedGameDialog", newGame);
      Assert.Contains("game mode SinglePlayerGameMode: level 1", newGame);
      // Accepting the overwrite sets the unlocked levels back to 1.
      Assert.Equal(1, ControllerManager.GetProfileData<CProfileData>(0).UnlockedLevels);
    }

    [Fact]
    public void ProfileKeepsScoresAndSettingsAndResetsScoresOfAnotherLevelCount()
    {
      // GetProfileData makes a profile of the class that CActionGame.Current names, so the game is
      // run once first.
      Play("exit");
      var profile = ControllerManager.GetProfileData<CProfileData>(0);
      // Before InitLevelScores no score is kept, so the total stays 0.
      profile.SetLevelScore(0, 500);
      Assert.Equal(0, profile.GetTotalScore());
      // With two levels, the score at index 2 is dropped: 500 + 700 = 1200.
      profile.InitLevelScores(2);
      profile.SetLevelScore(0, 500);
      profile.SetLevelScore(1, 700);
      profile.SetLevelScore(2, 900);
      profile.AimingSensitivityX = 2;
      profile.UnlockedLevels = 3;
      profile.Save();
      Play("exit");
      var loaded = ControllerManager.GetProfileData<CProfileData>(0);
      Assert.Equal(1200, loaded.GetTotalScore());
      Assert.Equal(2, loaded.AimingSensitivityX);
      Assert.Equal(3, loaded.UnlockedLevels);
      // InitLevelScores with the same count keeps the scores; with a different count it sets them
      // back to 0.
      loaded.InitLevelScores(2);
      Assert.Equal(1200, loaded.GetTotalScore());
      loaded.InitLevelScores(3);
      Assert.Equal(0, loaded.GetTotalScore());
      loaded.SetLevelScore(2, 50);
      // ClearLevelScores zeroes the scores and also sets UnlockedLevels back to 1.
      loaded.ClearLevelScores();
      Assert.Equal(0, loaded.GetTotalScore());
      Assert.Equal(1, loaded.UnlockedLevels);
    }
  }
}
