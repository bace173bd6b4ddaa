namespace JalleDor.Css.Media {

/// <summary>CSS hover capability media feature value.</summary>
public enum MediaHoverCapability {
    /// <summary>
    /// None is 0, so a default value reports no hover capability.
    /// </summary>
    None,
    Hover
}

}
