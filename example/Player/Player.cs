// The player example: it does the engine's part for the game's scripts. It builds what each scene
// would hold, runs the frames, takes typed commands and prints the screen.
// Start: dotnet run --project example/Player -- http://127.0.0.1:5080 (the quiz server's base URL)
using System;
using System.Linq;
using System.Text;
using System.Threading;
using BestHTTP;
using Qualee;
using UnityEngine;
using UnityEngine.UI;

namespace ELDAREN.Example
{
    /// <summary>
    /// Drives the game's scripts from typed text. The constructor registers a builder for each
    /// scene and boots the first one, Do applies one command and then runs frames until everything
    /// is idle, and Screen prints what the shown part of the scene holds.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// Set through Application.quitting, and Main's loop stops once it is true.
        /// </summary>
        public bool HasQuit;

        public Player(string baseUrl)
        {
            // The base URL is assigned while the scene is being built, so it is already in place
            // when the Start calls of these components run later in the same Frame.
            Engine.Scenes["00.Persistent"] = () =>
                new GameObject("Persistent", typeof(DataController), typeof(Trans)).GetComponent<Trans>().BaseUrl = baseUrl;
            Engine.Scenes["01.Scanner"] = BuildScanner;
            Engine.Scenes["02.QCM"] = BuildQcm;
            Application.quitting += () => HasQuit = true;
            // Boot only queues the scene. Settle then runs frames until that scene, its Start
            // calls and any requests or scene loads they cause are finished, so the first Screen
            // shows a settled state.
            Engine.Boot("00.Persistent");
            Settle();
        }

        /// <summary>
        /// Components are created by the GameObject constructor before the parent is set, so their
        /// Start runs on a later frame, once the whole tree exists.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>
        /// A button or a toggle, with its label in a Text child.
        /// </summary>
        private static GameObject Labelled(GameObject parent, string name, string label, params Type[] components)
        {
            var labelled = Child(parent, name, components);
            // The label is a Text on a child object. Screen reads it through the parent's
            // GetComponentInChildren and skips the child's own line, because that child's parent
            // is a Selectable.
            Child(labelled, "Label", typeof(Text)).GetComponent<Text>().text = label;
            return labelled;
        }

        private static void BuildScanner()
        {
            var scanner = new GameObject("Scanner");
            var reader = scanner.AddComponent<QrReader>();
            // These fields are filled during the scene build, before any Start of these components
            // runs in Frame.
            reader.QrController = Child(scanner, "Camera", typeof(QRCodeDecodeController)).GetComponent<QRCodeDecodeController>();
            reader.ScanLine = Child(scanner, "ScanLine");
            reader.InputURL = Child(scanner, "InputURL", typeof(InputField)).GetComponent<InputField>();
            Labelled(scanner, "Button", "Ok", typeof(Button)).GetComponent<Button>().onClick.AddListener(reader.FakeScan);
        }

        private static void BuildQcm()
        {
            var scene = new GameObject("QCM");
            var mcq = scene.AddComponent<Mcq>();
            mcq.CameraWithAnimator = Child(scene, "Camera", typeof(Animator));
            // Creates Panel0 to Panel3. Shown picks one by the Animator's Face integer, so Face
            // must stay between 0 and 3.
            mcq.Panels = Enumerable.Range(0, 4).Select(i => Child(scene, "Panel" + i)).ToArray();
            // The prefabs sit beside the panels, not inside them, so Screen never prints them,
            // because it walks only the shown panel.
            var prefabs = Child(scene, "Prefabs");
            mcq.ErrorContainer = Child(prefabs, "ErrorContainer");
            Child(mcq.ErrorContainer, "ViewPort");
            mcq.ErrorTitle = Child(prefabs, "ErrorTitle", typeof(Text));
            mcq.ErrorText = Child(prefabs, "ErrorText", typeof(Text));
            mcq.ErrorButton = Labelled(prefabs, "ErrorButton", "Quit", typeof(Button));
            mcq.QuizzTitlePrefab = Child(prefabs, "QuizzTitle");
            mcq.QPrefab = Child(prefabs, "Q");
            Child(mcq.QPrefab, "ViewPort");
            mcq.QImagePrefab = Child(prefabs, "QImage", typeof(Image));
            mcq.QThemePrefab = Child(prefabs, "QTheme", typeof(Text));
            mcq.QTitlePrefab = Child(prefabs, "QTitle", typeof(Text), typeof(Question));
            mcq.AImagePrefab = Child(prefabs, "AImage", typeof(Image));
            mcq.ATogglePrefab = Labelled(prefabs, "AToggle", "", typeof(Toggle), typeof(Answer));
            mcq.AButton = Labelled(prefabs, "AButton", "Start", typeof(Button));
        }

