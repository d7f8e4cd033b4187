using System.Collections;
using System.Text.RegularExpressions;
using Kirurobo;
using Newtonsoft.Json.Linq;
using DordaRia.Desktop;
using DordaRia.Life;
using UnityEngine;

namespace DordaRia
{
    /// <summary>
    /// Desktop life driver.
    ///
    /// Owns the transparent top window, its placement on the monitors and the
    /// model: loading and swapping it, framing it with the camera, and the
    /// pet's reactions to the cursor (taps, strokes, drags, head follow).
    ///
    /// Window space is y-up with a bottom-left origin, the same space
    /// UniWindowController reports the cursor and the window position in.
    /// </summary>
    public sealed class PipPet : MonoBehaviour
    {
        // Head band = this much of the projected bounds height, from the top.
        private const float HeadShare = 0.42f;
        // If taps come too far apart they are not the triple tap.
        private const float TripleTapWindow = 0.65f;
        // Movement below this while the button is down is still a tap; above it
        // the window follows the cursor.
        private const float DragThresholdPx = 4f;
        // How far the head tracking may turn the bone from rest.
        private const float HeadMaxDeg = 35f;
        // Extra room around the model when the camera frames it.
        private const float Margin = 1.35f;

        // Gear parts that only show from a given stage on.
        private static readonly (int Stage, Regex Name)[] Gear =
        {
            (2, new Regex("^Antenna")),
            (3, new Regex("^(Chest[ _]medallion|Radar)")),
            (3, new Regex("^Headset")),
            (4, new Regex("^Visor")),
            (5, new Regex("^(Jetpack|Thruster|Flight[ _]backpack|Backpack)"))
        };

        private GameObject _model;
        private PetLook _look;
        // Last look applied, remembered so a model swap can put it back on.
        private JObject _lastLook;
        // What owns the current model, released after the model is replaced.
        private System.IDisposable _modelOwner;
        // A model that arrived while the pet was away, parked until it is back.
        private GameObject _pendingModel;
        private System.IDisposable _pendingOwner;
        private string _pendingName;
        private ProbeArgs _args;
        private Camera _cam;
        private UniWindowController _uwc;
        private Animation _anim;
        private Transform _head;
        private Renderer[] _renderers;
        // The local rotation the head had before the lean was added, and the one
        // the lean left on it, so the lean is not stacked frame after frame.
        private Quaternion _headBase;
        private Quaternion _headSet;
        private bool _headTouched;
        private Quaternion _headOffset = Quaternion.identity;

        // Life state
        private bool _sleeping;
        // Last time the user did anything to the pet (touch, click, stroke).
        private float _lastUserAt = -100f;
        // true: only the user's touches keep it awake, and cursor movement does
        // not wake it. false: it dozes off after SleepAfterSeconds without cursor
        // movement and any movement wakes it.
        private bool _sleepMode;
        private float _lastMoveAt;            // last real cursor movement
        private Vector2 _lastCursor;

        private const float UserQuietSeconds = 10f;    // after the last mouse move / touch
        private const float CursorNearPx = 120f;       // cursor this close to the window = the user is here
        private const float LongSleepSeconds = 600f;   // a long nap means "you were gone", so the wake is a joy
        private const float TurnDeg = 40f;             // body yaw when facing a target

        private float _reactUntil;            // a one-shot clip runs to its end, then idle
        private float _sleptAt;               // when it dozed off, to tell happy from wave
        private bool _greeted;
        private bool _placed;                 // window at last set on screen
        private Vector2 _lastWinPos;          // where the window ended up, to know it moved
        private Vector2 _savedPos;            // what was saved last, to save only once
        private float _stillSince;            // still since (settled after a drop or a walk)
        private float _guardAt;               // throttles the off-screen guard
        private Coroutine _travel;
        // Whoever asked for the walk gets the answer when it ends.
        private System.Action<bool> _travelDone;

        private bool _dragging;
        private bool _pressed;
        private bool _hidden;

        private bool _prevLeft;
        private bool _prevRight;

        // KeepTopmost re-asserts the topmost flag once a second; _topmostLogged
        // only keeps the console quiet once it has taken.
        private float _topmostCheckAt;
        private bool _topmostLogged;

        private Vector2 _pressCursor;
        private Vector2 _pressWindow;
        private float _firstTapAt = -10f;
        private int _tapCount;
        // A stroke: the cursor moving back and forth over the pet, five turns
        // inside StrokeWindow, at most once per StrokeCooldown.
        private const int StrokeTurns = 5;
        private const float StrokeWindow = 1.6f;
        private const float StrokeCooldown = 3f;
        private float _lovedAt = -10f;
        private float _strokeDir;
        private float _strokeStart;
        private int _strokeTurns;
        private Vector2 _strokeLast;
        private bool _chasing;                // walking after the cursor with no end set

        // Flying off and back home.
        private bool _homeKnown;
        private Vector3 _homeLocalPos;
        private Coroutine _flight;
        private const float FlightSeconds = 1.2f;

        // Scripted body motion. One motion at a time.
        private Move _move;
        private float _moveAt;
        private float _moveDur;
        private float _moveAmp;
        private float _moveH;                      // model height in parent space
        private Vector3 _moveBasePos;
        private Vector3 _moveCenter;
        private Quaternion _moveBaseRot;

        private enum Move { None, Hop, Spin, Flip, Wiggle, Barrel }

        public string Mode => _sleeping ? "sleep" : "awake";
        public bool IsSleeping => _sleeping;

        /// <summary>The pet has flown off and its model is hidden until
        /// ComeHome brings it back.</summary>
        public bool IsAway { get; private set; }

        /// <summary>A right click on the pet, in window pixels with a top-left
        /// origin. Without a listener a right click quits.</summary>
        public event System.Action<Vector2> RightClicked;

        /// <summary>The last click of this frame landed while the window let
        /// clicks through.</summary>
        public bool ClickedOutside { get; private set; }

        /// <summary>While set, greetings and cheers stand down.</summary>
        public bool Quiet { get; set; }

        /// <summary>An icon the pet shows, with how many of it.</summary>
        public event System.Action<string, int> Popped;

        public void Init(ProbeArgs args, Camera cam, UniWindowController uwc, int stage)
        {
            _args = args;
            _cam = cam;
            _uwc = uwc;
            LoadModel(stage);
            FitCamera();
            _lastMoveAt = Time.realtimeSinceStartup;
            _lastCursor = UniWindowController.GetCursorPosition();
            StartCoroutine(PlaceWindow());
        }

        private void LoadModel(int stage)
        {
            var model = InstantiateBundled();
            if (model != null)
            {
                Adopt(model, stage);
            }
        }

        // The current character's bundled model from Resources, falling back to
        // pip when it does not load.
        private GameObject InstantiateBundled()
        {
            var glb = CharacterManifest.Current.Model;
            var model = Resources.Load<GameObject>(glb);
            // The name is not compared case-insensitively, so a failing "pip" is not retried.
            if (model == null && glb != "pip")
            {
                Debug.LogError("[Pet] Resources/" + glb + ".glb did not load, PIP instead");
                model = Resources.Load<GameObject>("pip");
            }
            if (model == null)
            {
                Debug.LogError("[P0] Resources/pip.glb did not load: is com.unity.cloud.gltfast installed and the file imported?");
                return null;
            }
            var instance = Instantiate(model, transform);
            instance.name = "pip";
            return instance;
        }

