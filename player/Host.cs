/*
 * Builds the game's scenes through Engine, then drives them from text commands, one command at a
 * time. Start boots Engine, copies every played sound to both Heard and the output and every log
 * line to Heard only, registers the two scenes, loads the main menu and steps one frame. Execute
 * splits a line into words and hands them to Run, which sets keyboard, mouse or UI state and then
 * advances whole frames of FrameTime each. Show and Look only read the scene and print text lines.
 * Once Quit has run, Ended stops the frame loop and makes every later command a no-op.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TheLastFort.Player.Scenes;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace TheLastFort.Player
{
    /// <summary>
    /// The host's part: starts the engine stand-in at the main menu, runs the frame loop and turns
    /// typed commands into the keyboard, the mouse and the window.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Fixed step for every frame. Seconds turns durations into frame counts with it: "wait
        /// 0.5" gives round(0.5 / 0.0333) = 15 frames.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        /// <summary>
        /// Receives command errors, sound lines, screen dumps and the quit message.
        /// </summary>
        private readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// Set only by Quit. Once true, Frames stops stepping and Execute ignores every further
        /// line.
        /// </summary>
        public bool Ended { get; private set; }

        /// <summary>Every line of sound and log, in order, for whoever drives the host.</summary>
        public List<string> Heard { get; } = new List<string>();

        public void Start()
        {
            // Booting comes before the event subscriptions, scene registrations and scene load
            // below, which all go through Engine.
            Engine.Boot(typeof(GameSettings).Assembly, typeof(Host).Assembly);
            SceneKit.ForgetAssets();
            Engine.SoundPlayed += line =>
            {
                Heard.Add(line);
                output.WriteLine(line);
            };
            Engine.Logged += (type, message) => Heard.Add("[" + type + "] " + message);
            Engine.RegisterScene(MainMenuScene.Path, MainMenuScene.Build);
            Engine.RegisterScene(GameScene.Path, GameScene.Build);
            // LoadScene only names the scene and LoadPendingScene carries out the load. The single
            // frame after it lets the menu's objects run before the first command arrives.
            UnityEngine.SceneManagement.SceneManager.LoadScene(MainMenuScene.Path);
            Engine.LoadPendingScene();
            Frames(1);
        }

        public void Frames(int count)
        {
            // Checking Ended on each pass stops the loop in the middle of a count when the game
            // asks to quit.
            for (int i = 0; i < count && !Ended; i++)
            {
                Engine.Step(FrameTime);
                // The quit request is checked after every step, so the frame in which the game
                // asks to quit is the last one stepped.
                if (Engine.QuitRequested) Quit();
            }
        }

        /// <summary>
        /// Rounds to the nearest frame, with at least one: 0.01 s rounds to 0 and becomes 1 frame,
        /// and 1 s gives 30 frames.
        /// </summary>
        private void Seconds(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / FrameTime)));

        /// <summary>Application.Quit: OnApplicationQuit, the preferences written, the program ends.</summary>
        public void Quit()
        {
            // The guard makes Quit idempotent. Main calls it again after its loop, even when a
            // quit command or an engine request has already run it.
            if (Ended) return;
            Ended = true;
            // The broadcast comes before Save, so OnApplicationQuit handlers can still write
            // preferences that are then saved.
            Engine.Broadcast("OnApplicationQuit");
            PlayerPrefs.Save();
            output.WriteLine("Программа завершена.");
        }

        /// <summary>Runs one typed command; a wrong one is reported and the program goes on.</summary>
        public void Execute(string line)
        {
            // A null separator array splits on any whitespace. Dropping empty entries keeps
            // repeated spaces from producing empty arguments.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines, lines starting with # and anything after the program has ended are
            // skipped without output.
            if (words.Length == 0 || words[0].StartsWith("#") || Ended) return;
            try
            {
                // Only the command word is lower-cased. Arguments keep their case because Find
                // matches object names exactly.
                Run(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException ||
                                              exception is InvalidOperationException || exception is IndexOutOfRangeException)
            {
                // Only these four exception types are printed and survived. A missing argument
                // raises IndexOutOfRangeException from args[n], a bad number raises
                // FormatException, and an unknown key or command raises ArgumentException. Any
                // other exception propagates out of Execute.
                output.WriteLine("? " + exception.Message);
            }
        }

        private void Run(string command, string[] args)
        {
            // Every command that changes state steps at least one frame, so its effect is visible
            // to the next command. Show and look only read.
            switch (command)
            {
                case "wait":
                    Seconds(Number(args[0]));
                    break;
                case "key":
                    // The key name is parsed case-insensitively into Key, with an optional hold in
                    // seconds. "key Space 2" takes 1 + 60 + 1 frames.
                    Press(Keyboard.current[Enum.Parse<Key>(args[0], true)], args.Length > 1 ? Number(args[1]) : 0f);
                    break;
                case "click":
                    Click(Find(args[0]));
                    Frames(1);
                    break;
                case "set":
                    // The remaining words are rejoined with single spaces, so a dropdown option
                    // whose text contains spaces can be named.
                    Change(Find(args[0]), string.Join(" ", args.Skip(1)));
                    Frames(1);
                    break;
                case "tap":
                    // Both tap and order move the pointer first and then press the button for one
                    // frame, so the press happens at the new position.
                    Mouse.current.position.Set(Point(args));
                    Press(Mouse.current.leftButton, 0f);
                    break;
                case "order":
                    Mouse.current.position.Set(Point(args));
                    Press(Mouse.current.rightButton, 0f);
                    break;
                case "drag":
                    Drag(args);
                    break;
                case "scroll":
                    // Only the vertical scroll is set, and this method does not set it back
                    // afterwards.
                    Mouse.current.scroll.Set(new Vector2(0f, Number(args[0])));
                    Frames(1);
                    break;
                case "focus":
                    // Any word other than "on" turns focus off.
                    Engine.SetFocus(args[0] == "on");
                    Frames(1);
                    break;
                case "send":
                    // The words after the method name are joined into one string argument, or null
                    // is passed when there are none.
                    Find(args[0]).SendMessage(args[1], args.Length > 2 ? string.Join(" ", args.Skip(2)) : null);
                    Frames(1);
                    break;
                case "show":
                    Show();
                    break;
                case "look":
                    Look(Find(args[0]));
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    throw new ArgumentException("неизвестная команда: " + command);
            }
        }

        /// <summary>
        /// Trailing percent signs are dropped and the invariant culture is used, so "0.5" parses
        /// the same on every locale. "50%" yields 50; only Change divides by 100.
        /// </summary>
        private static float Number(string text) => float.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture);

        private void Press(ButtonControl control, float hold)
        {
            // The button is down for one frame, held for the optional time, then released with its
            // own frame so the release is seen separately. A press with no hold costs 2 frames.
            control.Set(true);
            Frames(1);
            if (hold > 0f) Seconds(hold);
            control.Set(false);
            Frames(1);
        }

        private void Drag(string[] args)
        {
            // Expects five arguments: the button name, then the start X Y and the end X Y.
            ButtonControl button = args[0] switch
            {
                "left" => Mouse.current.leftButton,
                "right" => Mouse.current.rightButton,
                "middle" => Mouse.current.middleButton,
                _ => throw new ArgumentException("кнопка мыши: left, right или middle"),
            };
            var from = new Vector2(Number(args[1]), Number(args[2]));
            var to = new Vector2(Number(args[3]), Number(args[4]));
            Mouse.current.position.Set(from);
            button.Set(true);
            Frames(1);
            // The pointer moves in ten even steps, one frame each. From (0,0) to (100,0) it visits
            // x = 10, 20, …, 100, so the whole drag takes 12 frames.
            const int steps = 10;
            for (int i = 1; i <= steps; i++)
            {
                Mouse.current.position.Set(from + (to - from) * (i / (float)steps));
                Frames(1);
            }

            button.Set(false);
            Frames(1);
        }

        /// <summary>A screen point given as X Y, or the screen point of a named object's collider centre.</summary>
        private Vector2 Point(string[] args)
        {
            // Two or more arguments are read as screen coordinates. A single argument is read as
            // an object name.
            if (args.Length >= 2) return new Vector2(Number(args[0]), Number(args[1]));
            GameObject target = Find(args[0]);
            Camera camera = Camera.main ?? throw new InvalidOperationException("нет главной камеры");
            Collider collider = target.GetComponentInChildren<Collider>();
            // The centre of the first collider on the object or its children is used. Without a
            // collider, the transform position is used.
            Vector3 world = collider != null ? collider.bounds.center : target.transform.position;
            // The Vector3 from WorldToScreenPoint is returned as a Vector2, so its depth is
            // dropped.
            return camera.WorldToScreenPoint(world);
        }

        /// <summary>The named object of the loaded scenes; an active one is preferred.</summary>
        public GameObject Find(string name)
        {
            // Every call scans all scene objects. Among duplicates an active object wins,
            // otherwise the first inactive one, so look can still report hidden objects. No match
            // throws ArgumentException, which Execute reports.
            var matches = Engine.SceneObjects().Where(go => go.name == name).ToList();
            return matches.FirstOrDefault(go => go.activeInHierarchy) ?? matches.FirstOrDefault() ??
                   throw new ArgumentException("нет объекта " + name);
        }

        private void Click(GameObject target)
        {
            // A non-Selectable target throws. An inactive or non-interactable one only prints a
            // notice, though Run still steps its frame.
            var selectable = target.GetComponent<Selectable>();
            if (selectable == null) throw new ArgumentException(target.name + " не кнопка");
            if (!target.activeInHierarchy || !selectable.IsInteractable())
            {
                output.WriteLine("? " + target.name + " недоступна");
                return;
            }

            // Buttons invoke onClick directly, dropdowns open or close, and toggles flip. Any
            // other Selectable, a slider for example, is left unchanged with no message.
            switch (selectable)
            {
                case Button button:
                    button.onClick.Invoke();
                    break;
                case TMP_Dropdown dropdown:
                    if (dropdown.IsExpanded) dropdown.Hide();
                    else dropdown.Show();
                    break;
                case Toggle toggle:
                    toggle.isOn = !toggle.isOn;
                    break;
            }
        }

        private void Change(GameObject target, string value)
        {
            // Unlike Click, a target with no Selectable is reported as unavailable here rather
            // than thrown as an error.
            var selectable = target.GetComponent<Selectable>();
            if (selectable == null || !target.activeInHierarchy || !selectable.IsInteractable())
            {
                output.WriteLine("? " + target.name + " недоступен");
                return;
            }

            switch (selectable)
            {
                case Slider slider:
                    // "50%" sets the slider to 0.5, while "50" sets it to 50.
                    slider.value = value.EndsWith("%") ? Number(value) / 100f : Number(value);
                    break;
                case Toggle toggle:
                    // Any value other than on, true or 1 turns the toggle off.
                    toggle.isOn = value == "on" || value == "true" || value == "1";
                    break;
                case TMP_Dropdown dropdown:
                    // Option text is matched first, then the value is tried as an index. "2" with
                    // no option named "2" selects the third option, and text that is neither
                    // raises FormatException.
                    int index = dropdown.options.FindIndex(o => o.text == value);
                    if (index < 0) index = int.Parse(value, CultureInfo.InvariantCulture);
                    if (index < 0 || index >= dropdown.options.Count) throw new ArgumentException("нет варианта " + value);
                    // The value is set while the list is open and the list is then closed,
                    // matching a choice made from the expanded list.
                    dropdown.Show();
                    dropdown.value = index;
                    dropdown.Hide();
                    break;
                default:
                    throw new ArgumentException(target.name + " не меняется так");
            }
        }

        // ---- the screen ----

        private static bool Visible(GameObject go)
        {
            // An object is hidden when it is inactive or when it or any ancestor has a CanvasGroup
            // with alpha 0. A window faded to alpha 0 therefore hides all the controls inside it.
            if (!go.activeInHierarchy) return false;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0f) return false;
            }

            return true;
        }

        /// <summary>The screen as lines: visible texts, buttons and controls of the UI, then the main camera.</summary>
        public List<string> Screen()
        {
            var lines = new List<string>();
            foreach (GameObject go in Engine.SceneObjects())
            {
                if (!Visible(go)) continue;
                // Controls get one line each from Describe. A text is listed only when its parent
                // is not a Selectable, because a button's label already appears on the button's
                // line.
                if (go.GetComponent<Selectable>() is Selectable control)
                    lines.Add(Describe(control));
                else if (go.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0 &&
                         go.transform.parent?.GetComponent<Selectable>() == null)
                    lines.Add("text " + go.name + ": " + text.text);
            }

            Camera camera = Camera.main;
            if (camera != null)
                lines.Add("camera " + camera.transform.position + " rotation " + camera.transform.rotation.eulerAngles);
            // The listener line is always present, even when no camera or sound is found.
            lines.Add("listener volume " + Decimal(AudioListener.volume) + (AudioListener.pause ? " paused" : ""));
            foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (source.isPlaying)
                    lines.Add("sound " + source.gameObject.name + ": " + source.clip.name + " volume " + Decimal(source.volume) + (source.loop ? " (loop)" : ""));
            return lines;
        }

        private static string Decimal(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Describe(Selectable control)
        {
            string state = control.IsInteractable() ? "" : " (недоступна)";
            string name = control.gameObject.name;
            switch (control)
            {
                case Button _:
                    // The label comes from the first TMP_Text under the button. With none, the
                    // brackets stay empty.
                    return "button " + name + " [" + control.GetComponentInChildren<TMP_Text>()?.text + "]" + state;
                case Slider slider:
                    return "slider " + name + " = " + Decimal(slider.value) + state;
                case Toggle toggle:
                    return "toggle " + name + " = " + (toggle.isOn ? "on" : "off") + state;
                case TMP_Dropdown dropdown:
                    // A value outside the option list prints an empty choice instead of throwing.
                    string option = dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "";
                    // The full option list is printed only while the dropdown is open.
                    string list = dropdown.IsExpanded ? " {" + string.Join(" | ", dropdown.options.Select(o => o.text)) + "}" : "";
                    return "dropdown " + name + " = " + option + list + state;
                default:
                    return "control " + name + state;
            }
        }

        private void Show()
        {
            foreach (string line in Screen()) output.WriteLine(line);
        }

        /// <summary>
        /// The world as the renderer would draw it: the object and each active object under it, a line
        /// each, with its pose, material, colour override and UI image. UI objects give their anchored position.
        /// </summary>
        private void Look(GameObject target)
        {
            if (!target.activeInHierarchy)
            {
                output.WriteLine(target.name + " hidden");
                return;
            }

            int colourId = Shader.PropertyToID("_Color");
            // Passing false skips inactive children. The target itself comes first, at depth 0.
            foreach (Transform t in target.GetComponentsInChildren<Transform>(false))
            {
                int depth = 0;
                // Depth counts the steps up to the target, and each level indents two spaces.
                for (Transform up = t; up != target.transform; up = up.parent) depth++;
                GameObject go = t.gameObject;
                // UI objects show their anchoredPosition with z set to 0, and other objects show
                // their world position. The scale shown is always the lossy, world scale.
                Vector3 at = go.transform is RectTransform rect ? (Vector3)rect.anchoredPosition : go.transform.position;
                string line = new string(' ', 2 * depth) + go.name + " at " + at + " scale " + go.transform.lossyScale;
                if (go.GetComponent<Renderer>() is Renderer renderer)
                {
                    line += " material " + renderer.sharedMaterial?.name;
                    var block = new MaterialPropertyBlock();
                    // Index -1 reads the renderer-wide property block, then each material slot's
                    // block. The first block holding _Color supplies the colour; colours set on
                    // the material itself are not shown.
                    for (int i = -1; i < renderer.sharedMaterials.Length; i++)
                    {
                        renderer.GetPropertyBlock(block, i);
                        if (!block.HasColor(colourId)) continue;
                        line += " colour " + Rgba(block.GetColor(colourId));
                        break;
                    }
                }

                // TMP_Text is also a Graphic, so it is excluded here to keep texts from being
                // reported as images.
                if (go.GetComponent<Graphic>() is Graphic image && !(image is TMP_Text))
                {
                    // The graphic is drawn faded by its CanvasRenderer's alpha.
                    Color drawn = image.color;
                    if (go.GetComponent<CanvasRenderer>() is CanvasRenderer canvasRenderer) drawn.a *= canvasRenderer.alphaValue;
                    line += image.enabled ? " image " + Rgba(drawn) : " image off";
                }
                output.WriteLine(line);
            }
        }

        /// <summary>
        /// Each channel is printed with two decimals in the invariant culture, for example (1.00,
        /// 0.85, 0.40, 0.30).
        /// </summary>
        private static string Rgba(Color c) => "(" + Decimal(c.r) + ", " + Decimal(c.g) + ", " + Decimal(c.b) + ", " + Decimal(c.a) + ")";
    }
}
