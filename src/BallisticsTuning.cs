/*
 * Copies the ballistic-aim options from UngodlyConfig into a value struct. It clamps lead strength
 * to 0–1.5, dispersion scale to 0–3 and arc-raise attempts to 0–6, so config values outside those
 * bounds are pulled back in.
 */
using Unity.Mathematics;

namespace UngodlyDNO
{
    /// <summary>Ballistic-aim options read from the config.</summary>
    public struct BallisticsTuning
    {
        public bool Lead;
        public float LeadStrength;
        public float Dispersion;
        public bool Integrator;
        public bool Clearance;
        public int Attempts;
        public bool KeepMultishot;

        /// <summary>
        /// Each call reads the config afresh; an existing copy does not follow later changes.
        /// </summary>
        public static BallisticsTuning FromConfig() => new BallisticsTuning
        {
            Lead = UngodlyConfig.LeadTargets.Value,
            LeadStrength = math.clamp(UngodlyConfig.LeadStrength.Value, 0f, 1.5f),
            Dispersion = math.clamp(UngodlyConfig.DispersionScale.Value, 0f, 3f),
            Integrator = UngodlyConfig.IntegratorCorrection.Value,
            Clearance = UngodlyConfig.ArcClearance.Value,
            Attempts = math.clamp(UngodlyConfig.ArcRaiseAttempts.Value, 0, 6),
            KeepMultishot = UngodlyConfig.KeepMultishot.Value
        };
    }
}
