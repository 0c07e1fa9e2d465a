/*
 * Drives a blackout stalker through a forced power cut and checks, from the messages sent to a
 * guest's connection, that the figure appears in a side room, steps only while the host looks
 * away, trips the host and resets when the power cut ends. The host's camera is turned with Look
 * to switch between watched and unwatched phases, and footstep sounds are read from the audio
 * processor's list of played effects.
 */
using System.Linq;
using BepInEx.Configuration;
using ImpactCFX.Audio;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class StalkerTests : SessionTest
{
    private static void Look(Camera eye, Vector3 at) =>
        eye.transform.rotation = Quaternion.LookRotation(at - eye.transform.position);

    [Fact]
    public void FigureInASideRoomMovesOnlyUnseenTripsThatPlayerAndLeavesWithThePower()
    {
        // Seeds Unity's random generator so that random choices in the run repeat.
        UnityEngine.Random.InitState(13);
        HostSession.Start(13, true);
        Player host = HostSession.Player;
        host.ServerTeleport(new Vector3(5f, 0f, 5f), Quaternion.identity);
        Camera eye = host.ViewCamera;
        Look(eye, new Vector3(-20f, 1.6f, -20f));
        HeldItem held = Hand(host, LabScene.Tools.tiers[0].prefab);
        NetworkConnectionToClient guestConn = Join(1, new Vector3(-7f, 0f, -7f));
        // The finally block puts this volume back to 150, so the zero set mid-loop does not
        // outlive the test.
        ConfigEntry<int> volume = Config
            .TryGetEntry("Accessibility", "StalkerFootstepVolumePercent", out ConfigEntry<int> entry) ? entry : null;
        Assert.Equal(150, volume.Value);
        Survey();
        Assert.Equal(3, Facility.Instance.SideRooms.Count);

        EventDirector director = HostSession.Director;
        PowerCutEvent cut = (PowerCutEvent)director.Events[0];
        Assert.True(director.ServerForceRun(cut, true));
        FacilityWire.StalkerPose Pose() => guestConn.SentOf<FacilityWire.StalkerPose>().Last();
        // Steps in 0.1 s ticks, at most 20 of them, until a pose with the Visible stage has been
        // sent to the guest.
        for (int frame = 0; frame < 20 && guestConn.SentOf<FacilityWire.StalkerPose>().All(p => p.stage != BlackoutStalker.Visible); frame++)
            Host.Step(0.1f);
        FacilityWire.StalkerPose pose = Pose();
        Assert.Equal(BlackoutStalker.Visible, pose.stage);
        // Feet beyond x 8.5 or below z -8.5 count as being in a side room here.
        Assert.True(pose.feet.x > 8.5f || pose.feet.z < -8.5f, "not in a side room: " + pose.feet);

        int steps = 0;
        ImpactAudioEffectProcessor.Played.Clear();
        try
        {
            // Each cycle has a watched phase and an unwatched phase, and the loop stops once the
            // host is ragdolled or after 12 cycles.
            for (int cycle = 0; cycle < 12 && !host.IsRagdolled; cycle++)
            {
                // Seen: the figure holds still.
                Look(eye, Pose().feet + Vector3.up);
                int sent = guestConn.SentOf<FacilityWire.StalkerStep>().Count;
                float before = (host.WorldPosition - pose.feet).sqrMagnitude;
                Host.Run(2f, 0.1f);
                Assert.Equal(sent, guestConn.SentOf<FacilityWire.StalkerStep>().Count);
                Assert.Equal(pose.feet, Pose().feet);
                // Unseen: one step toward the player.
                if (cycle == 1) volume.Value = 0;
                int played = ImpactAudioEffectProcessor.Played.Count;
                // Points the camera at the feet position mirrored through the camera, so it faces
                // straight away from the figure.
                Look(eye, eye.transform.position - (Pose().feet - eye.transform.position));
                Host.Run(1.5f, 0.1f);
                Assert.Equal(sent + 1, guestConn.SentOf<FacilityWire.StalkerStep>().Count);
                steps++;
                var footsteps = ImpactAudioEffectProcessor.Played.Skip(played).ToList();
                if (cycle == 0)
                {
                    Assert.Equal(2, footsteps.Count);
                    Assert.All(footsteps, step => Assert.Equal(1.8f, step.effect.Volume, 3));
                }
                else Assert.Empty(footsteps);
                pose = Pose();
                // A pose that is no longer Visible, such as after the trip, is not checked for
                // distance.
                if (pose.stage == BlackoutStalker.Visible)
                    Assert.True((host.WorldPosition - pose.feet).sqrMagnitude < before);
            }
        }
        finally { volume.Value = 150; }

        // The trip shows as a ragdolled host who keeps the held tool and a Respawning pose, with
        // no StalkerTrip message sent to the guest.
        Assert.True(steps >= 2);
        Assert.True(host.IsRagdolled);
        Assert.Same(held, host.HeldItem);
        Assert.Equal(BlackoutStalker.Respawning, Pose().stage);
        Assert.Empty(guestConn.SentOf<FacilityWire.StalkerTrip>());

        // Ending the power cut sets the pose stage back to 0.
        director.ServerEnd(cut);
        Host.Step(0.1f);
        Assert.Equal(0, Pose().stage);
    }
}
