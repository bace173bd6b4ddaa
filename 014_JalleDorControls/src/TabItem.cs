using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>One tab header and its retained panel.</summary>
public sealed record TabItem(string Header, Node Content, bool IsEnabled = true, object? Key = null);
