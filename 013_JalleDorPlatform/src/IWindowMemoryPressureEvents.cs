namespace JalleDor.Platform;

/// <summary>
/// Implement it to release caches when the platform signals critical memory pressure.
/// </summary>
public interface IWindowMemoryPressureEvents {
	/// <summary>iOS didReceiveMemoryWarning / Android onTrimMemory(CRITICAL).</summary>
	void OnMemoryPressure();
}
