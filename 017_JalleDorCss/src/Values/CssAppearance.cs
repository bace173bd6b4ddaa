/*
 * Appearance keywords as bytes: None is zero, then Auto and specific control kinds such as
 * Checkbox, Radio, Meter and SliderHorizontal.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssAppearance : byte {
    None,
    Auto,
    MenulistButton,
    Textfield,
    BaseSelect,
    Button,
    Checkbox,
    Radio,
    Listbox,
    Menulist,
    Meter,
    ProgressBar,
    Searchfield,
    Textarea,
    PushButton,
    SliderHorizontal,
    SquareButton,
}
