// Stand-in for Unity.Core.TimeData: the world clock systems read as Time.
namespace Unity.Core;

public readonly struct TimeData
{
    public TimeData(double elapsedTime, float deltaTime) { ElapsedTime = elapsedTime; DeltaTime = deltaTime; }
    public double ElapsedTime { get; }
    public float DeltaTime { get; }
}
