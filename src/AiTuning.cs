/*
 * Reads the targeting options from UngodlyConfig once into a value struct. It clamps the search
 * interval scale to 0.25–3, extra rings to 0–3 and the candidate cap to 4–96. It then derives two
 * fields from the weights: a compensation factor from how many weights are positive, and whether
 * incoming-damage data is needed.
 */
using Unity.Mathematics;

namespace UngodlyDNO
{
    /// <summary>Snapshot of the targeting config.</summary>
    public struct AiTuning
    {
        public bool Utility;
        public bool HealerTriage;
        public bool NearestCorpse;
        public bool KiteEnemies;
        public bool KitePlayer;
        public bool UseIncoming;
        public float WProx, WFinish, WThreat, WCounter, WOverkill, WPriority;
        public float Stickiness;
        public float CompFactor;
        public float SearchIntervalScale;
        public float KiteMargin;
        public int ExtraRings;
        public int MaxCandidates;

        public static AiTuning FromConfig()
        {
            var t = new AiTuning
            {
                Utility = UngodlyConfig.UtilityTargeting.Value,
                HealerTriage = UngodlyConfig.HealerTriage.Value,
                NearestCorpse = UngodlyConfig.NearestCorpse.Value,
                KiteEnemies = UngodlyConfig.KiteEnemies.Value,
                KitePlayer = UngodlyConfig.KitePlayer.Value,
                WProx = UngodlyConfig.WeightProximity.Value,
                WFinish = UngodlyConfig.WeightFinishOff.Value,
                WThreat = UngodlyConfig.WeightThreat.Value,
                WCounter = UngodlyConfig.WeightCounter.Value,
                WOverkill = UngodlyConfig.WeightOverkill.Value,
                WPriority = UngodlyConfig.WeightPriority.Value,
                Stickiness = UngodlyConfig.TargetStickiness.Value,
                SearchIntervalScale = math.clamp(UngodlyConfig.SearchIntervalScale.Value, 0.25f, 3f),
                KiteMargin = UngodlyConfig.KiteMargin.Value,
                ExtraRings = math.clamp(UngodlyConfig.ExtraSearchRings.Value, 0, 3),
                MaxCandidates = math.clamp(UngodlyConfig.MaxCandidates.Value, 4, 96)
            };
            // Counts only weights above zero; zero or negative weights add nothing.
            int used = 0;
            if (t.WProx > 0f) used++;
            if (t.WFinish > 0f) used++;
            if (t.WThreat > 0f) used++;
            if (t.WCounter > 0f) used++;
            if (t.WOverkill > 0f) used++;
            if (t.WPriority > 0f) used++;
            // With n positive weights the factor is 1 - 1/n, so three give about 0.667 and one
            // gives 0. None also gives 0 instead of dividing by zero.
            t.CompFactor = used > 0 ? 1f - 1f / used : 0f;
            // Incoming damage is wanted only when utility targeting is on and the overkill weight
            // is positive.
            t.UseIncoming = t.Utility && t.WOverkill > 0f;
            return t;
        }
    }
}
