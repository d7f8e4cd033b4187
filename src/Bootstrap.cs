using System;
using DordaRia.Desktop;
using DordaRia.Life;
using DordaRia.Probe;
using Kirurobo;
using UnityEngine;

namespace DordaRia
{
    /// <summary>
    /// The start. Unity calls Boot once the first scene is up; it makes the
    /// camera and the window controller, then either the two-pet probe or the
    /// desktop pet with all its parts, and joins what no other line joins.
    /// </summary>
    public sealed class Bootstrap : MonoBehaviour
    {
        private PipPet _pet;
        private CursorShape.Kind _shape;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            Run(ProbeArgs.Parse(Environment.GetCommandLineArgs()));
        }

        public static void Run(ProbeArgs args)
        {
            Application.targetFrameRate = args.Fps;
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.tag = "MainCamera";
            // The window controller comes first, so its hit test is fresh when the pet reads it.
            var root = new GameObject("Pip");
            var uwc = root.AddComponent<UniWindowController>();
            if (args.HitTest == "raycast")
            {
                uwc.hitTestType = UniWindowController.HitTestType.Raycast;
            }
            if (args.TwoPets)
            {
                root.AddComponent<TwoPetProbe>().Init(args, cam, uwc);
                return;
            }

            var pet = root.AddComponent<PipPet>();
            var session = root.AddComponent<PetSession>();
            var hub = root.AddComponent<HubSession>();
            root.AddComponent<UpdateCheck>();
            root.AddComponent<Updater>();
            root.AddComponent<MacSpaces>();
            var loader = root.AddComponent<PetModelLoader>();
            var usage = root.AddComponent<Usage>();
            var ui = root.AddComponent<PetUi>();
            var tray = root.AddComponent<Tray>();
            var modes = new PetModes();
            var menu = new PetMenu(session, modes);

            // Stage 5 shows every part; the look decides which gear is worn.
            pet.Init(args, cam, uwc, 5);
            loader.Init(pet);
            session.ModelOffered += loader.Offer;
            hub.Init(session);
            usage.Init(pet, modes, () => session.TokenForReports);
            ui.Init(session, pet, modes, menu);
            tray.Init(menu, Application.productName);
            MouseNudge.Pet = pet;
            Updater.Busy = () => pet.UserBusy || !pet.CanAct;

            modes.Changed += () => ApplyMode(pet, modes.Current);
            ApplyMode(pet, modes.Current);
            // A character picked in the menu is put on stage.
            var shown = CharacterManifest.Current.Id;
            menu.Changed += () =>
            {
                if (CharacterManifest.Current.Id == shown)
                {
                    return;
                }
                shown = CharacterManifest.Current.Id;
                pet.SwitchCharacter();
            };
            root.AddComponent<Bootstrap>()._pet = pet;
        }

        private static void ApplyMode(PipPet pet, PetMode mode)
        {
            pet.SetSleepMode(mode == PetMode.Sleep);
            pet.SetHidden(mode == PetMode.Hidden);
            pet.Quiet = mode == PetMode.Focus;
        }

        // The cursor's shape is sampled each frame; a new shape makes the pet curious.
        private void Update()
        {
            var shape = CursorShape.Current();
            if (shape != _shape)
            {
                _shape = shape;
                _pet.Curious(shape);
            }
        }
    }
}
