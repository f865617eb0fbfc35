using Unity.Mathematics;

namespace UngodlyDNO;

/// <summary>
/// Response curves of the utility scorer. Each maps an input of 0..1 over its usual range to a
/// response in 0..1 that multiplies the score, so no single term can zero out a candidate except
/// proximity at the very edge of the range.
/// </summary>
public static class UtilityCurves
{
    public const int Proximity = 0;
    public const int FinishOff = 1;
    public const int Threat = 2;
    public const int Counter = 3;
    public const int Overkill = 4;
    public const int Priority = 5;

    /// <summary>
    /// Proximity and FinishOff fall as the input grows; the others rise. The input is clamped to
    /// 0..1, so values past the usual range (a never-dying target, a power level above 25) count
    /// as its end.
    /// </summary>
    public static float Evaluate(int curve, float x)
    {
        x = math.saturate(x);
        return curve switch
        {
            Proximity => 1f - x,
            FinishOff => 1f - 0.5f * x,
            Threat => 0.5f + 0.5f * x,
            Counter => x,
            Overkill => 0.25f + 0.75f * x,
            Priority => 0.5f + 0.5f * x,
            _ => 1f
        };
    }

    /// <summary>
    /// A weight of 0 or less leaves the score untouched. Otherwise the response is raised to the
    /// weight, so a larger weight makes the term count more, then lifted by the compensation
    /// factor (1 - 1/terms used) so that a product of many terms does not sink toward zero.
    /// </summary>
    public static float Apply(float score, int curve, float x, float weight, float compensation, float floor = 0f)
    {
        if (weight <= 0f)
            return score;
        var response = math.pow(math.max(Evaluate(curve, x), floor), weight);
        response += (1f - response) * compensation * response;
        return score * response;
    }
}
