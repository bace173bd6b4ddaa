namespace JalleDor.Css.Media {

/// <summary>CSS media color-scheme preference.</summary>
public enum MediaColorScheme { Light, Dark }

}
