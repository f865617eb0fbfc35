/*
 * Copies path-finding settings from UngodlyConfig into one value and clamps the numeric ones to
 * fixed ranges.
 */
using Unity.Mathematics;

namespace UngodlyDNO
{
	public struct PathTuning
	{
		public int RequestsPerFrame;
		public float BudgetMs;
		public int CleanupInterval;
		public bool DistanceRouting;
		public bool Octile;
		public float Congestion;

		/// <summary>
		/// For example, RequestsPerFrame 5000 becomes 1000 and BudgetMs 0.1 becomes 0.5; the two
		/// booleans pass through unchanged.
		/// </summary>
		public static PathTuning FromConfig()
		{
			return new PathTuning
			{
				RequestsPerFrame = math.clamp(UngodlyConfig.PathRequestsPerFrame.Value, 25, 1000),
				BudgetMs = math.clamp(UngodlyConfig.PathBudgetMs.Value, 0.5f, 20f),
				CleanupInterval = math.clamp(UngodlyConfig.PathCleanupInterval.Value, 1, 60),
				DistanceRouting = UngodlyConfig.DistanceRouting.Value,
				Octile = UngodlyConfig.OctileFields.Value,
				Congestion = math.clamp(UngodlyConfig.CongestionWeight.Value, 0f, 2f)
			};
		}
	}
}
