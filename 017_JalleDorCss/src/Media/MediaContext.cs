using System.Collections.Immutable;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media {
}