        /// <summary>
        /// Runs frames until no scene load, request or coroutine is pending.
        /// </summary>
        public static void Settle()
        {
            // HTTP callbacks run before each frame, so scripts can react to a response in the same
            // step. Example: a request sent from a Start sets Pending to 1, which keeps the loop
            // going after the engine is idle, until its callback is dequeued. A coroutine that
            // never ends keeps this loop running forever.
            while (Engine.IsBusy || HTTPManager.IsBusy)
            {
                HTTPManager.OnUpdate();
                Engine.Frame();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// What the screen shows: in 02.QCM the panel the camera faces, else the scanner.
        /// </summary>
        private static Transform Shown()
        {
            var mcq = GameObject.FindObjectOfType<Mcq>();
            if (mcq != null)
            {
                // GetInteger gives 0 for a Face that was never set, so Panel0 shows until
                // something sets Face.
                return mcq.Panels[mcq.CameraWithAnimator.GetComponent<Animator>().GetInteger("Face")].transform;
            }
            // Null when neither component is alive, for example while only the persistent scene is
            // loaded. Screen copes with that.
            return GameObject.FindObjectOfType<QrReader>()?.transform;
        }

        public void Do(string command)
        {
            // Splits at the first space only. "type hello world" gives the text "hello world",
            // while "press" gives null text.
            var words = command.Split(' ', 2);
            var text = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "type":
                    // Takes the first InputField among all live objects. When there is none, the
                    // NullReferenceException reaches Main and is printed.
                    GameObject.FindObjectOfType<InputField>().text = text;
                    break;
                case "scan":
                    GameObject.FindObjectOfType<QRCodeDecodeController>().Read(text);
                    break;
                case "press":
                    var button = Shown().GetComponentInChildren<Button>();
                    // A button that can't be pressed is ignored without any message.
                    if (button.interactable)
                    {
                        button.onClick.Invoke();
                    }
                    break;
                case "choose":
                    // Counting starts at 1 and follows tree order, the same numbering Screen
                    // prints. For example, "choose 2" takes index 1. A bad or missing number
                    // throws, and Main prints the error.
                    var toggle = Shown().GetComponentsInChildren<Toggle>()[int.Parse(text) - 1];
                    // Flipping always changes the value, so onValueChanged fires on every choose.
                    toggle.isOn = !toggle.isOn;
                    break;
                default:
                    throw new ArgumentException("the commands: type TEXT, scan TEXT, press, choose N, quit");
            }
            // Settling after each command lets the next Screen show the results of finished
            // requests and scene loads.
            Settle();
        }

        public string Screen()
        {
            var screen = new StringBuilder("== " + Engine.Scene + (HasQuit ? ": the game has quit" : "") + "\n");
            var toggles = 0;
            // The walk is depth-first and starts with the shown transform itself.
            foreach (var shown in Shown()?.GetComponentsInChildren<Transform>() ?? new Transform[0])
            {
                var label = shown.GetComponentInChildren<Text>()?.text;
                var button = shown.GetComponent<Button>();
                var image = shown.GetComponent<Image>();
                var input = shown.GetComponent<InputField>();
                var camera = shown.GetComponent<QRCodeDecodeController>();
                if (button != null)
                {
                    screen.AppendLine("[" + label + "] " + (button.interactable ? "can be pressed" : "can't be pressed"));
                }
                else if (shown.GetComponent<Toggle>() != null)
                {
                    screen.AppendLine("(" + ++toggles + ") " + label);
                }
                else if (shown.GetComponent<Text>() != null && shown.parent.GetComponent<Selectable>() == null)
                {
                    screen.AppendLine(label);
                }
                else if (image != null)
                {
                    screen.AppendLine(image.overrideSprite == null ? "image: none" : "image: " + image.overrideSprite.texture.width + "x" + image.overrideSprite.texture.height);
                }
                else if (input != null)
                {
                    screen.AppendLine("input: " + input.text);
                }
                else if (camera != null)
                {
                    screen.AppendLine("camera: " + (camera.IsWorking ? "scanning" : "stopped"));
                }
            }
            return screen.ToString();
        }

        public static void Main(string[] args)
        {
            var player = new Player(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
            Console.Write(player.Screen());
            string command;
            // The loop stops on the quit flag, at the end of input, or on the word quit, which
            // never reaches Do.
            while (!player.HasQuit && (command = Console.ReadLine()) != null && command != "quit")
            {
                try
                {
                    player.Do(command);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Console.Write(player.Screen());
            }
        }
    }
}
