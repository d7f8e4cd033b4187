/*
 * Runs two animated pets in a borderless window sized to the primary display. Init starts the
 * Setup coroutine, which sizes the window and camera, spawns and places both pets and then sets
 * _ready. From then on Update watches the cursor each frame to handle sleeping, waking,
 * click-through and press-and-drag, and lets each free pet wander. An orthographic camera makes
 * one world unit equal one window pixel with the origin at the window centre, so the pixel
 * constants are used directly as world distances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using GLTFast;
using Kirurobo;
using DordaRia.Life;
using UnityEngine;

namespace DordaRia.Probe
{
  /// <summary>
  /// Two-models rule. Two pets walk the screen
  /// independently, each with its own random pauses. Both sleep together when
  /// nobody has moved the mouse for a while, both wake together when it moves
  /// again, fps drops on sleep.
  /// </summary>
  public sealed class TwoPetProbe : MonoBehaviour
  {
    const float PetHeightPx = 260f;
    const float GroundPx = 80f;
    const float EdgePx = 60f;
    const float SpeedPx = 70f;
    const float TurnDeg = 40f;

    /// <summary>
    /// Only pets that got a model are added, so a pet without a model is never hit-tested or
    /// animated.
    /// </summary>
    readonly List<Pet> _pets = new();
    /// <summary>
    /// glTF imports stay alive for the pets' meshes and are disposed in OnDestroy.
    /// </summary>
    readonly List<IDisposable> _imports = new();
    ProbeArgs _args;
    Camera _cam;
    UniWindowController _uwc;
    bool _ready, _sleeping;
    /// <summary>
    /// The previous frame's left-button state, so a press is acted on only on its first frame.
    /// </summary>
    bool _prevLeft;
    Pet _held;
    bool _dragged;
    Vector2 _pressCursor, _heldLast;

    // A press on a pet holds it; once the cursor moves past the threshold it is dragged.
    const float DragThresholdPx = 4f;
    /// <summary>
    /// Realtime second of the last cursor movement or press; the sleep timer counts from it.
    /// </summary>
    float _lastMoveAt;
    Vector2 _lastCursor;
    /// <summary>
    /// The window size in pixels, which is also the visible world size.
    /// </summary>
    Vector2 _size;

    /// <summary>awake or sleep, for the mode badge.</summary>
    public string Mode => _sleeping ? "sleep" : "awake";

    public void Init(ProbeArgs args, Camera cam, UniWindowController uwc)
    {
      _args = args;
      _cam = cam;
      _uwc = uwc;
      StartCoroutine(Setup());
    }

    IEnumerator Setup()
    {
      // Waits up to 120 frames for the window to report a size.
      for (var i = 0; i < 120 && _uwc.windowSize == Vector2.zero; i++)
        yield return null;

      var mon = UniWindowController.GetMonitorRect(0);
      if (mon.width <= 0f)
        mon = new Rect(0f, 0f, Screen.currentResolution.width, Screen.currentResolution.height);

      // Cover the primary display, then measure what the OS actually gave.
      _uwc.windowPosition = mon.position;
      _uwc.windowSize = mon.size;
      // Two frames give the OS time to apply the new size before it is read back.
      yield return null;
      yield return null;
      _size = _uwc.windowSize == Vector2.zero ? mon.size : _uwc.windowSize;

      _cam.orthographic = true;
      // A half height of _size.y/2 maps one unit to one pixel: a 1080-high window shows y from
      // -540 to 540.
      _cam.orthographicSize = _size.y * .5f;
      // The camera sits at z = -2000 with a far plane of 4000, so pets at z = 0 are in view.
      _cam.transform.SetPositionAndRotation(new Vector3(0f, 0f, -2000f), Quaternion.identity);
      _cam.nearClipPlane = 1f;
      _cam.farClipPlane = 4000f;

      // Aim the scene light at the pets.
      var light = FindAnyObjectByType<Light>();
      if (light != null) light.transform.rotation = Quaternion.Euler(35f, 330f, 0f);

      var pip = Spawn("pip-1", InstantiateBundled());
      // Places the first pet right of centre: 480 on a 1920-wide window.
      Place(pip, _size.x * .25f);

      Pet second;
      if (!string.IsNullOrEmpty(_args.Probe2Model) && System.IO.File.Exists(_args.Probe2Model))
      {
        var t = LoadGlb(_args.Probe2Model);
        while (!t.IsCompleted) yield return null;
        var loaded = t.IsFaulted ? null : t.Result;
        if (loaded == null)
          Debug.LogWarning("[Probe2] " + _args.Probe2Model + " did not load: a second PIP instead");
        // A failed load falls back to a bundled copy named pip-2; a loaded model is named after
        // its file.
        second = Spawn(loaded != null ? System.IO.Path.GetFileNameWithoutExtension(_args.Probe2Model) : "pip-2", loaded ?? InstantiateBundled());
      }
      else second = Spawn("pip-2", InstantiateBundled());
      // Places the second pet left of centre: -288 on a 1920-wide window.
      Place(second, -_size.x * .15f);

      long tris = 0;
      // Counts triangles of every MeshFilter in the scene, summing index counts / 3 over
      // submeshes.
      foreach (var mf in FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
      {
        if (mf.sharedMesh == null) continue;
        for (var m = 0; m < mf.sharedMesh.subMeshCount; m++)
          tris += mf.sharedMesh.GetIndexCount(m) / 3;
      }
      Debug.Log($"[Probe2] window {_uwc.windowPosition} size {_size}, pets: {pip.Name} + {second.Name}, triangles on screen {tris}");

      // Same click-through model as the one-pet probe: pets catch
      // the mouse, the rest of the screen passes through.
      _uwc.isHitTestEnabled = false;
      // Starts click-through; Update turns it off only while the cursor is over a pet or a pet is
      // held.
      _uwc.isClickThrough = true;

      _lastMoveAt = Time.realtimeSinceStartup;
      _lastCursor = UniWindowController.GetCursorPosition();
      _ready = true;
    }

    GameObject InstantiateBundled()
    {
      var prefab = Resources.Load<GameObject>("pip");
      // Null when the resource is missing; Spawn then returns a pet without a model.
      return prefab != null ? Instantiate(prefab) : null;
    }

    async Task<GameObject> LoadGlb(string path)
    {
      var gltf = new GltfImport();
      var settings = new ImportSettings { AnimationMethod = AnimationMethod.Legacy };
      // The file is read whole and synchronously before the async parse.
      if (!await gltf.LoadGltfBinary(System.IO.File.ReadAllBytes(path), null, settings))
      {
        gltf.Dispose();
        return null;
      }
      var inst = new GameObjectInstantiator(gltf, transform);
      if (!await gltf.InstantiateMainSceneAsync(inst) || inst.SceneTransform == null)
      {
        gltf.Dispose();
        return null;
      }
      // KeepAlive instantiation: the caller destroys the object, the import
      // owns the resources.
      _imports.Add(gltf);
      var go = inst.SceneTransform.gameObject;
      // Detaches the scene from this object, keeping its local transform as world transform.
      go.transform.SetParent(null, false);
      return go;
    }

    Pet Spawn(string name, GameObject model)
    {
      var root = new GameObject(name);
      // The first wander starts 5 to 12 s after spawn.
      var pet = new Pet { Name = name, Root = root, NextAt = Time.realtimeSinceStartup + UnityEngine.Random.Range(5f, 12f) };
      if (model == null) return pet;

      model.transform.SetParent(root.transform, false);
      // Turning before measuring makes the bounds and scale match the pose that faces the viewer.
      root.transform.rotation = Quaternion.Euler(0f, 180f, 0f); // face the viewer
      var bounds = Bounds(root);
      // Scales the model to 260 px tall: a model 1.3 high gets k = 200. The Max keeps a flat model
      // from dividing by zero.
      var k = PetHeightPx / Mathf.Max(.01f, bounds.size.y);
      root.transform.localScale = Vector3.one * k;

      pet.Anim = root.GetComponentInChildren<Animation>();
      if (pet.Anim != null)
      {
        foreach (AnimationState s in pet.Anim)
          s.wrapMode = s.name == "idle" || s.name == "sleep" || s.name == "fly" || s.name == "walk"
            ? WrapMode.Loop : WrapMode.Once;
        Play(pet, "idle");
      }
      _pets.Add(pet);
      return pet;
    }

    void Place(Pet pet, float x)
    {
      if (pet.Root == null) return;
      // The floor sits GroundPx above the bottom edge: -460 in a 1080-high window.
      var floorY = -_size.y * .5f + GroundPx;
      pet.Root.transform.position = new Vector3(x, 0f, 0f);
      var b = Bounds(pet.Root);
      // Lifts the pet so the lowest point of its renderers rests on the floor.
      pet.Root.transform.position += new Vector3(0f, floorY - b.min.y, 0f);
      pet.TargetX = x;

      b = Bounds(pet.Root);
      var col = pet.Root.AddComponent<BoxCollider>();
      var s = pet.Root.transform.localScale.x;
      // The collider is set in local space, so its world-space centre and size are mapped back;
      // dividing by scale.x works because the scale is uniform.
      col.center = pet.Root.transform.InverseTransformPoint(b.center);
      col.size = b.size / s;
    }

    static Bounds Bounds(GameObject root)
    {
      var rs = root.GetComponentsInChildren<Renderer>();
      // With no renderers the result is a zero-size box at the root.
      var b = new Bounds(root.transform.position, Vector3.zero);
      for (var i = 0; i < rs.Length; i++)
      {
        if (i == 0) b = rs[i].bounds;
        else b.Encapsulate(rs[i].bounds);
      }
      return b;
    }

    static string Clip(Pet pet, string action)
    {
      var clip = PetActions.Resolve(pet.Anim, action, null);
      // A missing walk clip falls back to fly, and a missing play clip falls back to pounce.
      if (clip == null && action == "walk") clip = PetActions.Resolve(pet.Anim, "fly", null);
      if (clip == null && action == "play") clip = PetActions.Resolve(pet.Anim, "pounce", null);
      return clip;
    }

    void Play(Pet pet, string action)
    {
      var clip = Clip(pet, action);
      if (clip == null || pet.Anim == null) return;
      pet.Anim.CrossFade(clip, .15f);
      var state = pet.Anim[clip];
      if (state.wrapMode != WrapMode.Loop)
        pet.ReactUntil = Time.realtimeSinceStartup + state.length;
    }

    void Update()
    {
      if (!_ready) return;
      var now = Time.realtimeSinceStartup;

      var cursor = UniWindowController.GetCursorPosition();
      // Moving more than 1 px counts as activity.
      if ((cursor - _lastCursor).sqrMagnitude > 1f)
      {
        _lastCursor = cursor;
        _lastMoveAt = now;
        if (_sleeping) Wake();
      }
      else if (!_sleeping && now - _lastMoveAt > _args.SleepAfterSeconds)
        Sleep();

      var left = (UniWindowController.GetMouseButtons() & UniWindowController.MouseButton.Left) != 0;
      var onPet = PetAt(cursor);
      var wantThrough = onPet == null && _held == null;
      // Assigned only when it changes. With click-through off over a pet, the window gets the
      // press.
      if (_uwc.isClickThrough != wantThrough) _uwc.isClickThrough = wantThrough;

      // Only the first frame of a press over a pet grabs it; the press also counts as activity and
      // wakes both pets.
      if (left && !_prevLeft && onPet != null)
      {
        _held = onPet; _dragged = false; _pressCursor = cursor; _heldLast = cursor;
        _lastMoveAt = now;
        if (_sleeping) Wake();
        onPet.Moving = false;
        onPet.Root.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
      }
      else if (left && _held != null)
      {
        // A move of 4 px or less from the press point stays a click, with no carry animation.
        if (!_dragged && (cursor - _pressCursor).magnitude > DragThresholdPx)
        {
          _dragged = true;
          Play(_held, "fly"); // being carried
        }
        if (_dragged)
        {
          var step = cursor - _heldLast;
          _held.Root.transform.position += new Vector3(step.x, step.y, 0f);
          // Moves the pet by the cursor's step and resets its target so Live won't walk it back
          // after release.
          _held.TargetX = _held.Root.transform.position.x;
        }
        _heldLast = cursor;
      }
      else if (!left && _held != null)
      {
        // Plays on any release, click or drag, and pushes the next wander 15 to 30 s away.
        Play(_held, "happy");
        _held.NextAt = now + UnityEngine.Random.Range(15f, 30f);
        _held = null;
      }
      _prevLeft = left;

      // While asleep, pets neither wander nor react, though presses are still handled above.
      if (_sleeping) return;
      foreach (var pet in _pets)
        if (pet != _held)
          Live(pet, now);
    }

    Pet PetAt(Vector2 cursor)
    {
      var rel = cursor - _uwc.windowPosition;
      // Maps desktop pixels to Unity screen pixels. If Screen.width is 3840 for a 1920-wide
      // window, an offset of 100 becomes 200.
      var px = new Vector2(rel.x * Screen.width / _size.x, rel.y * Screen.height / _size.y);
      if (px.x < 0 || px.y < 0 || px.x > Screen.width || px.y > Screen.height) return null;
      // Moves colliders to match transforms changed this frame before raycasting.
      Physics.SyncTransforms();
      if (!Physics.Raycast(_cam.ScreenPointToRay(px), out var hit, 5000f)) return null;
      foreach (var pet in _pets)
        if (hit.collider.gameObject == pet.Root) return pet;
      return null;
    }

    void Live(Pet pet, float now)
    {
      if (pet.Root == null || pet.Anim == null) return;
      if (pet.Moving)
      {
        var p = pet.Root.transform.position;
        var d = pet.TargetX - p.x;
        // At 70 px/s and 60 fps a pet moves about 1.17 px per frame.
        var step = SpeedPx * Time.deltaTime;
        // Snaps to the target once within one step, so it never overshoots.
        if (Mathf.Abs(d) <= step)
        {
          pet.Root.transform.position = new Vector3(pet.TargetX, p.y, p.z);
          pet.Root.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
          pet.Moving = false;
          Play(pet, "idle");
          pet.NextAt = now + UnityEngine.Random.Range(15f, 30f);
        }
        else pet.Root.transform.position = new Vector3(p.x + Mathf.Sign(d) * step, p.y, p.z);
        return;
      }

      if (now < pet.ReactUntil) return;
      // Restarts idle once a one-shot clip has ended.
      if (!pet.Anim.isPlaying) Play(pet, "idle");
      if (now < pet.NextAt) return;

      // Keeps walks inside the edges: 960 - 60 - 130 = 770 on a 1920-wide window.
      var max = _size.x * .5f - EdgePx - 130f;
      var x = pet.Root.transform.position.x;
      var delta = UnityEngine.Random.Range(150f, 400f) * (UnityEngine.Random.value < .5f ? -1f : 1f);
      // At x = 700, a delta of +300 would reach 1000, so it flips to -300 and targets 400. The
      // clamp catches walks still out of range after the flip.
      if (x + delta < -max || x + delta > max) delta = -delta;
      pet.TargetX = Mathf.Clamp(x + delta, -max, max);
      pet.Moving = true;
      // Turns 40° toward the walk: a rightward walk gives yaw 140.
      pet.Root.transform.rotation = Quaternion.Euler(0f, 180f - Mathf.Sign(delta) * TurnDeg, 0f);
      Play(pet, "walk");
    }

    void Sleep()
    {
      _sleeping = true;
      // Sleep and wake switch the frame rate between SleepFps and Fps.
      Application.targetFrameRate = _args.SleepFps;
      foreach (var pet in _pets)
      {
        pet.Moving = false;
        if (pet.Root != null) pet.Root.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Play(pet, "sleep");
      }
      Debug.Log($"[Probe2] sleep (fps {_args.SleepFps})");
    }

    void Wake()
    {
      _sleeping = false;
      Application.targetFrameRate = _args.Fps;
      // If wake is a one-shot clip, each pet waits for it to end before idling.
      foreach (var pet in _pets) Play(pet, "wake");
      Debug.Log($"[Probe2] wake (fps {_args.Fps})");
    }

    void OnDestroy()
    {
      foreach (var i in _imports) i.Dispose();
      _imports.Clear();
    }

    /// <summary>
    /// NextAt and ReactUntil are realtime seconds. TargetX is the world x the pet walks to.
    /// </summary>
    sealed class Pet
    {
      public string Name;
      public GameObject Root;
      public Animation Anim;
      public float NextAt, TargetX, ReactUntil;
      public bool Moving;
    }
  }
}
