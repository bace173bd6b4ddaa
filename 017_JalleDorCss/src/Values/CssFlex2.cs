using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;