        // Setup shared by the first model and everything that comes after it:
        // gear per stage, head bone, clips and the debug collider.
        private void Adopt(GameObject model, int stage)
        {
            _model = model;
            _head = null;
            _headOffset = Quaternion.identity;
            _headTouched = false;

            var manifest = CharacterManifest.Current;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (manifest.Stages)
                {
                    // Gear that belongs to a later stage stays hidden.
                    foreach (var gate in Gear)
                    {
                        // A part whose name matches a later-stage pattern is deactivated. Gear is
                        // only hidden here, never shown.
                        if (stage < gate.Stage && gate.Name.IsMatch(t.name))
                        {
                            t.gameObject.SetActive(false);
                        }
                    }
                }
                // Only the first match is taken.
                if (_head == null && t.name == manifest.HeadBone)
                {
                    _head = t;
                }
            }
            // A young one is smaller than a grown one.
            if (manifest.Stages && stage <= 1)
            {
                model.transform.localScale *= 0.85f;
            }

            _renderers = model.GetComponentsInChildren<Renderer>();
            _anim = model.GetComponentInChildren<Animation>();
            if (_anim == null)
            {
                Debug.LogWarning("[P0] no Animation component on the imported model:" +
                    " glTFast import setting Animation should be Legacy");
            }
            else
            {
                foreach (AnimationState state in _anim)
                {
                    // Clips listed in manifest.Loops loop. All others play once, so Update can
                    // fall back to idle when they end.
                    state.wrapMode = manifest.Loops.Contains(state.name) ? WrapMode.Loop : WrapMode.Once;
                }
                _anim.Play(manifest.ClipFor(_anim, "idle") ?? "idle");
            }
            if (_head == null)
            {
                Debug.LogWarning("[P0] " + manifest.HeadBone + " not found: head follow is off");
            }
            // The raycast hit test needs a collider around the model.
            if (_args.HitTest == "raycast")
            {
                var bounds = WorldBounds();
                var collider = model.AddComponent<BoxCollider>();
                // The collider is sized from world bounds, so it fits only while the model keeps
                // the transform it had at this point. Its size is local, so the world size is
                // divided by the model's uniform scale.
                collider.center = model.transform.InverseTransformPoint(bounds.center);
                collider.size = bounds.size / model.transform.lossyScale.x;
            }
            Debug.Log($"[P0] model loaded: {manifest.Id} renderers={_renderers.Length}" +
                $" clips={(_anim != null ? _anim.GetClipCount() : 0)} stage={stage}");
        }

        /// <summary>Put another model on stage; the old one is removed only after
        /// the new one is in place. The owner, when there is one, is disposed
        /// together with the model it belongs to.</summary>
        public void SwapModel(GameObject next, System.IDisposable owner, string label)
        {
            if (next == null)
            {
                return;
            }
            // A model that arrives while the pet is away waits until it is back.
            if (IsAway || _flight != null)
            {
                DropPending();
                next.SetActive(false);
                _pendingModel = next;
                _pendingOwner = owner;
                _pendingName = label;
                return;
            }
            DoSwap(next, owner, label);
        }

        /// <summary>Swap in the current character's bundled model.</summary>
        public void SwitchCharacter()
        {
            var next = InstantiateBundled();
            if (next == null)
            {
                return;
            }
            // Anything parked is dropped and the walk is stopped first, because the new character
            // replaces them.
            DropPending();
            StopTravel();
            DoSwap(next, null, "character " + CharacterManifest.Current.Id);
            if (CharacterManifest.Current.SellalorLook && _lastLook == null)
            {
                ApplyDefaultLook();
            }
            FitCamera();
            // A walker left in the air by a flier's position falls to the floor.
            if (Walker && _uwc.windowPosition.y > GroundY() + 1f)
            {
                _travel = StartCoroutine(Fall());
            }
            else if (!_sleeping)
            {
                Play("wave");
            }
        }

        /// <summary>Put the bundled character back, a no-op when it is already
        /// the one on stage.</summary>
        public void RestoreBundledModel()
        {
            // With no owner and nothing parked, the bundled model is already on stage.
            if (_modelOwner == null && _pendingModel == null)
            {
                return;
            }
            var bundled = InstantiateBundled();
            if (bundled == null)
            {
                return;
            }
            SwapModel(bundled, null, "bundled");
        }

        private void DropPending()
        {
            if (_pendingModel != null)
            {
                Destroy(_pendingModel);
            }
            _pendingOwner?.Dispose();
            _pendingModel = null;
            _pendingOwner = null;
        }

        private void DoSwap(GameObject next, System.IDisposable owner, string label)
        {
            EndMove();
            // With no model yet the new one is shown. Otherwise it keeps the visibility of the old
            // one, so a swap while hidden stays hidden.
            var wasVisible = _model == null || _model.activeSelf;
            // Where the pet is at home, by the record that survives a flight.
            var home = _homeKnown ? _homeLocalPos :
                _model != null ? _model.transform.localPosition : Vector3.zero;
            var oldModel = _model;
            var oldOwner = _modelOwner;
            var oldLook = _look;

            next.transform.SetParent(transform, false);
            next.transform.localPosition = home;
            next.name = "pip";
            _look = null;

            // A swapped model always gets stage 5, so no gear is hidden.
            Adopt(next, 5);
            _modelOwner = owner;
            // The last look is put back on the new model. _look was cleared above so ApplyLook
            // builds a fresh PetLook on it.
            if (_lastLook != null)
            {
                ApplyLook(_lastLook);
            }
            next.SetActive(wasVisible);
            // Asleep stays asleep.
            if (_sleeping)
            {
                Play("sleep");
            }
            // Release what belonged to the model being replaced.
            oldLook?.Release();
            if (oldModel != null)
            {
                Destroy(oldModel);
            }
            oldOwner?.Dispose();
            Debug.Log("[Pet] model swapped: " + label);
        }

