using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace OBSTrackDesktop;

/// <summary>
/// Pulls down another application's audio volume while a track plays: every active audio
/// session matching the configured player is attenuated to a fraction of its volume, and
/// restored to its original level when the track stops.
/// The original level is remembered and only restored while the session still sits at the ducked
/// target — if the user turned the app up meanwhile, it is respected instead of snapped back. When
/// nothing matched the player, Restore is a no-op.
/// </summary>
internal sealed class AudioDucker
{
    // Beyond float rounding — a changed target means the user adjusted the volume meanwhile.
    private const float RestoreTolerance = 0.02f;

    private readonly List<Ducked> ducked = new();

    public bool Active => ducked.Count > 0;

    /// <summary>Duck matching sessions to <paramref name="percent"/> % of their own volume; returns how many.</summary>
    public int Duck(string appId, int percent)
    {
        // Out-of-range percents are clamped. For example, 30 gives 0.3, so a session at 0.8 drops
        // to 0.24.
        float level = Math.Clamp(percent, 0, 100) / 100f;
        var matches = ProcessMatcher.For(appId);
        // Null means a blank or unusable id, so nothing is ducked.
        if (matches == null)
        {
            return 0;
        }

        int count = 0;
        Each(session =>
        {
            if (session.IsSystemSoundsSession)
            {
                return;
            }

            // Restore finds sessions by this id, so a session without one could never be restored.
            var instance = session.GetSessionInstanceIdentifier ?? "";
            if (instance.Length == 0)
            {
                return;
            }

            // Already-ducked sessions skip the process match and are re-targeted from Original, so
            // calls do not compound. A session at 0.8 ducked twice at 30 % stays at 0.24, not
            // 0.072.
            var index = ducked.FindIndex(d => d.Instance == instance);
            if (index >= 0)
            {
                // Still ducked: re-reference off the recorded original.
                var d = ducked[index];
                float target = d.Original * level;
                session.SimpleAudioVolume.Volume = target;
                ducked[index] = d with { Target = target };
                ++count;
            }
            else
            {
                if (!matches((int)session.GetProcessID))
                {
                    return;
                }

                float original = session.SimpleAudioVolume.Volume;
                float target = original * level;
                session.SimpleAudioVolume.Volume = target;
                ducked.Add(new Ducked(instance, original, target));
                ++count;
            }
        });
        return count;
    }

    public void Restore()
    {
        if (ducked.Count == 0)
        {
            return;
        }

        // Snapshot and clear first, so the list is empty afterwards even for sessions that no
        // longer exist. Those entries are simply dropped.
        var pending = ducked.ToList();
        ducked.Clear();
        Each(session =>
        {
            var instance = session.GetSessionInstanceIdentifier ?? "";
            var d = pending.FirstOrDefault(x => x.Instance == instance);
            if (d is null)
            {
                return;
            }

            // Only restore if nobody touched the volume while the track was playing.
            if (Math.Abs(session.SimpleAudioVolume.Volume - d.Target) <= RestoreTolerance)
            {
                session.SimpleAudioVolume.Volume = d.Original;
            }
        });
    }

    private sealed record Ducked(string Instance, float Original, float Target);

    /// <summary>Visits every session of every active output device, disposing wrappers.</summary>
    private static void Each(Action<AudioSessionControl> action)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (device)
                {
                    try
                    {
                        var manager = device.AudioSessionManager;
                        // Without a refresh, sessions started since the last enumeration would be
                        // missed.
                        manager.RefreshSessions();
                        var sessions = manager.Sessions;
                        for (int i = 0; i < sessions.Count; i++)
                        {
                            // The wrapper is disposed after the action, so the action must not
                            // keep a reference to it.
                            using var session = sessions[i];
                            // A failure on one session, or below on one device, never stops the
                            // rest.
                            try { action(session); } catch (Exception) { }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
