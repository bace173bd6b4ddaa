namespace JalleDor;

// Работает для всех major .NET (.NET Core, .NET 5/6/7/8/9/10...), без NetStandard.
internal static class HashCodeCompat {
	/// <summary>
	/// Thin forwarders to System.HashCode; results are seeded per process, so they must never be
	/// persisted.
	/// </summary>
	public static int Combine(int a, int b) => System.HashCode.Combine(a, b);
	public static int Combine(int a, int b, int c) => System.HashCode.Combine(a, b, c);
	public static int Combine(int a, int b, int c, int d) => System.HashCode.Combine(a, b, c, d);
}
