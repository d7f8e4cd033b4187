using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json.Linq;
using DordaRia.Net;
using UnityEngine;

namespace DordaRia.Desktop
{
    // Swaps Pip for the model the server currently ships. Pip is a fallback, not the
    // product, so the pet redraws the moment the cached copy is on disk — and every one
    // of the ways this can fail, fails silent: a pet that cannot be downloaded keeps the
    // model it has. Downloaded models are cached by hash under persistentDataPath so
    // that a restart does not download again.
    public sealed class PetModelLoader : MonoBehaviour
    {
        // The SHA-256 of the Pip this build ships. Holding the comparison to the bundled
        // file (not to the last thing fetched) is what stops two startups a record apart
        // from downloading back to the same model forever.
        public const string BundledSha256 = "d2921f89faad1a35177a6069751444df6d8e4452d955a554a49cdadedc93c339";

        // Upper bound on a downloaded model.
        const long MaxBytes = 20_000_000;
        const string PrefKey = "sellalor.pet.modelSha";

        static string Dir => Path.Combine(Application.persistentDataPath, "models");
        static string PathOf(string sha) => Path.Combine(Dir, sha + ".glb");

        /// <summary>
        /// Accepts only 64 lower-case hex characters, so the value is safe to use as a file name
        /// and matches Sha256's output format.
        /// </summary>
        static bool IsSha(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        static string Sha256(byte[] bytes)
        {
            using var h = SHA256.Create();
            // Lower-case hex without dashes, the same form IsSha accepts and Offer produces.
            return System.BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        PipPet _pet;
        // The hash currently on screen; never refetched because the answer has not changed.
        string _current = BundledSha256;
        /// <summary>
        /// A hash whose import failed; it is not retried until the app restarts.
        /// </summary>
        string _failed;
        /// <summary>
        /// Set while a load runs; offers arriving meanwhile are dropped, not queued.
        /// </summary>
        bool _busy;

        public void Init(PipPet pet)
        {
            _pet = pet;
            var cached = PlayerPrefs.GetString(PrefKey, "");
            // The bundled hash is skipped because that model is already on screen.
            if (IsSha(cached) && cached != BundledSha256 && File.Exists(PathOf(cached)))
                StartCoroutine(Load(cached, null));
        }

        // From the heartbeat response. Pip stays up until the new model imports, and if
        // it never does Pip is still the pet.
        public void Offer(JToken model)
        {
            var o = model as JObject;
            if (o == null || _busy || _pet == null) return;
            // Lower-cased so a server sending upper-case hex still matches the cache and IsSha.
            var sha = ((string)o["sha256"])?.ToLowerInvariant();
            if (!IsSha(sha) || sha == _current || sha == _failed) return;

            // The server reverting to bundled is not an error: it is how a bad asset is
            // pulled.
            if (sha == BundledSha256)
            {
                _pet.RestoreBundledModel();
                _current = sha;
                // Removing the key keeps the next start on the bundled model; the pruned file is
                // not reloaded.
                PlayerPrefs.DeleteKey(PrefKey);
                return;
            }

            StartCoroutine(Load(sha, (string)o["url"]));
        }

        System.Collections.IEnumerator Load(string sha, string url)
        {
            _busy = true;
            byte[] bytes = null;

            var path = PathOf(sha);
            if (File.Exists(path))
            {
                try
                {
                    bytes = File.ReadAllBytes(path);
                    // Never import bytes we cannot prove are the ones named.
                    if (Sha256(bytes) != sha) { bytes = null; File.Delete(path); }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[Pet] cached model unreadable: " + e.Message);
                    bytes = null;
                }
            }

            if (bytes == null && url != null)
            {
                byte[] got = null;
                // GetBytes is given the size cap; got stays null on any failure, which keeps the
                // current model.
                yield return SellalorApi.GetBytes(url, MaxBytes, (_, b) => got = b);
                if (got != null && Sha256(got) == sha)
                {
                    bytes = got;
                    // Written before the import: if the import dies the next start
                    // renders from disk instead of trusting a one-shot download.
                    try { Directory.CreateDirectory(Dir); File.WriteAllBytes(path, got); }
                    catch (System.Exception e) { Debug.LogWarning("[Pet] model not cached: " + e.Message); }
                }
                else if (got != null)
                {
                    Debug.LogWarning("[Pet] model hash mismatch, keeping the current one");
                }
            }

            // Nothing verified to import: the current model stays and the hash is not marked
            // failed, so a later offer retries.
            if (bytes == null) { _busy = false; yield break; }

            var task = Import(bytes, sha);
            while (!task.IsCompleted) yield return null;
            _busy = false;

            // A faulted task or false result both mark the hash failed so the same offer is not
            // imported again.
            if (task.IsFaulted || !task.Result)
            {
                _failed = sha;
                Debug.LogWarning("[Pet] model import failed" + (task.Exception != null ? ": " + task.Exception.GetBaseException().Message : ""));
                yield break;
            }

            _current = sha;
            // Saved only after a successful import, so Init never preloads a hash that failed.
            PlayerPrefs.SetString(PrefKey, sha);
            PlayerPrefs.Save();
            // Runs after the import so the file just written is the one kept.
            Prune(sha);
        }

        private async Task<bool> Import(byte[] bytes, string sha)
        {
            var gltf = new GltfImport();
            // Legacy animation is required because the model is rejected below if it has no
            // Animation component.
            var settings = new ImportSettings { AnimationMethod = AnimationMethod.Legacy };
            if (!await gltf.LoadGltfBinary(bytes, null, settings))
            {
                gltf.Dispose();
                return false;
            }

            var instantiator = new GameObjectInstantiator(gltf, _pet.transform);
            if (!await gltf.InstantiateMainSceneAsync(instantiator) || instantiator.SceneTransform == null)
            {
                gltf.Dispose();
                return false;
            }

            var go = instantiator.SceneTransform.gameObject;
            // A model without legacy clips is rejected and its objects freed, leaving the current
            // pet in place.
            if (go.GetComponentInChildren<Animation>() == null)
            {
                Debug.LogWarning("[Pet] downloaded model has no legacy clips");
                Destroy(go);
                gltf.Dispose();
                return false;
            }

            // The first 12 hex characters of the hash are passed as a short label.
            _pet.SwapModel(go, gltf, sha.Substring(0, 12));
            return true;
        }

        // One model on disk at a time: downloaded bodies must not accumulate across the
        // pet changing its mind about what it looks like.
        static void Prune(string keep)
        {
            try
            {
                // Errors are swallowed, e.g. a locked file, because leftover files are only wasted
                // disk, and the next prune tries again.
                foreach (var f in Directory.GetFiles(Dir, "*.glb"))
                    if (Path.GetFileNameWithoutExtension(f) != keep)
                        File.Delete(f);
            }
            catch (System.Exception) { }
        }
    }
}
