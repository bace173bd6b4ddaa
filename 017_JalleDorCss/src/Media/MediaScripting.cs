namespace JalleDor.Css.Media {

/// <summary>CSS scripting media feature value.</summary>
public enum MediaScripting {
    /// <summary>
    /// None is 0, so a default value means scripting is unavailable.
    /// </summary>
    None,
    InitialOnly,
    Enabled
}

}
