using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using ifapp.Game.Scenes.Story;
using InFalsusAdvVN;
using Str;
using UnityEngine.InputSystem;
using Xunit;
using static Il2CppInterop.Runtime.IL2CPP;

// Each test starts the game and loads the plug-in as a new process would (Host.Start), so the
// plug-in's static state, its patches and the files it keeps are set back to a first launch.
public class PluginTests
{
    private static readonly string Config = Path.Combine(Directory.GetCurrentDirectory(), Plugin.Guid + ".cfg");
    /// <summary>
    /// Holds the last chosen story language by name, as the memory test reads back "Japanese"; it
    /// sits next to the plug-in assembly, not in the working directory.
    /// </summary>
    private static readonly string Remembered = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "InFalsusAdvVN.last");
    /// <summary>
    /// Rows pair with assertions as follows: row 0 is the speaker, rows 1 and 2 are story lines and
    /// row 4 is the phone message. Columns 1, 2, 4 and 5 hold the English, Japanese, Traditional
    /// and Simplified Chinese text.
    /// </summary>
    private static readonly string[][] T = Host.Table;

    /// <summary>
    /// Replaced on each Launch, so Logged counts only messages since the latest launch.
    /// </summary>
    private StringWriter _log;

    // settings: "Section.Key = value"; none means no config file.
    private void Launch(string[][] table = null, bool keepRemembered = false, params string[] settings)
    {
        // The memory test keeps this file across a relaunch to see it restored.
        if (!keepRemembered)
            File.Delete(Remembered);
        File.Delete(Config);
        // Each setting gets its own section header, split at the first dot:
        // "Scroll.WheelDownAdvances = false" appends "[Scroll]\nWheelDownAdvances = false\n".
        foreach (var setting in settings)
            File.AppendAllText(Config, $"[{setting[..setting.IndexOf('.')]}]\n{setting[(setting.IndexOf('.') + 1)..]}\n");
        // Removes every patch under the plug-in's Harmony id so Host.Start patches clean methods
        // again.
        new Harmony("tests").UnpatchAll("aria.infalsus.advvn.storyloc");
        foreach (var type in new[] { typeof(Plugin), typeof(StoryLocalizationPatch), typeof(WheelListener) })
        {
            // Nulls every mutable static, which leaves value-type fields at their default, so the
            // three statics below are set to their launch values afterwards.
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsLiteral && !field.IsInitOnly)
                    field.SetValue(null, null);
        }
        // Plugin's initialised statics, as a new process has them.
        foreach (var (name, value) in new (string, object)[] { ("_index", -1), ("_hotkey", Key.L), ("_lastGameLocalization", -1) })
            typeof(Plugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        // Swapped in before Host.Start so the startup messages are captured too.
        Console.SetOut(_log = new StringWriter());
        Host.Start(table);
    }

    private void Launch(params string[] settings) => Launch(null, false, settings);

    /// <summary>
    /// The text is escaped so dots, parentheses and arrows in messages match literally; the result
    /// counts non-overlapping occurrences.
    /// </summary>
    private int Logged(string text) => Regex.Matches(_log.ToString(), Regex.Escape(text)).Count;

    /// <summary>
    /// First throws if Host lists no set with that name.
    /// </summary>
    private static nint Renderer(string set) => Host.Sets().First(s => s.Name == set).Renderer;

    /// <summary>
    /// Characters of the current line revealed so far, read from the scene's text box state.
    /// </summary>
    private static int Revealed => GetInt(Get(Get(Host.Scene.Pointer, "_state"), "textBox"), "displayCount");

    [Fact]
    public void Loading_writes_the_config_binds_the_game_and_installs_four_hooks()
    {
        Launch();
        Assert.True(StoryLocalizationPatch.Installed);
        Assert.Equal(1, Logged("InFalsusAdvVN bindings resolved."));
        Assert.Equal(1, Logged("StoryLocalizationPatch installed on 4 story-localization hook(s)."));
        Assert.Equal(1, Logged("Hotkey behaviour injected."));
        // Ten lines of the form "Key = value" means ten settings were written with their defaults.
        Assert.Equal(10, File.ReadAllLines(Config).Count(l => Regex.IsMatch(l, @"^\w+ = ")));
    }

    [Fact]
    public void Config_rules_fall_back_accept_aliases_drop_duplicates_and_default_an_empty_order()
    {
        // "jp" and "ja" both mean Japanese, so the second is dropped and only two languages
        // remain.
        Launch("LanguageSwitch.Hotkey = Nope", "LanguageSwitch.LanguageOrder = jp, zh-hant, ja");
        Assert.Equal(1, Logged("Unknown hotkey 'Nope'; falling back to L."));
        Assert.Equal(1, Logged("languages = Japanese, ChineseTC" + Environment.NewLine));

        // An order made only of unknown names ends up empty and takes the fallback pair.
        Launch("LanguageSwitch.LanguageOrder = xx");
        Assert.Equal(1, Logged("Ignoring unknown language 'xx'."));
        Assert.Equal(1, Logged("LanguageOrder was empty; defaulting to English, ChineseSC."));

        // With F6 bound, L does nothing at all.
        Launch("LanguageSwitch.Hotkey = F6");
        Host.Input("L");
        Assert.Equal(0, Logged("Story language"));
        Host.Input("F6");
        Assert.Equal(1, Logged("Story language -> ChineseSC"));
    }

    [Fact]
    public void Hotkey_switches_the_line_and_speaker_keeping_the_revealed_count_and_the_game_setting()
    {
        Launch();
        Host.Input("click");
        Host.Input("L");
        Assert.Equal(T[1][5], Text(Renderer("chinese"), "_text"));
        Assert.Equal(T[1][1].Length, Revealed);
        Assert.Equal(Revealed, GetInt(Renderer("chinese"), "_maxVisibleCharacters"));
        Assert.Equal(T[1][5], Text(Get(Get(Host.Scene.Pointer, "_state"), "textBox"), "currentText"));
        Assert.Equal(T[0][5], Text(Get(Host.Scene.Pointer, "_nameContainer"), "_name"));
        Assert.Equal(Strings.Localization.English, Strings.targetLocalization);
        Assert.Equal(1, Logged("On-screen text refreshed."));
        Assert.Equal(1, Logged("Speaker name refreshed."));

        // Holding L for five frames switches only once, so together with the first switch and the
        // two presses after it there are four switches, which wrap the cycle back to English.
        Keyboard.current.Press(Key.L, true);
        Host.Frames(5);
        Keyboard.current.Press(Key.L, false);
        Host.Frames(1);
        Host.Input("L");
        Host.Input("L");
        Assert.Matches("-> ChineseSC.*-> Japanese.*-> ChineseTC.*-> English", _log.ToString().Replace(Environment.NewLine, " "));
        Assert.Equal(4, Logged("Story language ->"));
    }

    [Fact]
    public void Hotkey_keeps_the_text_without_a_translation_and_does_nothing_outside_a_story()
    {
        // Rows are cloned so nulling one cell leaves the shared Host.Table untouched for other
        // tests.
        var table = T.Select(row => (string[])row.Clone()).ToArray();
        table[1][5] = null;
        Launch(table);
        Host.Input("L");
        Assert.Equal(1, Logged("No Simplified Chinese text for this line in the game data."));
        Assert.Equal(T[1][1], Text(Renderer("english"), "_text"));
        // Without a translation the English set stays the one shown.
        Assert.Contains("active sets english,", Host.Screen());

        Host.Input("leave-story");
        // Outside a story the hotkey must not even log.
        string before = _log.ToString();
        Host.Input("L");
        Assert.Equal(before, _log.ToString());
    }

    [Fact]
    public void Next_line_and_phone_message_come_in_the_story_language_while_the_setting_stays()
    {
        Launch("LanguageSwitch.LanguageOrder = jp");
        foreach (var input in new[] { "L", "click", "click" })
            Host.Input(input);
        // The next line is drawn by the Japanese set although the game setting stays English.
        Assert.StartsWith($"[japanese] \"{T[2][2]}\"", Host.Screen());
        Assert.Equal(T[0][2], Text(Get(Host.Scene.Pointer, "_nameContainer"), "_name"));
        Host.Input("click");
        Host.Input("click");
        // Phone rows read "speaker: message".
        Assert.Equal($"{T[0][2]}: {T[4][2]}", Host.Rows<PhoneChatContainer>());
        Assert.Equal(Strings.Localization.English, Strings.targetLocalization);
    }

    [Fact]
    public void A_change_in_the_game_options_ends_the_override()
    {
        Launch();
        Host.Input("L");
        Host.Input("game-lang:ChineseTraditional");
        Assert.Equal(1, Logged("Game language changed to Traditional Chinese; story text follows the game setting again."));
        Host.Input("click");
        Host.Input("click");
        // After the options change, column 4 (Traditional) is shown rather than the plug-in's
        // choice.
        Assert.StartsWith($"[chinese] \"{T[2][4]}\"", Host.Screen());
    }

    [Fact]
    public void The_chosen_set_draws_the_line_and_others_are_hidden_only_when_managed()
    {
        // Korean maps to the english set drawing column 3, and sc to the chinese set.
        Launch("LanguageSwitch.LanguageOrder = jp, ko, sc");
        Host.Input("L");
        Assert.Contains($"[japanese] \"{T[1][2]}\"", Host.Screen());
        // Unmanaged visibility leaves the english set active beside the chosen one.
        Assert.Contains("active sets english,japanese |", Host.Screen());
        Host.Input("L");
        Assert.Contains($"[english] \"{T[1][3]}\"", Host.Screen());
        Host.Input("L");
        Assert.Contains($"[chinese] \"{T[1][5]}\"", Host.Screen());

        Launch("LanguageSwitch.ManageRendererVisibility = true", "LanguageSwitch.LanguageOrder = jp");
        Host.Input("L");
        Assert.Contains("active sets japanese |", Host.Screen());
    }

    [Fact]
    public void Wheel_down_advances_wheel_up_opens_the_log_and_right_click_closes_it()
    {
        Launch();
        // The wheel listener needs a few frames before it is injected.
        Host.Frames(30);
        Assert.Equal(1, Logged("Wheel listener injected."));
        Host.Input("wheel-down");
        Assert.Equal(T[1][1].Length, Revealed);
        Host.Input("wheel-down");
        Assert.Equal(T[2][1], Text(Renderer("english"), "_text"));
        Assert.Equal(3, Revealed);
        Assert.Equal(2, Logged("Wheel down -> next line."));
        Host.Input("wheel-up");
        Assert.Equal($"Aria: {T[1][1]} / Aria: {T[2][1]}", Host.Rows<ChatLogContainer>());
        Host.Input("right-click");
        Assert.Null(Host.Rows<ChatLogContainer>());
        Assert.Equal(1, Logged("Right click -> LOG panel closed."));
    }

    [Fact]
    public void Gestures_wait_for_a_story_respect_an_open_log_and_their_settings()
    {
        Launch();
        // With the story scene inactive no listener is injected; reactivating it allows injection.
        Host.Input("leave-story");
        Host.Frames(60);
        Assert.Equal(0, Logged("Wheel listener injected."));
        Host.Scene.gameObject.SetActive(true);
        Host.Frames(60);
        // Once the log is open, wheel-down and a second wheel-up are ignored, and the second
        // right-click finds nothing to close.
        Host.Input("wheel-up");
        Host.Input("wheel-down");
        Host.Input("wheel-up");
        Host.Input("right-click");
        Host.Input("right-click");
        Assert.Equal(1, Logged("Wheel listener injected."));
        Assert.Equal(1, Logged("Wheel up -> LOG panel."));
        Assert.Equal(0, Logged("Wheel down"));
        Assert.Equal(1, Logged("Right click -> LOG panel closed."));

        Launch("Scroll.WheelDownAdvances = false", "Scroll.RightClickClosesLog = false");
        Host.Input("wheel-down");
        Host.Input("wheel-up");
        Host.Input("right-click");
        Assert.Equal(0, Logged("Wheel down"));
        Assert.True(Revealed < T[1][1].Length);
        Assert.NotNull(Host.Rows<ChatLogContainer>());
    }

    [Fact]
    public void A_switch_rewrites_the_open_log_and_the_shown_phone_chat_unless_turned_off()
    {
        // Four clicks reach the phone message, wheel-up opens the log, then L switches language
        // while both are shown.
        string[] inputs = { "click", "click", "click", "click", "wheel-up", "L" };
        Launch();
        foreach (var input in inputs)
            Host.Input(input);
        Assert.Equal($"{T[0][5]}: {T[1][5]} / {T[0][5]}: {T[2][5]}", Host.Rows<ChatLogContainer>());
        Assert.Equal($"{T[0][5]}: {T[4][5]}", Host.Rows<PhoneChatContainer>());

        Launch("Advanced.RefreshOpenLog = false", "Advanced.RefreshPhoneChat = false");
        foreach (var input in inputs)
            Host.Input(input);
        Assert.Equal($"Aria: {T[1][1]} / Aria: {T[2][1]}", Host.Rows<ChatLogContainer>());
        Assert.Equal($"Aria: {T[4][1]}", Host.Rows<PhoneChatContainer>());
        // Even with refresh off, closing and reopening the log rebuilds it in the new language.
        Host.Input("right-click");
        Host.Input("wheel-up");
        Assert.Equal($"{T[0][5]}: {T[1][5]} / {T[0][5]}: {T[2][5]}", Host.Rows<ChatLogContainer>());
    }

    [Fact]
    public void The_chosen_language_is_remembered_across_launches()
    {
        Launch("LanguageSwitch.LanguageOrder = jp");
        Host.Input("L");
        Assert.Equal("Japanese", File.ReadAllText(Remembered));

        // Reusing the saved file restores Japanese at start without a keypress, and the game
        // setting stays English.
        Launch(null, true, "LanguageSwitch.LanguageOrder = jp");
        Assert.Equal(1, Logged("Restored remembered story language: Japanese"));
        Assert.StartsWith($"[japanese] \"{T[1][2]}\"", Host.Screen());
        Assert.Equal(Strings.Localization.English, Strings.targetLocalization);

        // With remembering off, switching writes no file.
        Launch(null, false, "LanguageSwitch.RememberSelection = false");
        Host.Input("L");
        Assert.False(File.Exists(Remembered));
    }
}
