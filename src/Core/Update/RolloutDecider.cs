/*
 * Places this machine in one of 100 stable buckets by hashing a seed with the machine identifier,
 * and admits it when the bucket is below the rollout percentage. The config overload maps a
 * missing gate to full rollout and hands the trimmed seed to the string overload, which clamps
 * again because it is public.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElneZo.SupportAssist.Core.Update;

/// <summary>
/// Deterministic staged rollout. Silent installs prefer machines in the rollout cohort for a
/// manifest-defined percentage.
/// </summary>
public sealed class RolloutDecider
{
    private readonly MachineIdentityProvider _machineIdProvider;

    public RolloutDecider(MachineIdentityProvider machineIdProvider)
    {
        _machineIdProvider = machineIdProvider;
    }

    /// <summary>True when this machine should receive the rollout-gated release early.</summary>
    public bool IsInRollout(RolloutConfig? rollout)
    {
        if (rollout == null)
        {
            return true;
        }

        var percentage = Math.Clamp(rollout.Percentage, 0, 100);
        if (percentage == 0)
        {
            return false;
        }

        if (percentage >= 100)
        {
            return true;
        }

        // A missing seed falls back to the literal text "machineId", and trimming makes " x " and
        // "x" the same seed.
        var seed = (rollout.Seed ?? "machineId").Trim();
        return IsInRollout(seed, percentage);
    }

    public bool IsInRollout(string seed, int percentage)
    {
        var percentageClamped = Math.Clamp(percentage, 0, 100);
        if (percentageClamped == 0)
        {
            return false;
        }

        if (percentageClamped >= 100)
        {
            return true;
        }

        var machineId = _machineIdProvider.GetMachineId();
        var combined = seed + ":" + machineId;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        // The first two hash bytes give 0..65535, reduced to a bucket in 0..99; for example, bytes
        // 0x12,0x34 give 4660 and bucket 60, which is outside a 50 percent rollout.
        var bucket = ((hash[0] << 8) | hash[1]) % 100;
        return bucket < percentageClamped;
    }
}
