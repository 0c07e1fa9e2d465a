/*
 * Builds a black, unlit copy of one player's current pose and plays paired footstep impacts for it
 * through ImpactCFX. Create picks a player and bakes each visible renderer of that player's model
 * into a mesh. It places the pieces relative to the character's position with the model's yaw
 * removed, then scales the copy so its skinned parts span the requested height with their lowest
 * point at the root's zero height. StandingHeight supplies that height, and the footstep code
 * reads its emitter settings from the same cached player prefab. Each figure owns its baked meshes
 * and material and destroys them with itself.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

// An ordinary player's visible pose, hollowed into one undifferentiated dark object. It is deliberately not connected to the avatar.
internal sealed class StalkerFigure : MonoBehaviour
{
    /// <summary>
    /// Reflected PlayerCharacter fields, read only by StandingHeight.
    /// </summary>
    static readonly FieldInfo standHeight = Members.Field<PlayerCharacter>("standHeight");
    static readonly FieldInfo motor = Members.Field<PlayerCharacter>("motor");
    static GameObject workerPrefab;
    Material paint;
    readonly List<Mesh> bakedMeshes = new();

    /// <summary>
    /// The prefab is loaded on first use. A missing or destroyed cache tests false under Unity's
    /// comparison, so it is loaded again.
    /// </summary>
    internal static GameObject WorkerPrefab => workerPrefab ? workerPrefab : workerPrefab = Resources.Load<GameObject>("Prefabs/PF_Player");

    /// <summary>
    /// Multiplies the character's stand height by the absolute world Y scale of its capsule, or of
    /// the character when the motor has no capsule. Example: stand height 1.8 at Y scale 0.5 gives
    /// 0.9. With no player given it measures the prefab's character, and it returns 0 when none is
    /// found, which Create refuses.
    /// </summary>
    internal static float StandingHeight(PlayerCharacter worker = null)
    {
        if (!worker && WorkerPrefab)
        {
            worker = WorkerPrefab.GetComponentInChildren<PlayerCharacter>(true);
        }
        if (!worker)
        {
            return 0;
        }
        KinematicCharacterController.KinematicCharacterMotor characterMotor = (KinematicCharacterController.KinematicCharacterMotor)motor.GetValue(worker);
        CapsuleCollider capsule = characterMotor?.Capsule;
        float scale = capsule ? capsule.transform.lossyScale.y : worker.transform.lossyScale.y;
        return (float)standHeight.GetValue(worker) * Mathf.Abs(scale);
    }

    internal static StalkerFigure Create(Transform parent, float workerHeight)
    {
        // Only players that have a body mesh and are not ragdolled, asleep, detached or at a
        // station qualify. Ordering by booleans puts false first: normal-stance players come
        // first, then other players before the local one, then the lowest netId.
        Player worker = Player.All.Where(player => player != null && !player.IsRagdolled && !player.IsAsleep && !player.IsDetached && !player.CurrentStation && player.GetCharacter() != null && player.GetCharacter().GetModel()?.BodyMesh != null)
            .OrderBy(player => player.GetCharacter().GetState().stance != Stance.Normal).ThenBy(player => player == Player.Local).ThenBy(player => player.netId).FirstOrDefault();
        if (worker == null || workerHeight <= 0)
        {
            return null;
        }
        // Each figure gets its own material, destroyed in OnDestroy.
        Material paint = HazardSurface.Create("Blackout stalker", Color.black, false, true);
        if (paint == null)
        {
            return null;
        }

        GameObject root = new("Blackout stalker");
        root.transform.SetParent(parent, true);
        StalkerFigure stalker = root.AddComponent<StalkerFigure>();
        stalker.paint = paint;
        Transform poseRoot = new GameObject("Worker silhouette").transform;
        poseRoot.SetParent(root.transform, false);
        PlayerCharacterModel model = worker.GetCharacter().GetModel();
        SkinnedMeshRenderer body = model.BodyMesh;
        // Removing only the model's yaw makes the copy face the root's forward whichever way the
        // player was turned. Offsets are measured from the character's position.
        Quaternion unrotate = Quaternion.Inverse(Quaternion.Euler(0, model.transform.eulerAngles.y, 0));
        Vector3 origin = worker.GetCharacter().transform.position;
        float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
        // The body mesh is put first and kept even when hidden or inactive. Other renderers are
        // skipped if hidden or inside a held item, and Distinct drops the body's second
        // occurrence.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true).Prepend(body).Distinct())
        {
            if (renderer != body && (!renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.GetComponentInParent<HeldItem>()))
            {
                continue;
            }
            Mesh mesh = stalker.PoseMesh(renderer);
            if (mesh == null)
            {
                continue;
            }
            GameObject piece = new(renderer.name);
            piece.transform.SetParent(poseRoot, false);
            piece.transform.localPosition = unrotate * (renderer.transform.position - origin);
            piece.transform.localRotation = unrotate * renderer.transform.rotation;
            // World scale is copied straight into local scale because the pose root is still
            // unscaled at this point.
            piece.transform.localScale = renderer.transform.lossyScale;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rendered = piece.AddComponent<MeshRenderer>();
            // One material per submesh, so every submesh draws black.
            rendered.sharedMaterials = Enumerable.Repeat(paint, mesh.subMeshCount).ToArray();
            rendered.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendered.receiveShadows = false;
            rendered.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Only skinned meshes set the height bounds, so static attachments do not change the
            // fit. Vertices are measured through the piece's transform while the pose root is
            // still unscaled.
            if (renderer is SkinnedMeshRenderer)
            {
                foreach (Vector3 vertex in mesh.vertices)
                {
                    float height = piece.transform.TransformPoint(vertex).y;
                    bottom = Mathf.Min(bottom, height);
                    top = Mathf.Max(top, height);
                }
            }
        }
        // With no skinned vertices the bounds stay at +∞ and −∞ and the span is negative, so the
        // figure is discarded, as it is for a nearly flat one. Destroying the root also frees its
        // meshes and material through OnDestroy.
        if (top - bottom <= 0.001f)
        {
            Destroy(root);
            return null;
        }
        // Example: a measured span of 2.0 and workerHeight 1.5 give scale 0.75. A lowest vertex at
        // 0.1 then moves the pose root down by 0.075, so the feet rest at the root's zero height.
        float scale = workerHeight / (top - bottom);
        poseRoot.localScale = Vector3.one * scale;
        poseRoot.localPosition = Vector3.down * (bottom * scale);
        return stalker;
    }

    /// <summary>
    /// Skinned renderers are baked in their current pose into a new mesh that the figure records
    /// for destruction. Plain mesh renderers lend their filter's shared mesh, which is never
    /// destroyed here. Anything else yields null.
    /// </summary>
    Mesh PoseMesh(Renderer renderer)
    {
        if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
        {
            Mesh baked = new();
            baked.name = "Stalker silhouette";
            baked.hideFlags = HideFlags.DontSave;
            skinned.BakeMesh(baked);
            bakedMeshes.Add(baked);
            return baked;
        }
        return renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
    }

    /// <summary>
    /// Frees only what the figure created: the baked meshes and its material.
    /// </summary>
    void OnDestroy()
    {
        foreach (Mesh mesh in bakedMeshes)
        {
            Destroy(mesh);
        }
        if (paint)
        {
            Destroy(paint);
        }
    }
}

/// <summary>
/// Plays two footstep impacts using the ground layer, fallback material and walk speed of the
/// player prefab's emitter.
/// </summary>
internal static class StalkerFootsteps
{
    static readonly FieldInfo groundLayer = Members.Field<PlayerFootstepEmitter>("groundLayer");
    static readonly FieldInfo fallbackMaterial = Members.Field<PlayerFootstepEmitter>("fallbackMaterial");
    static readonly FieldInfo walkVelocity = Members.Field<PlayerFootstepEmitter>("walkVelocity");
    static PlayerFootstepEmitter stockEmitter;
    const float StepGain = 1.2f;

    /// <summary>
    /// Example: 50 percent gives 1.2 × 0.5 = 0.6 as the volume factor, and 0 gives silence.
    /// </summary>
    internal static float Gain(int percent) => StepGain * (percent / 100f);

    internal static System.Collections.IEnumerator Play(Vector3 from, GameObject source)
    {
        if (FacilityMenu.StalkerFootstepPercent == 0)
        {
            yield break;
        }
        if (!stockEmitter && StalkerFigure.WorkerPrefab)
        {
            stockEmitter = StalkerFigure.WorkerPrefab.GetComponentInChildren<PlayerFootstepEmitter>(true);
        }
        if (!stockEmitter || !ImpactCFX.ImpactCFXGlobal.HasInstance)
        {
            yield break;
        }
        LayerMask layer = (LayerMask)groundLayer.GetValue(stockEmitter);
        // The ray starts 0.32 above the point and reaches 0.9 down. It ignores triggers, players
        // and held items, and the nearest hit is used. With no hit, the default RaycastHit has no
        // collider and the coroutine ends.
        RaycastHit hit = Physics.RaycastAll(from + Vector3.up * 0.32f, Vector3.down, 0.9f, layer, QueryTriggerInteraction.Ignore).Where(candidate => !candidate.collider.GetComponentInParent<Player>() && !candidate.collider.GetComponentInParent<HeldItem>()).OrderBy(candidate => candidate.distance).FirstOrDefault();
        if (!hit.collider)
        {
            yield break;
        }
        ImpactCFX.ImpactMaterialAuthoring material = (ImpactCFX.ImpactMaterialAuthoring)fallbackMaterial.GetValue(stockEmitter);
        Vector3 velocity = Vector3.down * (float)walkVelocity.GetValue(stockEmitter);
        int sourceId = source.GetInstanceID();
        // The two impacts differ only in their tag bit. StalkerFootstepGain recognises the audio
        // by the collision's hit object, not by this source id.
        ImpactCFX.ImpactRaycaster.QueueRaycastInverted3D(hit, velocity, new ImpactCFX.ImpactTagMask { Value = 1 << 3 }, ImpactCFX.CollisionType.Collision, sourceId, 1, source, material);
        yield return new WaitForSeconds(0.21f);
        // After the 0.21 s gap, the second step plays only if the run, the power outage and a
        // nonzero footstep setting still hold, and the ground and ImpactCFX still exist.
        if (Run.Active && Hazards.PowerOut && FacilityMenu.StalkerFootstepPercent > 0 && hit.collider && ImpactCFX.ImpactCFXGlobal.HasInstance)
        {
            ImpactCFX.ImpactRaycaster.QueueRaycastInverted3D(hit, velocity, new ImpactCFX.ImpactTagMask { Value = 1 << 4 }, ImpactCFX.CollisionType.Collision, sourceId, 1, source, material);
        }
    }
}

[HarmonyPatch(typeof(ImpactCFX.Audio.ImpactAudioEffectProcessor), "PlayPooledEffect", new Type[] { typeof(ImpactCFX.Audio.AudioEffectResult), typeof(ImpactCFX.Audio.ImpactAudioSourceBase), typeof(ImpactCFX.CollisionResultData) })]
internal static class StalkerFootstepGain
{
    // Scales the volume only for audio whose collision hit object is the facility stalker's
    // object. All other impact audio keeps its stock volume.
    static void Prefix(ref ImpactCFX.Audio.AudioEffectResult effectResult, ImpactCFX.CollisionResultData collisionResultData)
    {
        BlackoutStalker stalker = Facility.Instance?.Stalker;
        if (stalker && collisionResultData.HitObject == stalker.gameObject)
        {
            effectResult.Volume *= StalkerFootsteps.Gain(FacilityMenu.StalkerFootstepPercent);
        }
    }
}
