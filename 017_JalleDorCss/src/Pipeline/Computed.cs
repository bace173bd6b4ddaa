using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;
using ComputedValue = System.Object;

namespace JalleDor.Css.Pipeline;
