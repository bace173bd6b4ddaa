/*
 * Three composite operations, replace, add and accumulate, stored as a byte.
 */
namespace JalleDor.Css.Animation {
public enum CssCompositeOperation : byte {
    Replace,
    Add,
    Accumulate,
}

}
