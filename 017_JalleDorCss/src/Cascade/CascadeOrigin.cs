/*
 * Names three cascade origins (user agent, author and dev tools) as bytes.
 */
namespace JalleDor.Css.Cascade {
public enum CascadeOrigin : byte { UserAgent, Author, DevTools }

}
