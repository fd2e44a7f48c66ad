/*
 * Uses Harmony to wrap four game methods. Each prefix swaps the Strings localization field to
 * Plugin.StoryLocalization and each postfix writes the saved value back, so only text resolved
 * inside those calls follows the story language. A depth counter makes nested hooked calls swap
 * only at the outermost level. Each hook is resolved and patched on its own, and a failure is
 * logged without stopping the others.
 */
using System;
using HarmonyLib;
using Str;
using ifapp.Game.Scenes;
using ifapp.Game.Scenes.Story;
using ifapp.Game.NovelEngine;

namespace InFalsusAdvVN
{
    /// <summary>
    /// Pins the effective story localization while a say-text command, the story scene's
    /// render step, a LOG panel rebuild or a phone chat command executes, and restores the
    /// game's own value afterwards.
    /// </summary>
    internal static class StoryLocalizationPatch
    {
        private static Action<string> _log;
        /// <summary>
        /// Count of hooked calls now running while pinning is active; only the transitions 0→1 and
        /// 1→0 touch the field.
        /// </summary>
        private static int _depth;

        private static StoryTextController _controller;
        /// <summary>
        /// The game's value read at the outermost Enter and written back by the matching outermost
        /// Exit.
        /// </summary>
        private static int _saved;

        /// <summary>
        /// True once at least two of the four hooks were patched.
        /// </summary>
        public static bool Installed { get; private set; }

        public static void Install(StoryTextController controller, Action<string> log)
        {
            _log = log;
            _controller = controller;
            var harmony = new Harmony("aria.infalsus.advvn.storyloc");
            int patched = 0;

            try
            {
                var method = AccessTools.Method(
                    typeof(StoryCommandProcessor),
                    "ProcessSayTextCommand");
                if (method != null)
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(BeginPrefix)),
                        postfix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(EndPostfix)));
                    patched++;
                }
                else
                {
                    log("StoryLocalizationPatch: StoryCommandProcessor.ProcessSayTextCommand not found.");
                }
            }
            catch (Exception e)
            {
                log("StoryLocalizationPatch (resolve) failed: " + e.Message);
            }

            try
            {
                // Gets RenderPrefix instead of BeginPrefix, so the renderer set is prepared as
                // well as pinned.
                var render = AccessTools.Method(typeof(StoryScene), "_jp");
                if (render != null)
                {
                    harmony.Patch(render,
                        prefix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(RenderPrefix)),
                        postfix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(EndPostfix)));
                    patched++;
                }
                else
                {
                    log("StoryLocalizationPatch: StoryScene._jp not found.");
                }
            }
            catch (Exception e)
            {
                log("StoryLocalizationPatch (render) failed: " + e.Message);
            }

            try
            {
                var chatLog = AccessTools.Method(typeof(ChatLogContainer), "_aS");
                if (chatLog != null)
                {
                    harmony.Patch(chatLog,
                        prefix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(BeginPrefix)),
                        postfix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(EndPostfix)));
                    patched++;
                }
                else
                {
                    log("StoryLocalizationPatch: ChatLogContainer._aS not found (LOG panel stays in the game language).");
                }
            }
            catch (Exception e)
            {
                log("StoryLocalizationPatch (log) failed: " + e.Message);
            }

            try
            {
                // Phone chat is a command-processor message too.
                var phone = AccessTools.Method(typeof(StoryCommandProcessor), "ProcessPhoneChatCommand");
                if (phone != null)
                {
                    harmony.Patch(phone,
                        prefix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(BeginPrefix)),
                        postfix: new HarmonyMethod(typeof(StoryLocalizationPatch), nameof(EndPostfix)));
                    patched++;
                }
                else
                {
                    log("StoryLocalizationPatch: StoryCommandProcessor.ProcessPhoneChatCommand not found (phone chat stays in the game language).");
                }
            }
            catch (Exception e)
            {
                log("StoryLocalizationPatch (phone) failed: " + e.Message);
            }

            Installed = patched >= 2;
            log($"StoryLocalizationPatch installed on {patched} story-localization hook(s).");
        }

        /// <summary>
        /// Zero when no controller is bound.
        /// </summary>
        private static nint Field => _controller != null ? _controller.LocalizationField : IntPtr.Zero;

        /// <summary>
        /// When StoryLocalization is 0 the depth is not raised, so the matching Exit sees depth 0
        /// and returns. Nested example: the outer call saves and sets the field with depth 1, the
        /// inner call only raises depth to 2, the inner Exit lowers it to 1, and the outer Exit
        /// restores the saved value.
        /// </summary>
        private static void Enter()
        {
            if (Plugin.StoryLocalization == 0 || _controller == null)
                return;
            if (_depth++ != 0)
                return;
            _saved = GameBindings.CurrentLocalization(Field);
            GameBindings.SetLocalization(Field, Plugin.StoryLocalization);
        }

        private static void Exit()
        {
            if (_controller == null || _depth == 0)
                return;
            if (--_depth != 0)
                return;
            // A saved value of 0 is written back as English.
            GameBindings.SetLocalization(Field, _saved == 0 ? (int)Strings.Localization.English : _saved);
        }

        private static void BeginPrefix()
        {
            Enter();
        }

        private static void EndPostfix()
        {
            Exit();
        }

        /// <summary>
        /// Enter runs before the try, so the language is pinned even if preparation throws. Errors
        /// are only logged, so the render and its EndPostfix still run and the depth stays
        /// balanced.
        /// </summary>
        private static void RenderPrefix(StoryScene __instance)
        {
            Enter();

            // Prepare the renderer set for the selected language before the scene renders.
            try
            {
                if (Plugin.StoryLocalization == 0 || __instance == null || _controller == null)
                    return;

                _controller.PrepareRendererSet(__instance.Pointer, Plugin.StoryLocalization, false);
            }
            catch (Exception e)
            {
                _log?.Invoke("StoryLocalizationPatch render hook: " + e.Message);
            }
        }
    }
}
