namespace JalleDor.Css.Media {

/// <summary>CSS pointer capability media feature value.</summary>
public enum MediaPointerCapability {
    /// <summary>
    /// None is 0, so a default value reports no pointing device.
    /// </summary>
    None,
    Coarse,
    Fine
}

}
