using System.Collections.Immutable;
using JalleDor.Css.Diagnostics;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media {
}
