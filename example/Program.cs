// The start: a console host doing BepInEx's and the game's part on the stand-ins. It starts the game,
// loads the plug-in, opens a short story and runs frames; each argument is one user input followed by
// a few frames and a line of what the screen shows. Inputs: a key name (L, F6, ...), click (the game's
// own advance), wheel-down, wheel-up, right-click, game-lang:<Localization> (the options menu),
// leave-story. The config file aria.infalsus.advvn.cfg is read from the current directory.
using System;
using System.Linq;
using ifapp.Game;
using ifapp.Game.NovelEngine;
using ifapp.Game.Scenes;
using ifapp.Game.Scenes.Story;
using Il2CppInterop.Runtime;
using InFalsusAdvVN;
using Str;
using UnityEngine;
using UnityEngine.InputSystem;
using static Il2CppInterop.Runtime.IL2CPP;

public static class Host
{
    // id, English, Japanese, Korean, ChineseTC, ChineseSC (the last line has no Korean text)
    public static readonly string[][] Table =
    {
        new[] { "chr_aria", "Aria", "アリア", "아리아", "艾莉亞", "艾莉娅" },
        new[] { "story_01_001", "The bell of the old tower rang once more, though nobody had climbed it in years.",
            "誰も登らなくなって久しい古い塔の鐘が、もう一度鳴った。", "아무도 오르지 않은 지 오래된 낡은 탑의 종이 다시 한 번 울렸다.",
            "多年無人攀登的古塔之鐘，又響了一次。", "多年无人攀登的古塔之钟，又响了一次。" },
        new[] { "story_01_002", "I followed the sound down the empty street until the lamps went out.",
            "街灯が消えるまで、私は誰もいない通りを音を追って歩いた。", "가로등이 꺼질 때까지 나는 텅 빈 거리를 따라 소리를 쫓았다.",
            "我沿著空蕩的街道追著聲音，直到路燈熄滅。", "我沿着空荡的街道追着声音，直到路灯熄灭。" },
        new[] { "story_01_003", "At the gate, someone was already waiting for me.",
            "門の前で、誰かがもう私を待っていた。", null,
            "在門前，已經有人在等我了。", "在门前，已经有人在等我了。" },
        new[] { "phone_01_001", "Where are you? The tower again?", "どこにいるの？また塔？", "어디야? 또 탑이야?",
            "你在哪裡？又是那座塔？", "你在哪里？又是那座塔？" },
    };

    public static StoryScene Scene { get; private set; }

    public static void Start(string[][] table = null)
    {
        InFalsusGame.Start();
        new Plugin().Load();
        Frames(30); // the title screen
        Scene = StoryScene.Open(table ?? Table, new StoryCommand(false, "chr_aria", "story_01_001"), new StoryCommand(false, "chr_aria", "story_01_002"),
            new StoryCommand(true, "chr_aria", "phone_01_001"), new StoryCommand(false, "chr_aria", "story_01_003"));
        Frames(5);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Engine.Frame();
    }

    public static void Input(string input)
    {
        if (input == "click")
            Scene._dp();
        else if (input == "wheel-down" || input == "wheel-up")
            Engine.Wheel(input == "wheel-up" ? 1 : -1);
        else if (input == "right-click")
            Engine.RightClick();
        else if (input == "leave-story")
            Scene.gameObject.SetActive(false);
        else if (input.StartsWith("game-lang:"))
            Strings.targetLocalization = Enum.Parse<Strings.Localization>(input["game-lang:".Length..], true);
        else
        {
            var key = Enum.Parse<Key>(input, true);
            Keyboard.current.Press(key, true);
            Engine.Frame();
            Keyboard.current.Press(key, false);
        }
        Frames(input.StartsWith("game-lang:") ? 30 : 4);
    }

    // The renderer sets, as (name, FastText) pairs.
    public static (string Name, nint Renderer)[] Sets()
        => new[] { "english", "japanese", "chinese" }.Select(set => (set, Element(Get(Scene.Pointer, set + "TextBoxes"), 0))).ToArray();

    // The rows of a shown panel ("name: text / ..."); null when it is hidden.
    public static string Rows<T>() where T : Component
    {
        var panel = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<T>());
        nint entries = panel == null ? 0 : Get(panel.Pointer, "_entries");
        return panel == null ? null : string.Join(" / ", Enumerable.Range(0, Count(entries)).Select(i => Get(Item(entries, i), "texts"))
            .Select(texts => $"{Text(Element(texts, 0), "_text")}: {Text(Element(texts, 1), "_text")}"));
    }

    public static string Screen()
    {
        nint scene = Scene.Pointer, drawn = Element(Get(scene, "_textBoxes"), 0);
        return $"[{Sets().First(s => s.Renderer == drawn).Name}] \"{Text(drawn, "_text")}\" revealed {GetInt(drawn, "_maxVisibleCharacters")}"
            + $" | speaker {Text(Get(scene, "_nameContainer"), "_name")}"
            + $" | active sets {string.Join(",", Sets().Where(s => UnityEngine.Object.Find<Component>(s.Renderer).gameObject.activeSelf).Select(s => s.Name))}"
            + $" | LOG {(Rows<ChatLogContainer>() is string log ? "open: " + log : "closed")}"
            + $" | phone {Rows<PhoneChatContainer>() ?? "hidden"} | game setting {Strings.targetLocalization}";
    }

    public static int Main(string[] args)
    {
        Start();
        Console.WriteLine("screen: " + Screen());
        foreach (var input in args)
        {
            Input(input);
            Console.WriteLine($"{input} -> screen: " + Screen());
        }
        return 0;
    }
}
