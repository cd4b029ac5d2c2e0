/*
 * Records a visual trace of a game session and rebuilds it for playback. While recording, spawned
 * components are tracked, and their renderers, transforms, line renderers and particles are
 * described into each frame; readable mesh geometry is queued to numbered JSON files once per
 * mesh. During playback, the frame descriptors become inactive proxy GameObjects whose meshes come
 * from those files or from loaded game resources matched by name and size. Recordings in several
 * directories that share a session are joined into one global timeline, and a seek that crosses
 * into another segment reloads that segment. ResetReplayVisualRecording must run before meshes are
 * saved, and PrepareReplayVisualResources must run before visuals are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ULTRAKILL.Bloodlink.Replays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin
    {
        /// <summary>
        /// True only when the active scene is valid and loaded and a NewMovement is found whose
        /// camera controller and camera are both set. A NewMovement that belongs to a different
        /// scene does not count.
        /// </summary>
        private bool ReplayCameraIsReady()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded) return false;
            NewMovement movement = UnityEngine.Object.FindObjectOfType<NewMovement>();
            return movement != null &&
                movement.gameObject.scene == scene &&
                movement.cc != null &&
                movement.cc.cam != null;
        }
        /// <summary>
        /// With no segments this is the single recording's duration. Otherwise it is the sum of the
        /// segment durations, so segments of 30 and 45 seconds give 75.
        /// </summary>
        private float ReplayTotalSeconds => replaySegments.Count == 0
            ? replayInfo.duration
            : replaySegments.Sum(s => s.Info.duration);
        /// <summary>
        /// Adds the current segment's start offset to the local clock. For example, segment 1
        /// starting at 30 with replayClock at 12 gives 42.
        /// </summary>
        private float ReplayGlobalClock => (replaySegments.Count == 0 ? 0f : replaySegments[replaySegmentIndex].Start) + replayClock;
        /// <summary>
        /// Reads the chosen directory's info.json outside the try, so a failure there propagates.
        /// It then scans every directory under ReplayFolder, not the chosen directory's parent. A
        /// candidate that throws an IO, argument or JSON exception is skipped silently.
        /// </summary>
        private List<ReplaySegment> FindReplaySegments(string directory)
        {
            ReplayInfo current = ReplayJson.FromJson<ReplayInfo>(File.ReadAllText(Path.Combine(directory, "info.json")));
            var result = new List<ReplaySegment>();
            foreach (string candidate in Directory.GetDirectories(ReplayFolder))
            {
                try
                {
                    var info = ReplayJson.FromJson<ReplayInfo>(File.ReadAllText(Path.Combine(candidate, "info.json")));
                    ReplayFormat.Validate(info.format, info.protocol);
                    // && binds tighter than ||, so the frames.blr.ready marker is required only
                    // for format 8 and later. A candidate is also skipped for a non-finite or
                    // negative duration, a scene IsReplayCampaignScene rejects, or a frames.blr
                    // the probe finds no players in.
                    if (!float.IsFinite(info.duration) || info.duration < 0f ||
                        info.format >= 8 && !File.Exists(Path.Combine(candidate, "frames.blr.ready")) ||
                        !IsReplayCampaignScene(info.scene) ||
                        !ReplayRecordingProbe.HasPlayers(Path.Combine(candidate, "frames.blr"), info.format)) continue;
                    // The chosen directory is always kept. Other directories join only when the
                    // current session is non-empty and matches theirs, so an empty session yields
                    // just the chosen directory.
                    if (candidate == directory ||
                        !string.IsNullOrEmpty(current.session) && info.session == current.session)
                        result.Add(new ReplaySegment { Directory = candidate, Info = info });
                }
                catch (IOException) { } catch (ArgumentException) { } catch (Newtonsoft.Json.JsonException) { }
            }
            // Dates are compared ordinally as strings, so the order is chronological only if the
            // date text sorts lexically. Start offsets then accumulate: durations of 30, 45 and 20
            // give starts of 0, 30 and 75.
            result = result.OrderBy(s => s.Info.date, StringComparer.Ordinal).ToList();
            float start = 0f;
            foreach (var segment in result)
            {
                segment.Start = start;
                start += Mathf.Max(0f, segment.Info.duration);
            }
            return result;
        }
        /// <summary>
        /// The pause state and the local start position are stored before the current playback is
        /// released, so both are already set when LoadReplaySegment runs. The index must be valid
        /// in replaySegments.
        /// </summary>
        private void ChangeReplaySegment(int index, float position)
        {
            replayResumePaused = replayPaused;
            replayPendingStart = position;
            ReleaseReplayPlayback();
            replaySegmentIndex = index;
            LoadReplaySegment(replaySegments[index].Directory);
        }
        /// <summary>
        /// A negative replayRequestedSeek means nothing is pending, and resetting it to -1 makes
        /// each request run once. The return value is true only when a different segment was
        /// loaded. A seek within the current segment is applied in place through replayClock and
        /// replaySeeking.
        /// </summary>
        private bool ProcessReplaySessionSeek()
        {
            if (replayRequestedSeek < 0f) return false;
            float global = replayRequestedSeek;
            replayRequestedSeek = -1f;
            if (replaySegments.Count == 0)
            {
                replayClock = global;
                replaySeeking = true;
                return false;
            }
            // Locate maps the global time onto the segment durations and returns the segment index
            // plus the offset within that segment.
            int index = Replays.ReplayTimeline.Locate(
                replaySegments.Select(s => s.Info.duration).ToArray(), global, out float local);
            if (index != replaySegmentIndex) { ChangeReplaySegment(index, local); return true; }
            replayClock = local;
            replaySeeking = true;
            return false;
        }
        /// <summary>
        /// Acts only while recording, meaning a writer exists and no replay is playing, and only
        /// when the detailed-capture setting exists. Blood splatters are ignored unless detailed
        /// capture is on. Renderers gathered here wait in replaySpawnRenderers until
        /// MergeReplaySpawnTracks folds them in.
        /// </summary>
        internal void TrackReplaySpawn(Component component)
        {
            if (replayWriter == null || replayActive || component == null || replayDetailedCapture == null ||
                !replayDetailedCapture.Value && component is Bloodsplatter) return;
            if (component is EnemyIdentifier identifier)
            {
                RememberReplayEnemyAssets(identifier.enemyType, identifier.name);
                // Each enemy identifier is added once. The array is rebuilt rather than resized.
                if (!replayEnemies.Contains(identifier))
                    replayEnemies = replayEnemies.Concat(new[] { identifier }).ToArray();
            }
            replaySpawnObjectRoots.Add(component.transform);
            var particles = component.GetComponentsInChildren<ParticleSystem>(true);
            if (particles.Length != 0)
                replayCaptureParticles = replayCaptureParticles
                    .Where(p => p != null).Concat(particles).Distinct().ToArray();
            RegisterReplayFastMotion(component);
            foreach (var renderer in component.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) replaySpawnRenderers.Add(renderer);
        }
        /// <summary>
        /// Does nothing when no spawned renderers are pending. The HashSets drop duplicates and
        /// destroyed entries from the existing arrays.
        /// </summary>
        private void MergeReplaySpawnTracks()
        {
            if (replaySpawnRenderers.Count == 0) return;
            var renderers = new HashSet<Renderer>(replayRenderers.Where(r => r != null));
            var tracks = new HashSet<Transform>(replayTracks.Where(t => t != null));
            foreach (var renderer in replaySpawnRenderers)
            {
                if (renderer == null) continue;
                renderers.Add(renderer);
                tracks.Add(renderer.transform);
                if (renderer is SkinnedMeshRenderer skinned)
                    foreach (var bone in skinned.bones) if (bone != null) tracks.Add(bone);
                // Every ancestor is tracked, as well as the renderer and its skinned bones, so the
                // whole chain above a spawned renderer gets a recorded path and pose.
                for (Transform parent = renderer.transform.parent;
                     parent != null; parent = parent.parent) tracks.Add(parent);
            }
            replayRenderers = renderers.ToArray();
            replayTracks = tracks.ToArray();
            // Only new tracks get a computed path; existing cached paths are kept.
            foreach (var track in replayTracks) if (!replayPaths.ContainsKey(track)) replayPaths[track] = ReplayPath(track);
            replaySpawnRenderers.Clear();
        }
        /// <summary>
        /// Clears the visual and mesh caches so descriptors and file numbering start fresh (the
        /// first mesh becomes 0.json) in the new recording's meshes folder.
        /// </summary>
        private void ResetReplayVisualRecording()
        {
            replayVisualDefinitions.Clear();
            replaySavedMeshes.Clear();
            replaySpawnRenderers.Clear();
            replayRenderers = Array.Empty<Renderer>();
            replayAssetDirectory = Path.Combine(replayDirectory, "meshes");
            Directory.CreateDirectory(replayAssetDirectory);
        }
        /// <summary>
        /// Each mesh instance ID maps to one file name, numbered by the cache size, so the third
        /// distinct mesh gets 2.json. The name is reserved before any check, so a mesh that fails
        /// still takes a number and later numbers skip it. The "" cached for a failed mesh stops it
        /// being retried and makes playback look up a game mesh by name.
        /// </summary>
        private string SaveReplayMesh(Mesh mesh)
        {
            if (mesh == null) return "";
            if (replaySavedMeshes.TryGetValue(mesh.GetInstanceID(), out string existingFile)) return existingFile;
            string fileName = $"{replaySavedMeshes.Count}.json";
            replaySavedMeshes[mesh.GetInstanceID()] = fileName;
            if (replayDetailedCapture == null || !replayDetailedCapture.Value)
            {
                replaySavedMeshes[mesh.GetInstanceID()] = "";
                return "";
            }
            if (!mesh.isReadable)
            {
                replaySavedMeshes[mesh.GetInstanceID()] = "";
                return "";
            }
            try
            {
                ReplayMesh data = new ReplayMesh
                {
                    vertices = mesh.vertices,
                    normals = mesh.normals,
                    uv = mesh.uv,
                    tangents = mesh.tangents,
                    colors = mesh.colors,
                    weights = mesh.boneWeights,
                    bindposes = mesh.bindposes,
                    submeshes = Enumerable.Range(0, mesh.subMeshCount)
                        .Select(i => new ReplayTriangles { indices = mesh.GetTriangles(i) }).ToArray()
                };
                // Bytes per element: 12 for a three-float vertex or normal, 8 for a uv, 16 for a
                // tangent or color, 32 for a bone weight, 64 for a 4x4 bindpose and 4 per index.
                // For example, 1000 vertices with only normals and uvs estimate 32000 bytes plus
                // the indices.
                long estimate = data.vertices.Length * 12L + data.normals.Length * 12L + data.uv.Length * 8L +
                    data.tangents.Length * 16L + data.colors.Length * 16L + data.weights.Length * 32L +
                    data.bindposes.Length * 64L;
                foreach (var submesh in data.submeshes) estimate += submesh.indices.Length * 4L;
                // A false result from TryWriteMesh falls through to the warning and caches "" for
                // this mesh.
                if (replayWriter != null && replayWriter.TryWriteMesh(fileName, data,
                    value => ReplayJson.ToJson(value, false), estimate)) return fileName;
                Logger.LogWarning("Replay mesh queue is full; using the native mesh resource: " + mesh.name);
                replaySavedMeshes[mesh.GetInstanceID()] = "";
                return "";
            }
            catch (Exception error)
            {
                Logger.LogWarning("Replay mesh uses game resource: " + mesh.name + " / " + error.Message);
                replaySavedMeshes[mesh.GetInstanceID()] = "";
                return "";
            }
        }
        /// <summary>
        /// Descriptors are cached per renderer instance ID, so the path, materials and mesh
        /// captured the first time are reused in every later frame. Kind 1 is a MeshRenderer, 2 a
        /// SkinnedMeshRenderer and 3 a LineRenderer. Any other renderer keeps kind 0 and is
        /// filtered out by CaptureReplayVisuals.
        /// </summary>
        private ReplayVisual DescribeReplayVisual(Renderer renderer)
        {
            if (replayVisualDefinitions.TryGetValue(renderer.GetInstanceID(), out ReplayVisual cached)) return cached;
            cached = new ReplayVisual
            {
                path = ReplayPath(renderer.transform),
                materials = renderer.sharedMaterials.Select(m => m != null ? m.name : "").ToArray()
            };
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                cached.kind = 2; mesh = skinned.sharedMesh;
                cached.bones = skinned.bones.Select(b => b != null ? ReplayPath(b) : "").ToArray();
                cached.root = skinned.rootBone != null ? ReplayPath(skinned.rootBone) : "";
            }
            else if (renderer is LineRenderer) cached.kind = 3;
            else if (renderer is MeshRenderer) { cached.kind = 1; mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; }
            // The vertex and submesh counts let playback pick the exact game mesh through
            // ReplayMeshResourceKey instead of a name-only match.
            cached.meshVertices = mesh != null ? mesh.vertexCount : 0;
            cached.meshSubmeshes = mesh != null ? mesh.subMeshCount : 0;
            cached.meshName = mesh != null ? mesh.name : "";
            cached.meshFile = SaveReplayMesh(mesh);
            replayVisualDefinitions[renderer.GetInstanceID()] = cached;
            return cached;
        }
        private void CaptureReplayVisuals(ReplayFrame frame)
        {
            // Particle renderers are left out here because particles are captured separately
            // below.
            frame.visuals = replayRenderers.Where(r => r != null && !(r is ParticleSystemRenderer))
                .Select(DescribeReplayVisual).Where(d => d.kind > 0).ToArray();
            // Unlike the cached visual descriptors, line points, widths and colors are read fresh
            // every frame, and only for enabled, active line renderers.
            frame.lines = replayRenderers.OfType<LineRenderer>()
                .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy)
                .Select(r => {
                var points = new Vector3[r.positionCount];
                r.GetPositions(points);
                return new ReplayLine { path = ReplayPath(r.transform), points = points, world = r.useWorldSpace,
                    start = r.startWidth, end = r.endWidth, a = r.startColor, b = r.endColor };
            }).ToArray();
            if (replayDetailedCapture == null || !replayDetailedCapture.Value)
            {
                frame.particles = Array.Empty<ReplayParticles>();
                return;
            }
            // Caps a frame at 512 particles per system and 4096 in total. With 3900 already taken,
            // a system holding 600 contributes 196, and the next system hits the break.
            const int maxParticles = 4096;
            const int maxParticlesPerSystem = 512;
            var groups = new List<ReplayParticles>();
            int total = 0;
            foreach (var system in replayCaptureParticles)
            {
                // Systems that are dead or that sit under a RemotePlayerVisual are skipped.
                if (system == null || !system.IsAlive() || system.GetComponentInParent<ULTRAKILL.Bloodlink.Players.RemotePlayerVisual>() != null) continue;
                if (total >= maxParticles) break;
                int count = system.GetParticles(replayParticleBuffer);
                count = Math.Min(count, Math.Min(maxParticlesPerSystem, maxParticles - total));
                if (count == 0) continue;
                total += count;
                var main = system.main;
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                var particles = new ReplayParticle[count];
                for (int i = 0; i < count; i++)
                {
                    var p = replayParticleBuffer[i];
                    particles[i] = new ReplayParticle {
                        p = main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace != null
                            ? main.customSimulationSpace.TransformPoint(p.position) : p.position,
                        v = p.velocity, size = p.GetCurrentSize3D(system), color = p.GetCurrentColor(system),
                        rotation = p.rotation, life = p.remainingLifetime, start = p.startLifetime, seed = p.randomSeed };
                }
                groups.Add(new ReplayParticles { path = ReplayPath(system.transform), position = system.transform.position,
                    rotation = system.transform.rotation, scale = system.transform.lossyScale,
                    space = main.simulationSpace == ParticleSystemSimulationSpace.Custom ? 1 : (int)main.simulationSpace,
                    mode = renderer != null ? (int)renderer.renderMode : 0,
                    material = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "",
                    mesh = renderer != null && renderer.mesh != null ? renderer.mesh.name : "", particles = particles });
            }
            frame.particles = groups.ToArray();
        }
        /// <summary>
        /// Indexes every loaded mesh twice. The plain name keeps the first mesh found, and the
        /// name#vertices#submeshes key keeps the last. Materials are indexed by name, first found
        /// wins.
        /// </summary>
        private void PrepareReplayVisualResources(string directory)
        {
            replayAssetDirectory = Path.Combine(directory, "meshes");
            replayMeshResources.Clear(); replayMaterialResources.Clear(); replayParticleSystems.Clear();
            foreach (var mesh in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                if (mesh == null) continue;
                if (!replayMeshResources.ContainsKey(mesh.name)) replayMeshResources[mesh.name] = mesh;
                replayMeshResources[ReplayMeshResourceKey(mesh.name, mesh.vertexCount, mesh.subMeshCount)] = mesh;
            }
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                if (material != null && !replayMaterialResources.ContainsKey(material.name)) replayMaterialResources[material.name] = material;
        }
        /// <summary>
        /// Builds a proxy hierarchy from a slash-separated path, creating parents first: "A/B/C"
        /// creates A, then B under A, then C under B. Proxies start inactive. Cached entries that
        /// were destroyed are recreated. An undecodable last segment returns null, and a failed
        /// parent leaves the proxy as a root.
        /// </summary>
        private Transform EnsureReplayTransform(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (replayTargets.TryGetValue(path, out Transform cached) && cached != null) return cached;
            int split = path.LastIndexOf('/');
            if (!ULTRAKILL.Bloodlink.Networking.StableHierarchyPath.TryDecodeSegment(
                split >= 0 ? path.Substring(split + 1) : path, out string name, out int _)) return null;
            Transform parent = split >= 0 ? EnsureReplayTransform(path.Substring(0, split)) : null;
            var proxy = new GameObject(name); proxy.SetActive(false); proxy.transform.SetParent(parent, false);
            replayTargets[path] = proxy.transform;
            // Root proxies are remembered with their paths so EnsureReplayVisuals can deactivate
            // roots that are absent from a frame.
            if (parent == null) { replayProxyObjects.Add(proxy); replayProxyRootPaths[proxy] = path; }
            return proxy.transform;
        }
        private static string ReplayMeshResourceKey(string name, int vertices, int submeshes)
        {
            // For example, "Cube", 24 and 1 give "Cube#24#1".
            return name + "#" + vertices + "#" + submeshes;
        }
        /// <summary>
        /// Tries the saved mesh file first, caching it by file name, and rejects a file name that
        /// contains directory parts. A missing file falls through to the resource lookup. When the
        /// vertex count is known, only an exact key match is accepted, with no name-only fallback.
        /// </summary>
        private Mesh LoadReplayMesh(ReplayVisual descriptor)
        {
            if (!string.IsNullOrEmpty(descriptor.meshFile))
            {
                if (replayLoadedMeshes.TryGetValue(descriptor.meshFile, out Mesh loaded)) return loaded;
                if (Path.GetFileName(descriptor.meshFile) != descriptor.meshFile) return null;
                string file = Path.Combine(replayAssetDirectory, descriptor.meshFile);
                if (File.Exists(file))
                {
                    var data = ReplayJson.FromJson<ReplayMesh>(File.ReadAllText(file));
                    // More than one million vertices throws. Meshes above 65535 vertices switch to
                    // 32-bit indices because 16-bit indices cannot address them.
                    if (data.vertices == null || data.vertices.Length > 1000000) throw new InvalidDataException("Invalid replay mesh size.");
                    var mesh = new Mesh { name = "Replay " + descriptor.meshName,
                        indexFormat = data.vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                    mesh.vertices = data.vertices;
                    // Per-vertex attributes are applied only when their length equals the vertex
                    // count; mismatched arrays are skipped.
                    if (data.normals?.Length == data.vertices.Length) mesh.normals = data.normals;
                    if (data.uv?.Length == data.vertices.Length) mesh.uv = data.uv;
                    if (data.tangents?.Length == data.vertices.Length) mesh.tangents = data.tangents;
                    if (data.colors?.Length == data.vertices.Length) mesh.colors = data.colors;
                    if (data.weights?.Length == data.vertices.Length) mesh.boneWeights = data.weights;
                    if (data.bindposes != null) mesh.bindposes = data.bindposes;
                    mesh.subMeshCount = data.submeshes?.Length ?? 0;
                    for (int i = 0; i < mesh.subMeshCount; i++) mesh.SetTriangles(data.submeshes[i].indices, i);
                    mesh.RecalculateBounds();
                    replayLoadedMeshes[descriptor.meshFile] = mesh;
                    return mesh;
                }
            }
            if (descriptor.meshVertices > 0)
            {
                replayMeshResources.TryGetValue(ReplayMeshResourceKey(
                    descriptor.meshName, descriptor.meshVertices, descriptor.meshSubmeshes), out var exact);
                return exact;
            }
            replayMeshResources.TryGetValue(descriptor.meshName ?? "", out Mesh resource);
            return resource;
        }
        /// <summary>
        /// Root proxies whose path is not among this frame's pose paths are deactivated first. A
        /// holder that already has a Renderer is skipped, so the first descriptor for each path
        /// wins. A holder whose mesh failed to load gets nothing and is tried again on the next
        /// frame.
        /// </summary>
        private void EnsureReplayVisuals(ReplayFrame frame)
        {
            var active = new HashSet<string>((frame.poses ?? Array.Empty<ReplayPose>()).Select(p => p.path));
            foreach (var root in replayProxyRootPaths)
                if (root.Key != null && !active.Contains(root.Value)) root.Key.SetActive(false);
            foreach (var descriptor in frame.visuals ?? Array.Empty<ReplayVisual>())
            {
                Transform holder = EnsureReplayTransform(descriptor.path);
                if (holder == null || holder.GetComponent<Renderer>() != null) continue;
                Renderer target;
                if (descriptor.kind == 2)
                {
                    Mesh mesh = LoadReplayMesh(descriptor);
                    if (mesh == null) continue;
                    var skinned = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
                    skinned.sharedMesh = mesh;
                    skinned.bones = (descriptor.bones ?? Array.Empty<string>()).Select(EnsureReplayTransform).ToArray();
                    skinned.rootBone = EnsureReplayTransform(descriptor.root);
                    skinned.updateWhenOffscreen = true;
                    target = skinned;
                }
                else if (descriptor.kind == 3) target = holder.gameObject.AddComponent<LineRenderer>();
                else
                {
                    Mesh mesh = LoadReplayMesh(descriptor);
                    if (mesh == null) continue;
                    holder.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    target = holder.gameObject.AddComponent<MeshRenderer>();
                }
                // Materials are resolved by name. Names without a loaded match become null slots,
                // which keeps the material slot order.
                target.sharedMaterials = (descriptor.materials ?? Array.Empty<string>()).Select(name =>
                    replayMaterialResources.TryGetValue(name ?? "", out var material) ? material : null).ToArray();
            }
        }
    }
}