        // Combined bounds of every renderer under the model, in world space.
        private Bounds WorldBounds()
        {
            // With no visible renderer, this zero-size box at the pet's position is returned.
            var bounds = new Bounds(transform.position, Vector3.zero);
            var first = true;
            if (_renderers == null)
            {
                return bounds;
            }
            foreach (var r in _renderers)
            {
                // Disabled or inactive renderers are left out, so hidden gear does not widen the
                // framing.
                if (!r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (first)
                {
                    bounds = r.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return bounds;
        }

        private void FitCamera()
        {
            var bounds = WorldBounds();
            // Half of the larger horizontal or vertical extent with a margin, never below 0.01, so
            // an empty model still gives a valid distance.
            float half = Mathf.Max(bounds.extents.x, bounds.extents.y, 0.01f) * Margin;
            // The distance at which that half-size fills half of the vertical field of view.
            float distance = half / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _cam.transform.position = bounds.center + new Vector3(
                0f, half * 0.15f, distance);
            _cam.transform.LookAt(bounds.center);
            _cam.nearClipPlane = Mathf.Max(0.001f, distance * 0.05f);
            _cam.farClipPlane = distance * 4f;
        }

        private IEnumerator PlaceWindow()
        {
            var size = new Vector2(_args.WindowSize, _args.WindowSize);
            // The wait for the controller to report a size is at most 120 frames.
            for (var i = 0; i < 120 && _uwc.windowSize == Vector2.zero; i++)
            {
                yield return null;
            }
            _uwc.windowSize = size;
            // One more frame so the size applies before the position.
            yield return null;
            var mon = UniWindowController.GetMonitorRect(0);
            // A zero-width rect means no monitor was reported, so the window is left where it is.
            if (mon.width > 0)
            {
                _uwc.windowPosition = PetPlacement.StartSpot(size);
                if (Walker)
                {
                    _uwc.windowPosition = new Vector2(_uwc.windowPosition.x, GroundY());
                }
            }
            _lastWinPos = _savedPos = _uwc.windowPosition;
            _stillSince = Time.realtimeSinceStartup;
            _placed = true;
            Debug.Log($"[P0] window at {_uwc.windowPosition} size {_uwc.windowSize}," +
                $" monitor {mon}, monitors {UniWindowController.GetMonitorCount()}");
            // The greeting waits a second after placement.
            yield return new WaitForSecondsRealtime(1.0f);
            GreetOnce();
        }

        /// <summary>The user is here right now: a press is down, they touched
        /// the pet recently, or the cursor is near the window.</summary>
        public bool UserBusy => _pressed ||
            Time.realtimeSinceStartup - _lastUserAt < UserQuietSeconds ||
            CursorNear(CursorNearPx);

        /// <summary>Whether the pet is free for something scripted now.</summary>
        public bool CanAct => _model != null && _model.activeSelf &&
                              !IsAway && !_sleeping &&
                              _flight == null && _travel == null && !_pressed &&
                              _pendingModel == null && Time.realtimeSinceStartup >= _reactUntil;

        /// <summary>A walk in progress.</summary>
        public bool Travelling => _travel != null;

        /// <summary>How long since the user last touched the pet.</summary>
        public float SinceTouched => Time.realtimeSinceStartup - _lastUserAt;

        /// <summary>How long since any mouse movement at all.</summary>
        public float SinceMouseMoved => Time.realtimeSinceStartup - _lastMoveAt;

        /// <summary>The window's position (bottom left, y-up).</summary>
        public Vector2 WindowPos => _uwc.windowPosition;

        /// <summary>Whether a flier can be nudged now; when it can, it is woken,
        /// any walk is stopped and it counts as busy for a few seconds.</summary>
        public bool ReadyForNudge()
        {
            // Even a sleeping pet is refused in sleep mode, since only touches may wake it there.
            if (_model == null || !_model.activeSelf || IsAway || _sleepMode ||
                _pressed || _flight != null || _pendingModel != null)
            {
                return false;
            }
            if (Walker)
            {
                return false;
            }
            if (_sleeping)
            {
                _sleeping = false;
                // Waking restores the normal frame rate.
                Application.targetFrameRate = _args.Fps;
            }
            StopTravel();
            _lastMoveAt = Time.realtimeSinceStartup;
            // The pet counts as busy for 6 s, so CanAct stays false for that long.
            _reactUntil = Time.realtimeSinceStartup + 6f;
            return true;
        }

        /// <summary>Where the pet's head is on screen, with a bottom-left
        /// origin.</summary>
        public Vector2 HeadScreenPoint
        {
            get
            {
                var head = HeadGuiPoint;
                return new Vector2(head.x, Screen.height - head.y);
            }
        }

        /// <summary>Turn the body towards a horizontal direction, or back to
        /// facing the camera with 0.</summary>
        public void Face(float dx)
        {
            if (_model == null)
            {
                return;
            }
            // Below 0.01 the body faces front. Otherwise it turns 40 degrees, away from the sign
            // of dx.
            _model.transform.localRotation = Mathf.Abs(dx) < 0.01f
                ? Quaternion.identity : Quaternion.Euler(0f, -Mathf.Sign(dx) * TurnDeg, 0f);
        }

        /// <summary>Move the window (bottom left, y-up).</summary>
        public void SetWindowPos(Vector2 pos)
        {
            if (_uwc != null)
            {
                _uwc.windowPosition = pos;
            }
        }

        /// <summary>How big the window is, in window pixels.</summary>
        public Vector2 WindowSize => _uwc.windowSize;

        /// <summary>Whether the model has its own clip for this action.</summary>
        public bool Has(string action)
        {
            return PetActions.HasOwn(_anim, action);
        }

        /// <summary>Whether this character stays on the ground and walks.</summary>
        public bool Walker => !CharacterManifest.Current.CanFly;

        /// <summary>The line a walking character stands on: the floor of the
        /// monitor the window is on.</summary>
        public float GroundY()
        {
            var mon = PetPlacement.MonitorAt(PetPlacement.Center(_uwc.windowPosition, _uwc.windowSize))
                ?? UniWindowController.GetMonitorRect(0);
            // With no monitor under the window's centre, monitor 0 is used.
            return mon.yMin + PetPlacement.Ground(mon);
        }

        private bool CursorNear(float px)
        {
            var size = _uwc.windowSize;
            if (size == Vector2.zero)
            {
                return false;
            }
            // The window rect is grown by px on every side.
            var area = new Rect(_uwc.windowPosition - Vector2.one * px, size + Vector2.one * 2f * px);
            return area.Contains(UniWindowController.GetCursorPosition());
        }

        /// <summary>The user did something to the pet (click, stroke).</summary>
        public event System.Action Touched;

        /// <summary>Whether the model is up on screen.</summary>
        public bool Visible => _model != null && _model.activeSelf;

        private void TouchedByUser()
        {
            _lastUserAt = Time.realtimeSinceStartup;
            Touched?.Invoke();
        }

        /// <summary>Play one pet action, if the model has a clip for it.</summary>
        public bool PlayAction(string action, bool loop = false)
        {
            var clip = CharacterManifest.Current.ClipFor(_anim, action);
            if (clip == null)
            {
                return false;
            }
            Play(clip, loop);
            return true;
        }

        private void GreetOnce()
        {
            if (_greeted || _model == null || !_model.activeSelf || IsAway || _sleeping)
            {
                return;
            }
            _greeted = true;
            Play("wave");
        }

        /// <summary>Walk the window to a target. `done' reports how it ended:
        /// true on arrival, false when the walk was stopped.</summary>
        public void TravelTo(Vector2 target, float speed, float arc, string action,
                             float bob, System.Action<bool> done)
        {
            StopTravel();
            _travelDone = done;
            _travel = StartCoroutine(Travel(target, speed, arc, action, bob));
        }

        /// <summary>Follow the cursor until it has been still for a while. A
        /// walker follows along the monitor's floor, a flier beside the cursor.
        /// `done' fires with false when the chase is over.</summary>
        public void ChaseCursor(System.Action<bool> done)
        {
            StopTravel();
            _travelDone = done;
            _chasing = true;
            _travel = StartCoroutine(Walker ? ChaseOnGround() : Chase());
        }

        private IEnumerator Chase()
        {
            PlayAction("fly", loop: true);
            // Stay on the side of the cursor the pet started on.
            var side = UniWindowController.GetCursorPosition().x >
                PetPlacement.Center(_uwc.windowPosition, _uwc.windowSize).x ? -1f : 1f;
            while (_model != null && SinceMouseMoved <= UserQuietSeconds)
            {
                var winSize = _uwc.windowSize;
                var cursor = UniWindowController.GetCursorPosition();
                var want = cursor + new Vector2(
                    side * (winSize.x * 0.5f + 60f), 20f) - winSize * 0.5f;
                // Kept inside the monitor the cursor is on.
                var monitor = PetPlacement.MonitorAt(cursor) ?? UniWindowController.GetMonitorRect(0);
                var (left, right) = PetPlacement.XRange(monitor, winSize.x);
                var floor = monitor.yMin + PetPlacement.Ground(monitor);
                // On a monitor shorter than the window, the ceiling is held at the floor, so the
                // clamp never gets an inverted range.
                var ceil = Mathf.Max(floor, monitor.yMax - winSize.y);
                want = new Vector2(Mathf.Clamp(want.x, left, right), Mathf.Clamp(want.y, floor, ceil));

                var pos = _uwc.windowPosition;
                var delta = want - pos;
                // Follow, do not teleport.
                var step = 320f * Time.deltaTime;
                if (delta.magnitude > step)
                {
                    delta = delta.normalized * step;
                }
                _uwc.windowPosition = pos + delta;
                // Face the way it is going.
                var yaw = Mathf.Abs(delta.x) > 0.5f ? -Mathf.Sign(delta.x) * TurnDeg : 0f;
                _model.transform.localRotation = Quaternion.Slerp(
                    _model.transform.localRotation, Quaternion.Euler(0f, yaw, 0f),
                    1f - Mathf.Exp(-6f * Time.deltaTime));
                yield return null;
            }
            if (_model != null)
            {
                _model.transform.localRotation = Quaternion.identity;
            }
            _chasing = false;
            _travel = null;
            // The callback is taken before TravelTo, because TravelTo's StopTravel and its new
            // _travelDone would otherwise overwrite or fire it. The settle-down walk then reports
            // false to the original caller.
            var done = _travelDone;
            _travelDone = null;
            // Settle down onto the floor of the monitor it ended up on.
            var ground = PetPlacement.MonitorAt(PetPlacement.Center(_uwc.windowPosition, _uwc.windowSize))
                ?? UniWindowController.GetMonitorRect(0);
            var home = new Vector2(_uwc.windowPosition.x, ground.yMin + PetPlacement.Ground(ground));
            // _travel is already null here, so this call's StopTravel does nothing and the chase's
            // callback does not fire twice.
            TravelTo(home, 350f, 0f, "fly", 0f, _ => done?.Invoke(false));
        }

        private IEnumerator ChaseOnGround()
        {
            PlayAction("walk", loop: true);
            var pounceUntil = 0f;
            while (_model != null && SinceMouseMoved <= UserQuietSeconds)
            {
                var winSize = _uwc.windowSize;
                var cursor = UniWindowController.GetCursorPosition();
                var monitor = PetPlacement.MonitorAt(cursor) ?? UniWindowController.GetMonitorRect(0);
                var floor = monitor.yMin + PetPlacement.Ground(monitor);
                var (left, right) = PetPlacement.XRange(monitor, winSize.x);
                // Only x follows the cursor; the pet stays on the floor.
                var want = Mathf.Clamp(cursor.x - winSize.x * 0.5f, left, right);
                var pos = _uwc.windowPosition;
                var gap = want - pos.x;
                var now = Time.realtimeSinceStartup;

                // Pounced and still playing it: stay put, then get back to walking.
                if (now < pounceUntil)
                {
                    yield return null;
                    continue;
                }
                if (pounceUntil > 0f && _model != null)
                {
                    pounceUntil = 0f;
                    PlayAction("walk", loop: true);
                }
                // Under the cursor and the cursor low enough: pounce on it.
                if (Mathf.Abs(gap) < 70f && cursor.y - floor < CursorNearPx + winSize.y * 0.5f)
                {
                    PlayAction("play");
                    var clip = CharacterManifest.Current.ClipFor(_anim, "play");
                    // Without a clip, or without an Animation, the pounce holds for 0.8 s.
                    pounceUntil = now + (clip != null && _anim != null ? _anim[clip].length : 0.8f);
                    yield return null;
                    continue;
                }

                // Walk towards it at walking speed.
                var step = 260f * Time.deltaTime;
                if (Mathf.Abs(gap) > step)
                {
                    gap = Mathf.Sign(gap) * step;
                }
                _uwc.windowPosition = new Vector2(pos.x + gap, floor);
                var yaw = Mathf.Abs(gap) > 0.5f ? -Mathf.Sign(gap) * TurnDeg : 0f;
                _model.transform.localRotation = Quaternion.Slerp(
                    _model.transform.localRotation, Quaternion.Euler(0f, yaw, 0f),
                    1f - Mathf.Exp(-6f * Time.deltaTime));
                yield return null;
            }
            if (_model != null)
            {
                _model.transform.localRotation = Quaternion.identity;
            }
            if (!_sleeping && _anim != null)
            {
                _anim.CrossFade(CharacterManifest.Current.ClipFor(_anim, "idle") ?? "idle", 0.2f);
            }
            _chasing = false;
            _travel = null;
            var done = _travelDone;
            _travelDone = null;
            done?.Invoke(false);
        }

        /// <summary>Fall from a perch to the monitor's floor, gravity-shaped, with
        /// a little hop on landing.</summary>
        private IEnumerator Fall()
        {
            var ground = GroundY();
            var v = 0f;
            PlayAction("surprised");
            while (_model != null && _uwc.windowPosition.y > ground + 0.5f)
            {
                // The fall speeds up at 900 px/s², and the Max keeps the window from going below
                // the ground in a single step.
                v += 900f * Time.deltaTime;
                var pos = _uwc.windowPosition;
                pos.y = Mathf.Max(ground, pos.y - v * Time.deltaTime);
                _uwc.windowPosition = pos;
                yield return null;
            }
            // The model may be gone before this point. _travel is still cleared, so Update and
            // CanAct do not see a walk that is over.
            _travel = null;
            if (_model == null)
            {
                yield break;
            }
            Play("happy");
            StartMove(Move.Hop, 0.5f, 0.08f);
            var done = _travelDone;
            _travelDone = null;
            done?.Invoke(true);
        }

        /// <summary>Walk off the edge of the current monitor and in from the
        /// matching edge of another one, ending a little inside it.</summary>
        public void WalkToMonitor(Rect to, System.Action<bool> done)
        {
            var size = _uwc.windowSize;
            var from = PetPlacement.MonitorAt(PetPlacement.Center(_uwc.windowPosition, size))
                       ?? UniWindowController.GetMonitorRect(0);
            var goesRight = to.center.x > from.center.x;
            // The leave and enter points are partly outside the monitor edges. The window slides
            // off one screen, then appears three quarters beyond the target's edge and walks in.
            var leaveAt = new Vector2(goesRight ? from.xMax - size.x * 0.25f
                                                : from.xMin - size.x * 0.75f,
                                      from.yMin + PetPlacement.Ground(from));
            var enter = new Vector2(goesRight ? to.xMin - size.x * 0.75f
                                              : to.xMax - size.x * 0.25f,
                                    to.yMin + PetPlacement.Ground(to));
            var (left, right) = PetPlacement.XRange(to, size.x);
            var inside = new Vector2(
                Mathf.Clamp(goesRight ? to.xMin + 150f : to.xMax - size.x - 150f, left, right),
                to.yMin + PetPlacement.Ground(to));
            TravelTo(leaveAt, 260f, 0f, "walk", 0f, ok =>
            {
                if (!ok)
                {
                    done?.Invoke(false);
                    return;
                }
                _uwc.windowPosition = enter;
                TravelTo(inside, 90f, 0f, "walk", 0f, done);
            });
        }

        /// <summary>Cancel the current walk; the body turns back to rest.</summary>
        private void StopTravel(bool result = false)
        {
            if (_travel == null)
            {
                return;
            }
            // StopCoroutine skips the coroutine's own cleanup, so _travel, _chasing, the rotation
            // and the callback are all reset here.
            StopCoroutine(_travel);
            _travel = null;
            _chasing = false;
            if (_model != null)
            {
                _model.transform.localRotation = Quaternion.identity;
            }
            var done = _travelDone;
            _travelDone = null;
            // The walk's callback learns that it was cut short through `result`. A press during a
            // chase passes _chasing.
            done?.Invoke(result);
        }

        private IEnumerator Travel(Vector2 target, float speed, float arc,
                                   string action, float bob)
        {
            var from = _uwc.windowPosition;
            var dist = Vector2.Distance(from, target);
            // The 0.4 s floor keeps very short hops from snapping. The Max(1, speed) guard keeps a
            // zero or negative speed from dividing by zero.
            var duration = Mathf.Max(0.4f, dist / Mathf.Max(1f, speed));
            PlayAction(action, loop: true);

            // The body turns towards where it is headed, and back at the end.
            var sign = Mathf.Sign(target.x - from.x);
            var turned = Quaternion.Euler(0f, -sign * TurnDeg, 0f);

            var t = 0f;
            while (t < duration)
            {
                if (_model == null)
                {
                    break;
                }
                t += Time.deltaTime;
                var u = Mathf.Clamp01(t / duration);
                // Smoothstep: the speed is zero at both ends. At u = 0.5 the window is halfway.
                var eased = u * u * (3f - 2f * u);
                var pos = Vector2.Lerp(from, target, eased);
                // lift along the arc plus a stride bob
                pos.y += arc * 4f * u * (1f - u)
                       + bob * Mathf.Sin(t * Mathf.PI * 3f);
                _uwc.windowPosition = pos;
                // The yaw ramps in over the first 0.25 s and out over the last 0.25 s. On a walk
                // shorter than 0.5 s it never reaches the full TurnDeg.
                var yaw01 = Mathf.Min(1f, Mathf.Min(t, duration - t) / 0.25f);
                _model.transform.localRotation = Quaternion.Slerp(Quaternion.identity, turned, yaw01);
                yield return null;
            }
            // The loop may end a little past or short of the target, so the window is set exactly
            // onto it.
            _uwc.windowPosition = target;
            if (_model != null)
            {
                _model.transform.localRotation = Quaternion.identity;
            }
            // _travel is cleared before `done` runs, so a callback that starts a new walk (as
            // WalkToMonitor does) is not erased afterwards.
            _travel = null;
            if (!_sleeping && _anim != null)
            {
                _anim.CrossFade(CharacterManifest.Current.ClipFor(_anim, "idle") ?? "idle", 0.2f);
            }
            var done = _travelDone;
            _travelDone = null;
            done?.Invoke(true);
        }

        private void PlacementTick(float now)
        {
            if (!_placed || _uwc.windowSize == Vector2.zero)
            {
                return;
            }
            var win = _uwc.windowPosition;
            // 0.25 is 0.5 px squared. Smaller jitter does not count as the window moving.
            if ((win - _lastWinPos).sqrMagnitude > 0.25f)
            {
                _lastWinPos = win;
                _stillSince = now;
            }
            else if (now - _stillSince > 2f && !_dragging && _travel == null)
            {
                if ((win - _savedPos).sqrMagnitude > 0.25f)
                {
                    PetPlacement.Save(win);
                    _savedPos = win;
                }
            }

            if (now < _guardAt)
            {
                return;
            }
            // The off-screen check runs at most every 2 s, so a flight back is not restarted every
            // frame.
            _guardAt = now + 2f;
            if (_travel != null || _dragging)
            {
                return;
            }
            // Off every monitor: fly back to the default spot.
            if (PetPlacement.MonitorAt(PetPlacement.Center(win, _uwc.windowSize)) != null)
            {
                return;
            }
            var spot = PetPlacement.DefaultSpot(_uwc.windowSize);
            Debug.Log("[Pet] off every monitor at " + PetPlacement.Fmt(win) +
                      ": flying back to " + PetPlacement.Fmt(spot));
            // The arc of CursorNearPx lifts the flight back by 120 px at its midpoint.
            TravelTo(spot, 900f, CursorNearPx, "fly", 0f, null);
        }

        private void OnApplicationQuit()
        {
            // Remember where the pet stood for the next start.
            if (_placed && _uwc != null)
            {
                PetPlacement.Save(_uwc.windowPosition);
            }
        }

        private void Update()
        {
            KeepTopmost();
            var cursor = UniWindowController.GetCursorPosition();
            var buttons = UniWindowController.GetMouseButtons();
            var now = Time.realtimeSinceStartup;

            // A move under one pixel counts as no movement, so cursor jitter neither resets the
            // idle timer nor wakes the pet.
            if ((cursor - _lastCursor).sqrMagnitude > 1f)
            {
                _lastCursor = cursor;
                _lastMoveAt = now;
                if (_sleeping && !_sleepMode)
                {
                    Wake();
                }
            }
            // In sleep mode, only touches hold off sleep. Otherwise any cursor movement does.
            var idleSince = _sleepMode ? _lastUserAt : _lastMoveAt;
            if (!_sleeping && !IsAway && _flight == null && _travel == null &&
                now - idleSince > _args.SleepAfterSeconds && !_pressed)
            {
                Sleep();
            }

            // While the window does not let clicks through, the cursor is over
            // the pet.
            var passthrough = !_uwc.isClickThrough;
            var left = (buttons & UniWindowController.MouseButton.Left) != 0;
            var right = (buttons & UniWindowController.MouseButton.Right) != 0;
            // Edges come from the previous frame's button state, so a held button counts as
            // pressed once.
            var leftDown = left && !_prevLeft;
            var rightDown = right && !_prevRight;
            _prevLeft = left;
            _prevRight = right;
            ClickedOutside = (leftDown || rightDown) && !passthrough;

            // A right click on the pet goes to the listener, or quits without one.
            if (rightDown && passthrough)
            {
                if (RightClicked == null)
                {
                    Debug.Log("[P0] right click: quit");
                    Application.Quit();
                    return;
                }
                if (TryCursorInWindowPixels(out var win))
                {
                    // Converted to a top-left origin for the listener.
                    RightClicked(new Vector2(win.x, Screen.height - win.y));
                }
            }

            // A click on the pet counts as a touch.
            if ((leftDown || rightDown) && passthrough)
            {
                TouchedByUser();
            }

            Stroke(now, cursor, passthrough && !left && !right);

            if (leftDown && !_pressed && passthrough)
            {
                // Starting a press cancels an automatic walk so the window is
                // never moving against the user's own hand.
                StopTravel(_chasing);
                _pressed = true;
                _dragging = false;
                _pressCursor = cursor;
                _pressWindow = _uwc.windowPosition;
            }
            else if (left && _pressed)
            {
                if (!_dragging)
                {
                    var delta = cursor - _pressCursor;
                    if (delta.magnitude > DragThresholdPx)
                    {
                        _dragging = true;
                        EndMove();
                        if (Walker)
                        {
                            PlayAction("surprised");
                        }
                        else
                        {
                            Play("fly", loop: true);
                        }
                    }
                }
                if (_dragging)
                {
                    _uwc.windowPosition = _pressWindow + (cursor - _pressCursor);
                }
            }
            else if (!left && _pressed)
            {
                _pressed = false;
                if (!_dragging)
                {
                    Tap(now);
                }
                else
                {
                    Dropped();
                }
                _dragging = false;
            }

            PlacementTick(now);
            // A parked model comes in once the pet is back and still.
            if (_pendingModel != null && !IsAway && _flight == null && _travel == null)
            {
                var next = _pendingModel;
                var owner = _pendingOwner;
                var label = _pendingName;
                // The pending fields are cleared before DoSwap, so DropPending cannot destroy this
                // model.
                _pendingModel = null;
                _pendingOwner = null;
                next.SetActive(true);
                DoSwap(next, owner, label);
            }
            // A one-shot that finished falls through to the idle.
            if (_anim != null && !_sleeping && _flight == null && _travel == null
                && !_anim.isPlaying)
            {
                _anim.CrossFade(CharacterManifest.Current.ClipFor(_anim, "idle") ?? "idle", 0.2f);
            }
        }

        // Re-asserts the topmost flag once a second until it holds.
        private void KeepTopmost()
        {
            var now = Time.realtimeSinceStartup;
            if (now < _topmostCheckAt)
            {
                return;
            }
            _topmostCheckAt = now + 1f;
            if (_uwc.isTopmost)
            {
                if (!_topmostLogged)
                {
                    _topmostLogged = true;
                    Debug.Log($"[P0] topmost on after {now:0.0} s");
                }
                return;
            }
            // Only when it has not taken.
            _uwc.isTopmost = true;
        }

        private void LateUpdate()
        {
            ApplyMove();
            if (!_args.HeadFollow || _head == null)
            {
                return;
            }
            // The head turns towards the cursor, capped at HeadMaxDeg.
            var look = Quaternion.identity;
            if (!_sleeping && TryCursorInWindowPixels(out var pointer))
            {
                var headPos = _head.position;
                var screen = _cam.WorldToScreenPoint(headPos);
                var depth = Mathf.Max(0.01f, screen.z);
                var toTarget = _cam.ScreenToWorldPoint(
                    new Vector3(pointer.x, pointer.y, depth)) - headPos;
                var toCamera = (_cam.transform.position - headPos).normalized;
                // The head turn is the rotation that takes the head-to-camera direction onto the
                // head-to-pointer direction, measured at the head's depth, so a pointer straight
                // over the head gives no turn. RotateTowards caps it at HeadMaxDeg. A pointer far
                // off still only turns the head 35 degrees.
                var turn = Quaternion.FromToRotation(toCamera, (toCamera * depth + toTarget).normalized);
                look = Quaternion.RotateTowards(Quaternion.identity, turn, HeadMaxDeg);
            }

            // Ease the lean in and out instead of snapping.
            _headOffset = Quaternion.Slerp(_headOffset,
                look, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // If nothing else moved the bone since last frame, start from the
            // local rotation it had before the lean, so the lean is not stacked.
            var fromRest = _headTouched && _head.localRotation == _headSet ? _headBase : _head.localRotation;
            _headBase = fromRest;
            _head.localRotation = fromRest;
            _head.rotation = _headOffset * _head.rotation;
            _headSet = _head.localRotation;
            _headTouched = true;
        }

        /// <summary>Cursor position relative to the window, scaled to screen
        /// pixels, still y-up.</summary>
        private bool TryCursorInWindowPixels(out Vector2 px)
        {
            px = default;
            var size = _uwc.windowSize;
            if (size.x <= 0f || size.y <= 0f)
            {
                return false;
            }
            var local = UniWindowController.GetCursorPosition() - _uwc.windowPosition;
            // Window pixels are scaled to the render size, so the result can go straight into
            // Camera screen-space calls.
            px = new Vector2(local.x * Screen.width / size.x,
                             local.y * Screen.height / size.y);
            return true;
        }

        private bool _wantVisible = true;

        public void SetModelVisible(bool visible)
        {
            _wantVisible = visible;
            // SetHidden takes priority: the wish is kept in _wantVisible and shows again once
            // unhidden.
            visible &= !_hidden;
            if (_model != null && _model.activeSelf != visible)
            {
                _model.SetActive(visible);
            }
            if (visible && _placed)
            {
                GreetOnce();
            }
        }

        public void SetHidden(bool hidden)
        {
            if (_hidden == hidden)
            {
                return;
            }
            _hidden = hidden;
            if (hidden)
            {
                StopTravel();
            }
            if (_model != null)
            {
                _model.SetActive(_wantVisible && !hidden);
            }
        }

        public void SetSleepMode(bool on)
        {
            _sleepMode = on;
            // Switching the mode on puts the pet straight to sleep, unless it is away or flying.
            if (on && !_sleeping && !IsAway && _flight == null)
            {
                StopTravel();
                Sleep();
            }
        }

        /// <summary>The default look: the gear hidden and a smaller scale.</summary>
        public void ApplyDefaultLook()
        {
            var hide = new JArray();
            foreach (var gate in Gear)
            {
                // Each Gear pattern's source text is passed on as its name.
                hide.Add(gate.Name.ToString());
            }
            ApplyLook(new JObject
            {
                ["key"] = "local-chick",
                ["scale"] = 0.85,
                ["gearHidden"] = hide,
                ["materials"] = new JObject()
            });
        }

        public void ApplyLook(JObject look)
        {
            // The look is remembered even when it cannot be applied now, so a later swap puts it
            // on.
            _lastLook = look;
            if (_model == null || !CharacterManifest.Current.SellalorLook)
            {
                return;
            }
            if (_look == null)
            {
                _look = new PetLook(_model.transform);
            }
            _look.Apply(look);
        }

        /// <summary>Say hello: a wave, or waking up when asleep.</summary>
        public void Greet()
        {
            if (IsAway || Quiet || _sleepMode)
            {
                return;
            }
            if (_sleeping)
            {
                Wake();
                return;
            }
            Play("wave");
        }

        /// <summary>A show of affection: the happy clip, a wiggle and hearts.</summary>
        public void Love()
        {
            if (IsAway || _sleepMode)
            {
                return;
            }
            if (_sleeping)
            {
                Wake();
            }
            Play("happy");
            StartMove(Move.Wiggle, 0.9f, 0f);
            Pop("heart", 2);
        }

        /// <summary>The top of the model on screen, in GUI coordinates.</summary>
        public Vector2 TopGuiPoint
        {
            get
            {
                if (_cam == null || _renderers == null)
                {
                    return new Vector2(Screen.width * 0.5f, Screen.height * 0.12f);
                }
                var b = WorldBounds();
                var p = _cam.WorldToScreenPoint(new Vector3(b.center.x, b.max.y, b.center.z));
                return new Vector2(p.x, Screen.height - p.y);
            }
        }

        /// <summary>Where the head is on screen right now, in GUI coordinates.</summary>
        public Vector2 HeadGuiPoint
        {
            get
            {
                if (_head == null || _cam == null)
                {
                    return new Vector2(Screen.width * 0.5f, Screen.height * 0.35f);
                }
                var p = _cam.WorldToScreenPoint(_head.position);
                return new Vector2(p.x, Screen.height - p.y);
            }
        }

        /// <summary>A catch: the clip and the motion the catch asks for.</summary>
        public void CheerCatch(CatchLook c)
        {
            if (IsAway || Quiet || _sleepMode)
            {
                return;
            }
            if (_sleeping)
            {
                Wake();
            }
            Play(c.Clip);
            switch (c.Move)
            {
                case "barrel":
                    StartMove(Move.Barrel, c.Duration, 0.10f);
                    break;
                case "loop":
                    StartMove(Move.Flip, c.Duration, 0.12f);
                    break;
                case "loopspin":
                    StartMove(Move.Flip, c.Duration, 0.16f);
                    break;
                case "dip":
                    StartMove(Move.Hop, c.Duration, 0.06f);
                    break;
                case "sway":
                    StartMove(Move.Wiggle, c.Duration, 0f);
                    break;
                case "divespin":
                    StartMove(Move.Spin, c.Duration, 0.08f);
                    break;
                default:
                    StartMove(Move.Hop, c.Duration, 0.12f);
                    break;
            }
        }

        /// <summary>A result: the pet cheers (happy + hop).</summary>
        public void Cheer()
        {
            if (IsAway || Quiet || _sleepMode)
            {
                return;
            }
            if (_sleeping)
            {
                Wake();
            }
            Play("happy");
            StartMove(Move.Hop, 0.6f, 0.12f);
        }

        /// <summary>Wave and fly off out of the window; the model is hidden
        /// until ComeHome.</summary>
        public void GoAway()
        {
            if (IsAway || _model == null)
            {
                return;
            }
            StopTravel();
            EndMove();
            IsAway = true;
            if (_flight != null)
            {
                StopCoroutine(_flight);
            }
            _flight = StartCoroutine(FlyOut());
        }

        /// <summary>Fly back in and be home. A no-op when not away.</summary>
        public void ComeHome()
        {
            if (!IsAway || _model == null)
            {
                return;
            }
            IsAway = false;
            if (_flight != null)
            {
                StopCoroutine(_flight);
            }
            _flight = StartCoroutine(FlyIn());
        }

        // Where the flight ends, relative to home, scaled by the model's height
        // so every model leaves the frame: up and to the right.
        private Vector3 OffscreenOffset()
        {
            var bounds = WorldBounds();
            var height = Mathf.Max(bounds.size.y, 0.01f);
            // At 3.2 heights up and 0.6 across, the model leaves the frame, since the camera
            // frames roughly one height with margin.
            return new Vector3(height * 0.6f, height * 3.2f, 0f);
        }

        private IEnumerator FlyOut()
        {
            if (!_homeKnown)
            {
                _homeLocalPos = _model.transform.localPosition;
                _homeKnown = true;
            }
            if (_sleeping)
            {
                _sleeping = false;
                Application.targetFrameRate = _args.Fps;
            }
            Play("wave");
            yield return new WaitForSecondsRealtime(0.6f);
            Play("fly", loop: true);

            var from = _homeLocalPos;
            var to = _homeLocalPos + OffscreenOffset();
            // u squared speeds up, so the pet leaves slowly, then fast.
            for (var t = 0f; t < FlightSeconds; t += Time.deltaTime)
            {
                var u = t / FlightSeconds;
                _model.transform.localPosition = Vector3.Lerp(from, to, u * u);
                yield return null;
            }
            SetModelVisible(false);
            // Hidden first, then moved home, so the jump back is never seen.
            _model.transform.localPosition = _homeLocalPos;
            _flight = null;
            Debug.Log("[Pet] away: flying with you in the game");
        }

        private IEnumerator FlyIn()
        {
            if (!_homeKnown)
            {
                _homeLocalPos = _model.transform.localPosition;
                _homeKnown = true;
            }
            var from = _homeLocalPos + OffscreenOffset();
            _model.transform.localPosition = from;
            SetModelVisible(true);
            Play("fly", loop: true);

            for (var t = 0f; t < FlightSeconds; t += Time.deltaTime)
            {
                var u = t / FlightSeconds;
                _model.transform.localPosition = Vector3.Lerp(
                    from, _homeLocalPos, 1f - (1f - u) * (1f - u));
                yield return null;
            }
            _model.transform.localPosition = _homeLocalPos;
            Play("wave");
            // Landing counts as movement, so it does not fall asleep right away.
            _lastMoveAt = Time.realtimeSinceStartup;
            _flight = null;
            Debug.Log("[Pet] home");
        }

        private void Tap(float now)
        {
            if (_model == null || !_model.activeSelf)
            {
                return;
            }
            if (_sleeping)
            {
                Wake();
                return;
            }
            // The window is counted from the first tap of a run. Three taps within 0.65 s make a
            // triple.
            if (now - _firstTapAt > TripleTapWindow)
            {
                _firstTapAt = now;
                _tapCount = 0;
            }
            _tapCount++;
            // A triple resets the run, so a fourth tap starts a new one.
            if (_tapCount >= 3)
            {
                _tapCount = 0;
                _firstTapAt = -10f;
                // Triple tap: the big flourish.
                if (Walker)
                {
                    PlayAction("play");
                    StartMove(Move.Hop, 0.9f, 0.18f);
                }
                else
                {
                    Play("spot_rare");
                    StartMove(Move.Flip, 1.3f, 0.14f);
                }
                Pop("confetti", 1);
                Pop("star", 1);
                Pop("heart", 3);
                return;
            }
            if (_tapCount == 2)
            {
                // Double tap: the happy clip with a hop or a spin.
                Play("happy");
                StartMove(Walker ? Move.Hop : Move.Spin, 0.8f, Walker ? 0.12f : 0.08f);
                Pop("heart", 2);
                Pop("sparkle", 1);
                return;
            }
            if (IsOnHead())
            {
                Play("wave");
                StartMove(Move.Wiggle, 0.7f, 0f);
            }
            else
            {
                Play("happy");
                StartMove(Move.Hop, 0.6f, 0.12f);
            }
            Pop("heart", 1);
        }

        private void Dropped()
        {
            if (_model == null || !_model.activeSelf)
            {
                return;
            }
            // A walker dropped above the floor falls back down to it.
            if (Walker && _uwc.windowPosition.y > GroundY() + 1f)
            {
                StopTravel();
                _travel = StartCoroutine(Fall());
                return;
            }
            Play("happy");
            StartMove(Move.Hop, 0.5f, 0.08f);
        }

        // A stroke: the cursor moving back and forth over the pet with no button
        // down. Only horizontal direction changes count.
        private void Stroke(float now, Vector2 cursor, bool over)
        {
            var dx = cursor.x - _strokeLast.x;
            _strokeLast = cursor;
            // The last cursor position is updated even when stroking does not count, so the next
            // dx is never one large jump.
            if (!over || _model == null || !_model.activeSelf || IsAway || _sleepMode)
            {
                _strokeTurns = 0;
                return;
            }
            // Moves under 3 px are skipped without changing direction.
            if (Mathf.Abs(dx) < 3f)
            {
                return;
            }
            var dir = Mathf.Sign(dx);
            if (dir == _strokeDir)
            {
                return;
            }
            _strokeDir = dir;
            if (now - _strokeStart > StrokeWindow)
            {
                _strokeStart = now;
                _strokeTurns = 0;
            }
            // A run that hits five turns during the cooldown keeps counting, and the love fires on
            // the next turn once the cooldown is over.
            if (++_strokeTurns < StrokeTurns || now - _lovedAt < StrokeCooldown)
            {
                return;
            }
            _strokeTurns = 0;
            _lovedAt = now;
            TouchedByUser();
            if (_sleeping)
            {
                Wake();
            }
            if (!PlayAction("petted"))
            {
                Play("happy");
            }
            StartMove(Move.Wiggle, 0.9f, 0f);
            Pop("heart", 3);
        }

        /// <summary>The cursor took a shape: the pet reacts to a hand, a text
        /// cursor or a busy cursor when it is free and the user is not busy.</summary>
        public bool Curious(CursorShape.Kind shape)
        {
            if (!CanAct || UserBusy || Quiet || _model == null || !_model.activeSelf)
            {
                return false;
            }
            var said = shape switch
            {
                CursorShape.Kind.Hand => "link",
                CursorShape.Kind.Text => "quill",
                CursorShape.Kind.Busy => "clock",
                _ => null
            };
            if (said == null)
            {
                return false;
            }
            if (shape == CursorShape.Kind.Busy)
            {
                Play("idle");
                StartMove(Move.Wiggle, 1.1f, 0f);
            }
            else
            {
                Play("spot_rare");
                StartMove(Move.Hop, 0.5f, 0.06f);
            }
            Pop(said, 1);
            return true;
        }

        private void Pop(string icon, int count)
        {
            Popped?.Invoke(icon, count);
        }

        private void StartMove(Move move, float seconds, float amp)
        {
            // Away or flying: the model is hidden or moving anyway.
            if (_model == null || _flight != null || IsAway)
            {
                return;
            }
            // A new motion first puts the model back to its rest pose, so the base is never taken
            // from a half-played motion.
            EndMove();
            var t = _model.transform;
            var bounds = WorldBounds();
            var parent = t.parent;
            _moveBasePos = t.localPosition;
            _moveBaseRot = t.localRotation;
            // Spin and flip about the figure's own centre, not its feet.
            _moveCenter = parent != null ? parent.InverseTransformPoint(bounds.center) : bounds.center;
            _moveH = parent != null
                ? parent.InverseTransformVector(new Vector3(0f, bounds.size.y, 0f)).y
                : bounds.size.y;
            _move = move;
            _moveAt = Time.realtimeSinceStartup;
            // Never shorter than 0.05 s, so u cannot divide by zero.
            _moveDur = Mathf.Max(0.05f, seconds);
            _moveAmp = amp;
        }

        private void EndMove()
        {
            if (_move == Move.None)
            {
                return;
            }
            _move = Move.None;
            if (_model == null)
            {
                return;
            }
            _model.transform.localPosition = _moveBasePos;
            _model.transform.localRotation = _moveBaseRot;
        }

        private void ApplyMove()
        {
            if (_move == Move.None || _model == null)
            {
                return;
            }
            var u = (Time.realtimeSinceStartup - _moveAt) / _moveDur;
            // A flight or a drag ends the motion.
            if (u >= 1f || _flight != null || _dragging)
            {
                EndMove();
                return;
            }
            // This eases out: at u = 0.5 it gives 0.75, so a spin or flip covers three quarters of
            // its turn in the first half of the move.
            var easeOut = 1f - (1f - u) * (1f - u);       // ease-out over the whole move

            var rot = Quaternion.identity;
            var up = 0f;
            switch (_move)
            {
                case Move.Hop:                          // up and down
                    // sin(pi * u) is zero at both ends, so the model starts and ends at its base
                    // position when u reaches 1.
                    up = Mathf.Sin(Mathf.PI * u) * _moveAmp;
                    break;
                case Move.Spin:                         // turns about itself
                    rot = Quaternion.AngleAxis(360f * easeOut, Vector3.up);
                    up = Mathf.Sin(Mathf.PI * u) * _moveAmp;
                    break;
                case Move.Flip:                         // one somersault
                    rot = Quaternion.AngleAxis(-360f * easeOut, Vector3.right);
                    up = Mathf.Sin(Mathf.PI * u) * _moveAmp;
                    break;
                case Move.Wiggle:                       // rock side to side
                    rot = Quaternion.AngleAxis(
                        Mathf.Sin(u * Mathf.PI * 4f) * 18f * (1f - u), Vector3.forward);
                    break;
                case Move.Barrel:                       // a roll
                    rot = Quaternion.AngleAxis(360f * easeOut, Vector3.forward);
                    up = Mathf.Sin(Mathf.PI * u) * _moveAmp;
                    break;
            }
            var t = _model.transform;
            // Rotating the rest offset about _moveCenter turns the figure about its middle instead
            // of its pivot. The lift is a share of the model height, so an amp of 0.12 lifts any
            // model by 12% of its height.
            t.localPosition = _moveCenter + rot * (_moveBasePos - _moveCenter)
                              + Vector3.up * (up * _moveH);
            t.localRotation = rot * _moveBaseRot;
        }

        private bool IsOnHead()
        {
            if (!TryCursorInWindowPixels(out var px))
            {
                return false;
            }
            // Project the eight corners of the combined bounds onto the screen;
            // the top band of that range is the head.
            var bounds = WorldBounds();
            var low = float.MaxValue;
            var high = float.MinValue;
            for (var i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var s = _cam.WorldToScreenPoint(corner).y;
                if (s < low) low = s;
                if (s > high) high = s;
            }
            // Screen y grows upwards, so the smallest projected y is the model's lowest point.
            // With the corners projecting from y 100 to 300 and HeadShare 0.42, the boundary is
            // 300 - 200 * 0.42 = 216, and a pointer above 216 counts as the head.
            var boundary = high - (high - low) * HeadShare;
            return px.y > boundary;
        }

        // Play one of the model's clips through the character's clip mapping.
        private void Play(string clip, bool loop = false)
        {
            clip = CharacterManifest.Current.ClipFor(_anim, clip);
            // The mapped name can be null or not be a clip on this model, and in both cases
            // nothing plays.
            if (_anim == null || clip == null || _anim[clip] == null)
            {
                return;
            }
            if (loop)
            {
                // Asking for a loop changes the clip's wrap mode for good, until the model is
                // adopted again.
                _anim[clip].wrapMode = WrapMode.Loop;
            }
            _anim.CrossFade(clip, 0.15f);
            // A one-shot keeps the pet busy until it has played out.
            var state = _anim[clip];
            // Only non-looping clips other than idle set _reactUntil, which holds CanAct false
            // until the clip ends at its speed.
            if (state.wrapMode != WrapMode.Loop && clip != "idle")
            {
                _reactUntil = Time.realtimeSinceStartup
                    + state.length / Mathf.Max(0.01f, state.speed);
            }
        }

        private void Sleep()
        {
            _sleeping = true;
            _sleptAt = Time.realtimeSinceStartup;
            Application.targetFrameRate = _args.SleepFps;
            Play("sleep");
            Debug.Log($"[P0] sleep (fps {_args.SleepFps})");
        }

        private void Wake()
        {
            _sleeping = false;
            Application.targetFrameRate = _args.Fps;
            // Waking counts as movement, so it does not doze off again on the next frame.
            _lastMoveAt = Time.realtimeSinceStartup;
            // After a long sleep the wake is a happy one.
            Play(Time.realtimeSinceStartup - _sleptAt > LongSleepSeconds ? "happy" : "wave");
            Debug.Log($"[P0] wake (fps {_args.Fps})");
        }
    }
}
