namespace JalleDor.Css.Media {

/// <summary>CSS media contrast preference.</summary>
public enum MediaContrastPreference {
    /// <summary>
    /// NoPreference is 0, so an unset preference reads as no preference.
    /// </summary>
    NoPreference,
    More,
    Less,
    Custom
}

}
