using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace JalleDor.Css.Values;
